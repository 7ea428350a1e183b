using System;
using System.Windows;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Runtime.InteropServices;

namespace DORMELIO
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public class App : Application
    {

        // WaitForSingleObjectの戻り値
        private const uint WAIT_TIMEOUT = 258;
        // エラーメッセージ
        private const uint ERROR_ALREADY_EXISTS = 183;


        [DllImport(@"DORMELIOCore.dll", SetLastError = true)]
        static extern IntPtr CreateUIMutex();

        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Mutexの所有権を取得する関数(kernel32.dll)
        /// </summary>
        /// <param name="hHandle"></param>
        /// <param name="dwMilliseconds"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll")]
        private static extern UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds);

        internal NotifyIconWrapper component;


        /// <summary>
        /// アプリケーション起動時に呼ばれる
        /// </summary>
        /// <param name="e"></param>
        protected override void OnStartup(StartupEventArgs e)
        {
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;

            var args = System.Environment.GetCommandLineArgs();
            if (args.Length > 1 && args[1].ToUpper() == "/TASKXML")
            {
                InstallHelper.CreateTaskXml();
                System.Environment.Exit(0);
                return;
            }

            if (new FileInfo(".\\NOSERVICE").Exists)
            {

                if (e.Args.Length == 0)
                {
                    //過去互換用で直接起動された場合、サービスを起動してキャンセルする。
                    Process.Start(".\\IxdeNor.exe");
                    System.Environment.Exit(0);
                    return;
                }
                else if (e.Args.Length > 0 && e.Args[0] != @"/NOSERVICE")
                {
                    System.Environment.Exit(0);
                    return;
                }
            }

            // グローバルな例外のハンドリング
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Application_DispatcherUnhandledException);

            var boot = new Logging.Logger(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "DORMELIO\\Log"), "DORMELIO.ui.boot");

            AppScope.hMutex = CreateUIMutex();

            // Mutexの所有権を要求する
            if (AppScope.hMutex == IntPtr.Zero)
            {
                boot.Debug("Conflict Mutex.");
                boot.Dispose(); boot = null;
                AppScope.hMutex = IntPtr.Zero;
                Shutdown();
                return;
            }
            boot.Debug("Create Mutex Success.");
            base.OnStartup(e);

            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            boot.Dispose(); boot = null;

            if (System.Environment.UserName != AppScope.SYSTEM_USER)
            {
                DORMELIO.InfoWindow.ShowMsg();
            }
            component = new NotifyIconWrapper();
            component.Visible = true;
            System.Diagnostics.Debug.WriteLine(@"new NotifyIconWrapper OK");
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            if (component != null)
            {
                component.Dispose();
                component = null;
            }

            if (AppScope.hMutex != IntPtr.Zero)
            {
                //Mutex開放
                CloseHandle(AppScope.hMutex);
                AppScope.hMutex = IntPtr.Zero;
            }

            if (AppScope.Log != null)
            {
                try
                {
                    AppScope.Log.Debug("OnSessionEnding.");
                }
                catch (Exception) { }
            }

            base.OnSessionEnding(e);
        }

        /// <summary>
        /// アプリケーション終了時に呼ばれる
        /// </summary>
        /// <param name="e"></param>
        protected override void OnExit(ExitEventArgs e)
        {
            if (component != null)
            {
                component.Dispose();
                component = null;
            }

            if (AppScope.hMutex != IntPtr.Zero)
            {
                //Mutex開放
                CloseHandle(AppScope.hMutex);
                AppScope.hMutex = IntPtr.Zero;
            }

            if (AppScope.Log != null)
            {
                try
                {
                    AppScope.Log.Debug("OnExit.");
                }
                catch (Exception) { }
            }

            base.OnExit(e);
        }

        /// <summary>
        /// Applicationスレッドで発生する全ての例外のハンドラ
        /// </summary>
        void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (AppScope.Log != null)
            {
                AppScope.Log.Write(e.Exception);
            }

            e.Handled = false;
        }

        /// <summary>
        /// 何処かで runtime 例外をスローしても
        /// どっかに記録する術すらありません。
        /// また、OSが異常終了する原因にもなり逆に致命的です。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {

            if (AppScope.Log != null)
            {
                AppScope.Log.Write((Exception)e.ExceptionObject);
            }

        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            DORMELIO.App app = new DORMELIO.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
