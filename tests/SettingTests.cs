/*
 * Checks how the settings entities use the file system. Reads from a missing folder create the
 * folder and report nothing. Written settings read back field for field. Connection files are
 * filtered by name and ordered by last use. CreateFileName avoids names already on disk. Each test
 * works inside SettingsFiles.Aside for its folder, and Dispose clears the written files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IxdeNor.Setting;
using Xunit;

namespace IxdeNor.Tests
{
    [Collection(nameof(SettingsFiles))]
    public class SettingTests : IDisposable
    {
        public void Dispose() => SettingsFiles.Clear();

        [Fact]
        public void AppSettingReadIsNullForAMissingFolderOrFileAndReadsWhatWriteWrote()
        {
            using (SettingsFiles.Aside(AppScope.APPLICATION_DATA_PATH))
            {
                // The first read finds no folder and returns null, yet leaves the folder created.
                // The second read shows that a folder with no settings file also gives null.
                Assert.Null(AppSettingEntity.Read());
                Assert.True(Directory.Exists(AppScope.APPLICATION_DATA_PATH));
                Assert.Null(AppSettingEntity.Read());

                SettingsFiles.Write(new AppSettingEntity
                {
                    DefaultConnection = DEFAULT_CONNECTION.CLIENT,
                    ConnectionFileName = "Connection.a.json",
                    DefaultPort = 50001,
                    IsEncrypt = false,
                    ShownInformation = 1,
                });
                // Every field must come back as it was written, IsEncrypt false and
                // ShownInformation 1 included.
                var read = AppSettingEntity.Read();
                Assert.Equal(DEFAULT_CONNECTION.CLIENT, read.DefaultConnection);
                Assert.Equal("Connection.a.json", read.ConnectionFileName);
                Assert.Equal(50001, read.DefaultPort);
                Assert.False(read.IsEncrypt);
                Assert.Equal(1, read.ShownInformation);
            }
        }

        [Fact]
        public void ConnectionReadTakesPrefixedJsonFilesNewestFirst()
        {
            using (SettingsFiles.Aside(AppScope.CONNECTION_SETTING_PATH))
            {
                // For connections, a missing folder gives an empty list rather than null, and the
                // folder is created.
                Assert.Empty(ConnectionSettingEntity.Read());
                Assert.True(Directory.Exists(AppScope.CONNECTION_SETTING_PATH));

                var now = DateTime.Now;
                SettingsFiles.Write(new ConnectionSettingEntity { Name = "old", Address = "198.18.0.1", Port = 1, FileName = "Connection.old.json", LastUsed = now.AddDays(-2) });
                SettingsFiles.Write(new ConnectionSettingEntity { Name = "new", Address = "198.18.0.2", Port = 2, FileName = "Connection.new.json", LastUsed = now });
                SettingsFiles.Write(new ConnectionSettingEntity { Name = "mid", Address = "198.18.0.3", Port = 3, FileName = "Connection.mid.json", LastUsed = now.AddDays(-1) });
                // Other.json lacks the Connection. prefix and Connection.txt lacks the .json
                // extension, so Read must skip both.
                SettingsFiles.Write(new ConnectionSettingEntity { Name = "prefix", FileName = "Other.json", LastUsed = now });
                SettingsFiles.Write(new ConnectionSettingEntity { Name = "extension", FileName = "Connection.txt", LastUsed = now });
                // A non-ASCII name checks that names come through the write and the read
                // unchanged.
                SettingsFiles.Write(new ConnectionSettingEntity { Name = "سلام عليكم", FileName = "Connection.arabic.json", LastUsed = now.AddDays(-3) });

                var read = ConnectionSettingEntity.Read();
                // The order is by LastUsed, newest first: now, then one, two and three days back,
                // whatever order the files were written in.
                Assert.Equal(new[] { "new", "mid", "old", "سلام عليكم" }, read.Select(c => c.Name));
                Assert.Equal("198.18.0.2", read[0].Address);
                Assert.Equal(2, read[0].Port);
                Assert.Equal("Connection.new.json", read[0].FileName);
            }
        }

        [Fact]
        public void ANewConnectionFileNameIsOneNotTakenYet()
        {
            using (SettingsFiles.Aside(AppScope.CONNECTION_SETTING_PATH))
            {
                Directory.CreateDirectory(AppScope.CONNECTION_SETTING_PATH);
                var now = DateTime.Now;
                foreach (var taken in new[] { now, now.AddSeconds(1) })
                {
                    // Names in the Connection.yyyyMMddHHmmss.json form for this second and the
                    // next are taken before the call.
                    File.WriteAllText(Path.Combine(AppScope.CONNECTION_SETTING_PATH, "Connection." + taken.ToString("yyyyMMddHHmmss") + ".json"), "");
                }
                // Running on a task with a 10000 ms wait turns a search that never ends into a
                // failure instead of a hung test.
                var create = Task.Run(() => ConnectionSettingEntity.CreateFileName());
                Assert.True(create.Wait(10000), "no free name was made");
                Assert.StartsWith("Connection.", create.Result);
                // The returned name must not belong to a file that already exists.
                Assert.False(File.Exists(Path.Combine(AppScope.CONNECTION_SETTING_PATH, create.Result)));
            }
        }
    }
}
