/*
 * Holds process-wide state in static fields: data folder paths, the logger, and the loaded
 * application and connection settings. Initialize creates Log and sends unhandled exceptions to
 * it, so it must run before anything logs. ReadAppSetting then fills AppSetting and, when the
 * default connection is a client, DefaultConnectClient.
 */
namespace IxdeNor
{
    using PipeJson;
    using System;
    using System.IO;
    using System.ServiceModel;
    using System.ServiceProcess;

    internal class AppScope
    {
        /// <summary>
        /// Machine-wide folder under CommonApplicationData. It must stay declared above
        /// CONNECTION_SETTING_PATH, because static initializers run in text order and that path is
        /// built from this one.
        /// </summary>
        public static readonly string APPLICATION_DATA_PATH = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORMELIO");
        public static readonly string CONNECTION_SETTING_PATH = System.IO.Path.Combine(APPLICATION_DATA_PATH, "ConnectionSetting");
        public static global::IxdeNor.Setting.ConnectionSettingEntity DefaultConnectClient = null;
        public static Logging.Logger Log;
        /// <summary>
        /// Per-user roaming ApplicationData folder, separate from the machine-wide path above.
        /// </summary>
        public static readonly string USER_APPLICATION_DATA_PATH = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DORMELIO");
        public const string SYSTEM_USER = "SYSTEM";
        public static global::IxdeNor.Setting.AppSettingEntity AppSetting = null;

        public static void Initialize()
        {
            Log = new Logging.Logger(System.IO.Path.Combine(APPLICATION_DATA_PATH, "Log"), "DORMELIO.service");
            System.AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(AppScope.CurrentDomain_UnhandledException);
        }

        public static void ReadAppSetting()
        {
            try
            {        
                AppScope.AppSetting = global::IxdeNor.Setting.AppSettingEntity.Read();
                // Only a CLIENT default looks up a stored connection; any other value leaves
                // DefaultConnectClient null.
                if (AppScope.AppSetting.DefaultConnection == global::IxdeNor.Setting.DEFAULT_CONNECTION.CLIENT)
                {
                    AppScope.DefaultConnectClient = null;
                    // There is no break, so when several entities share the file name, the last
                    // one read wins.
                    foreach (global::IxdeNor.Setting.ConnectionSettingEntity entity in global::IxdeNor.Setting.ConnectionSettingEntity.Read())
                    {
                        if (entity.FileName == AppScope.AppSetting.ConnectionFileName)
                        {
                            AppScope.DefaultConnectClient = entity;
                        }
                    }
                }
                else
                {
                    AppScope.DefaultConnectClient = null;
                }
                
            }
            catch (System.Exception)
            {
            }
            // This is also reached after a swallowed failure, so callers always get a non-null
            // AppSetting: either the one read or a default instance.
            if (AppScope.AppSetting == null)
            {
                AppScope.AppSetting = new global::IxdeNor.Setting.AppSettingEntity();
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            AppScope.Log.Write((Exception)e.ExceptionObject);
        }
    }
}
