/*
 * Keeps one instance per machine by holding a named mutex in the Global namespace, and quits at
 * once if another process already holds it. In an interactive session with a NOSERVICE file in the
 * current directory, it runs the service as a console test harness. It then launches DORMELIO.exe
 * and stops the service after that process exits. Otherwise it hands the service to the service
 * control manager.
 */
using System.Diagnostics;
using System.IO;


using System.ServiceProcess;
using System.Threading;

namespace IxdeNor
{
    static class Program
    {
        const string MUTEX_SERVICE_PROCESS_NAME = @"Global\PCKBOTPCServiceProcess";

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        static void Main(string[] args)
        {
            Mutex multiMutex = null;
            bool hasHandle = false;
            try
            {
                // The mutex is created without initial ownership. WaitOne(0) then tries to acquire
                // it without waiting and returns false at once if another process owns it.
                multiMutex = new Mutex(false, MUTEX_SERVICE_PROCESS_NAME);
                if (!multiMutex.WaitOne(0, false))
                {
                    return;
                }
                // This is set only after the mutex is acquired, so the finally block releases only
                // a mutex this process owns.
                hasHandle = true;

                // テスト用のコンソールアプリとして起動する（DORMELIONoServiceで使用されているため）
                if (System.Environment.UserInteractive && new FileInfo(@".\NOSERVICE").Exists)
                {
                    // This path needs both an interactive session and the NOSERVICE file, which is
                    // looked up relative to the working directory rather than the executable.
                    IxdeNor service = new IxdeNor();
                    service.StartNoService();

                    ProcessStartInfo psi = new ProcessStartInfo("DORMELIO.exe", "/NOSERVICE");
                    Process env = Process.Start(psi);
                    // Blocks until DORMELIO.exe exits, then stops the service.
                    env.WaitForExit();

                    service.StopNoService();
                }
                else
                {
                    // テスト用のコンソールアプリとして実行以外の場合
                     //　サービス起動
                    ServiceBase[] ServicesToRun;

                    ServicesToRun = new ServiceBase[] { new IxdeNor() };

                    // Run blocks until the service control manager stops the service.
                    ServiceBase.Run(ServicesToRun);
                }
            }
            finally
            {
                if (hasHandle)
                {
                    // Because this runs in finally, it also executes when an exception escapes
                    // from either branch.
                    multiMutex.ReleaseMutex();
                }
            }
        }
    }
}
