/*
 * Keeps the tray application's process-wide state: the log, the main window and notify icon, the
 * pipe link to the background service, and the last status the service reported. Initialize must
 * run first, since it creates the logger and the pipe. Status queries read only the stored last
 * status, which UpdateJsonCmdStatus overwrites and which starts as TCP_DISCONNECT, so nothing
 * counts as connected or working until an update arrives. Shutdown queues teardown on the main
 * window's dispatcher. OperationService either launches a local executable or opens the services
 * console, depending on whether a marker file exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Windows;
using System.Windows.Media;
using DORMELIO.Setting;
using Logging;
using DORMELIO.Properties;

namespace DORMELIO
{
	class AppScope
    {
        #region 定数
        public const string SYSTEM_USER = "SYSTEM";
        /// <summary>
        /// Machine-wide data folder, while the next field is the per-user roaming folder; both end
        /// in the same subfolder name.
        /// </summary>
        public static readonly string APPLICATION_DATA_PATH = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORMELIO");
        public static readonly string USER_APPLICATION_DATA_PATH = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DORMELIO");


        internal const int PIPE_RETRY_COUNT = 3;

        /// <summary>
        /// 多重起動防止用キー文字列
        /// </summary>
        public const string MUTEX_SERVICE_PROCESS_NAME = @"Global\PCKBOTPCServiceProcess";
        #endregion

        public static PipeProcess Pipe;
        /// <summary>
        /// Created with the type; it supplies the pipe's connect callback and carries all writes,
        /// so WritePipe does not go through Pipe itself.
        /// </summary>
        private static ServerPipeAction _serverPipeAction = new ServerPipeAction();
        /// <summary>
        /// Volatile, so a read on any thread sees the latest assignment, including the null set
        /// during Shutdown.
        /// </summary>
        public static volatile NotifyIconWrapper NotifyIconWrapper;
        public static volatile MainWindow MainWindow;
        /// <summary>
        /// Zero means this process holds no handle; OperationService closes it and sets it back to
        /// zero, so it is never closed twice.
        /// </summary>
        public static IntPtr hMutex;

        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);
        [DllImport("DORMELIOCommon.dll", CharSet = CharSet.Unicode)]
        private static extern void InitializeKeyEmulate();

        public static Logger Log;

        /// <summary>
        /// Static field initializers run before the static constructor body, so settings are read
        /// on first use of the type, before Initialize.
        /// </summary>
        public static UISettingEntity UISettingEntity = UISettingEntity.Read();
        public static bool ManualConnect = false;
        private static PipeJson.CMD _lastStatus = PipeJson.CMD.TCP_DISCONNECT;
        public static readonly ImageSource MainIcon;

        static AppScope()
        {
            MemoryStream s = new MemoryStream();
            // The stream is rewound to the start because BitmapFrame.Create reads from the current
            // position, which is at the end after Save.
            Resources.DORMELIOIcon.Save(s);
            s.Position = 0;
            MainIcon = System.Windows.Media.Imaging.BitmapFrame.Create(s);
        }

        public static void Initialize(MainWindow iMainWindow, NotifyIconWrapper iNotifyIconWrapper)
        {
            // The log folder sits under the same common application data folder as
            // APPLICATION_DATA_PATH.
            Log = new Logger(System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORMELIO\\Log"), "DORMELIO.ui");
            Log.Debug("Entry Initialize. USER_NAME=" + Environment.UserName);

            Debug.WriteLine("Enter Initialize");
            MainWindow = iMainWindow;
            NotifyIconWrapper = iNotifyIconWrapper;

            Debug.WriteLine("new PipeProcess(_serverPipeAction.OnPipeConnect)");
            try // サービス立ち上げ途中でパイプが見つからない可能性があり例外発生するので吸収
            {
                Pipe = new PipeProcess(_serverPipeAction.OnPipeConnect);
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
            Debug.WriteLine("Pipe.Connect();");
            // Pipe stays null when the constructor above threw, and Terminate checks for that case
            // too.
            if (Pipe != null)
            {
                Pipe.Connect();
            }
            Debug.WriteLine("Exit Initialize");
        }


        ///<summary>パイプサーバへJSON文字列送出し</summary>
        ///<returns>bool - 正常時はtrue</returns>
        public static bool WritePipe(string iJson)
        {
            return _serverPipeAction.WritePipe(iJson);
        }

        /// <summary>
        /// 直近JSON情報クラスの情報を更新
        /// </summary>
        /// <param name="iCmd"></param>
        public static void UpdateJsonCmdStatus(PipeJson.CMD iCmd)
        {
            // Overwritten without locking; the last value written wins.
            _lastStatus = iCmd;
        }

        /// <summary>
        /// 接続状態チェック関数
        /// </summary>
        /// <returns>bool - 接続時はtrue</returns>
        public static bool IsConnected()
        {
            // Only the two connected states count as connected. WORKING (waiting or connecting)
            // does not.
            return (_lastStatus == PipeJson.CMD.TCP_START_SERVER || _lastStatus == PipeJson.CMD.TCP_START_CLIENT);
        }

        ///<summary>手動接続時の接続状態チェック</summary>
        ///<returns>bool - 手動接続時はtrue</returns>
        public static bool IsWorkingManualConnect()
        {
            // True only when the user chose manual connection and the last status is WORKING.
            return ManualConnect && _lastStatus == PipeJson.CMD.WORKING;
        }

        /// <summary>
        /// KS営業時間内かのチェック
        /// ただし起動済での直近状態のチェックのみで、起動時の営業時間内の確認ではないことに注意
        /// </summary>
        /// <returns></returns>
        public static bool IsWorking()
        {
            // Unlike IsWorkingManualConnect, this ignores ManualConnect.
            return _lastStatus == PipeJson.CMD.WORKING;
        }

        public static void Terminate()
        {
            if (Pipe != null) {
                Pipe.DisConnect();
            }
        }
        public static void Shutdown()
        {
            // Does nothing when Initialize never set MainWindow. BeginInvoke only queues the work,
            // so this returns before teardown, which then runs in order: dispose icon, disconnect
            // pipe, end the application.
            if(MainWindow != null) {
                MainWindow.Dispatcher.BeginInvoke(new Action(delegate
                {
                    NotifyIconWrapper.Dispose();
                    NotifyIconWrapper = null;
                    Terminate();
                    Application.Current.Shutdown();
                }));
            }
        }
        /// <summary>
        /// サービスの起動・再起動処理
        /// </summary>
        /// <param name="iRestart">サービス再起動時はtrue</param>
        public static bool OperationService(bool iRestart)
        {
            // The marker is looked up relative to the working directory, while the executable
            // below is resolved from the assembly's folder.
            if (new FileInfo(@".\NOSERVICE").Exists)
            {
                if (iRestart)
                {
                    // Answering No leaves the mutex handle and the application untouched and
                    // returns false.
                    if (MessageBoxResult.Yes != MessageBox.Show(Resources.confirmRebootServer, Resources.appName, MessageBoxButton.YesNo, MessageBoxImage.Question))
                    {
                        return false;
                    }
                    // The single-instance mutex handle is released before the new process is
                    // started.
                    if (hMutex != IntPtr.Zero)
                    {
                        AppScope.CloseHandle(hMutex);
                        hMutex = IntPtr.Zero;
                    }
                    MessageBox.Show(string.Format(Resources.shutdownMsg, Resources.appName), Resources.appName, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                Process.Start(Path.Combine(CurrentPath(), "IxdeNor.exe"));
                // Only a restart ends this instance; a first start keeps it running and still
                // returns true.
                if (iRestart)
                {
                    Shutdown();
                }
                return true;
            }

            // Without the marker the service is treated as stopped: the user is sent to the
            // services console and the application shuts down, returning false.
            MessageBox.Show(Resources.stopedServer
                , Resources.appName, MessageBoxButton.OK, MessageBoxImage.Error);
            Process.Start("services.msc");
            MessageBox.Show(string.Format(Resources.shutdownMsg, Resources.appName), Resources.appName, MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return false;
        }

        /// <summary>
        /// 実行中のパスの取得
        /// </summary>
        /// <returns></returns>
        public static string CurrentPath()
        {
            // Uses the executing assembly's folder, not the working directory.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
