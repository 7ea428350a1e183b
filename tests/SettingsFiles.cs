using System;
using System.IO;
using IxdeNor.Setting;
using Xunit;

namespace IxdeNor.Tests
{
    /// <summary>Tests that write the service's settings files run one at a time and clean up.</summary>
    [CollectionDefinition(nameof(SettingsFiles), DisableParallelization = true)]
    public static class SettingsFiles
    {
        static string AppSettingFile => Path.Combine(AppScope.APPLICATION_DATA_PATH, "Setting.json");

        /// <summary>Writes as the program does; Mono cannot grant the new file's access rule, the Windows-only last step.</summary>
        public static void Write(AppSettingEntity setting)
        {
            Directory.CreateDirectory(AppScope.APPLICATION_DATA_PATH);
            try { setting.Write(); } catch (PlatformNotSupportedException) { }
        }

        public static void Write(ConnectionSettingEntity connection)
        {
            Directory.CreateDirectory(AppScope.CONNECTION_SETTING_PATH);
            try { connection.Write(); } catch (PlatformNotSupportedException) { }
        }

        public static void Clear()
        {
            File.Delete(AppSettingFile);
            if (Directory.Exists(AppScope.CONNECTION_SETTING_PATH))
            {
                foreach (var file in Directory.GetFiles(AppScope.CONNECTION_SETTING_PATH, "*.test.*"))
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>Moves a folder away for the test and puts it back afterwards.</summary>
        public static IDisposable Aside(string folder)
        {
            string kept = folder + ".kept-by-tests";
            if (Directory.Exists(folder))
            {
                Directory.Move(folder, kept);
            }
            return new Restore(() =>
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                if (Directory.Exists(kept))
                {
                    Directory.Move(kept, folder);
                }
            });
        }

        sealed class Restore : IDisposable
        {
            readonly Action _action;
            public Restore(Action action) { _action = action; }
            public void Dispose() => _action();
        }
    }
}
