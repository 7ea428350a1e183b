/*
 * Runs a Windows service that, on start and on resume from suspend, connects a receiver using the
 * stored settings: as a server on the default port, or as a client to the default address. On
 * suspend it disconnects the receiver, and on stop it halts the TCP server and then the receiver.
 * Session and shutdown events go to the native OnSessionChange export as numeric ids.
 * StartNoService and StopNoService drive the same start and stop paths without the service control
 * manager.
 */
using System;
using System.ServiceProcess;
using System.Windows;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace IxdeNor
{
    public partial class IxdeNor : ServiceBase
    {
        /// <summary>
        /// One receiver is created with the service object and shared by the start, power and stop
        /// handlers, so they all act on the same connection state.
        /// </summary>
        private DORMELIOReciever _reciever = new DORMELIOReciever();

        public IxdeNor()
        {
            InitializeComponent();

            // Without these flags the service control manager does not deliver session or power
            // events, and the OnSessionChange and OnPowerEvent overrides would never run.
            this.CanHandleSessionChangeEvent = true;
            this.CanHandlePowerEvent = true;
        }
        //テスト用
        public void StartNoService()
        {
            // OnStart does not read its arguments, so null is enough here.
            this.OnStart(null);
        }

        protected override void OnStart(string[] args)
        {
            // Settings must be loaded before the log call and before AppSetting is read in the
            // switch below.
            AppScope.Initialize();
            AppScope.ReadAppSetting();
            AppScope.Log.Debug("OnStart");

            // The receiver is started before any auto-connect is requested on it.
            _reciever.Start();

            // SERVER passes an empty address with DefaultPort, and CLIENT connects only when a
            // default client is configured. Any other value leaves the receiver started but not
            // connected.
            switch (AppScope.AppSetting.DefaultConnection)
            {
                case Setting.DEFAULT_CONNECTION.SERVER:
                    AppScope.Log.Debug("Auto Connect Server");
                    _reciever.AutoConnectForServiceStart(string.Empty, AppScope.AppSetting.DefaultPort);
                    break;
                case Setting.DEFAULT_CONNECTION.CLIENT:
                    if (AppScope.DefaultConnectClient != null)
                    {
                        _reciever.AutoConnectForServiceStart(AppScope.DefaultConnectClient.Address, AppScope.DefaultConnectClient.Port);
                    }
                    break;
            }

        }
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                AppScope.Log.Debug("Entry OnSessionChange. " + changeDescription.Reason.ToString());
                // A call with an int argument resolves to the static native export, not to this
                // override. Reasons outside these two pairs forward nothing.
                if (changeDescription.Reason == SessionChangeReason.ConsoleConnect || changeDescription.Reason == SessionChangeReason.SessionLock)
                {
                    AppScope.Log.Debug("Boot WinLogonUIプロセス");
                    OnSessionChange(1);
                }
                else if (changeDescription.Reason == SessionChangeReason.SessionLogon || changeDescription.Reason == SessionChangeReason.SessionUnlock)
                {
                    OnSessionChange(2);
                }

            }
            catch(Exception e)
            {
                // Failures from logging or from the native call are logged and swallowed, so the
                // base handler below still runs.
                AppScope.Log.Debug("Error OnSessionChange. " + e.Message);
            }
            base.OnSessionChange(changeDescription);

        }
        protected override void OnShutdown()
        {
            try
            {
                AppScope.Log.Debug("OnShutdown");
                // Any exception is swallowed without logging, so base.OnShutdown is always
                // reached.
                OnSessionChange(3);
            }
            catch (Exception)
            {}
            base.OnShutdown();
        }
        //テスト用
        public void StopNoService()
        {
            this.OnStop();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {

            // Resume repeats the connection choice made in OnStart, but it uses the settings
            // already in memory rather than reading them again.
            if (powerStatus == PowerBroadcastStatus.ResumeSuspend)
            {
                AppScope.Log.Debug("OnPowerEvent ResumeSuspend");
                switch (AppScope.AppSetting.DefaultConnection)
                {
                    case Setting.DEFAULT_CONNECTION.SERVER:
                        _reciever.AutoConnectForServiceStart(string.Empty, AppScope.AppSetting.DefaultPort);
                        break;
                    case Setting.DEFAULT_CONNECTION.CLIENT:
                        if (AppScope.DefaultConnectClient != null)
                        {
                            _reciever.AutoConnectForServiceStart(AppScope.DefaultConnectClient.Address, AppScope.DefaultConnectClient.Port);
                        }
                        break;
                }
            }
            else if(powerStatus == PowerBroadcastStatus.Suspend)//（サスペンド）
            {
                AppScope.Log.Debug("OnPowerEvent Suspend");
                bool IsRestart = false;
                // Settings are read again before deciding. IsRestart becomes true only in SERVER
                // mode, and it is passed as the second argument to DisConnect.
                AppScope.ReadAppSetting();
                if (AppScope.AppSetting.DefaultConnection == Setting.DEFAULT_CONNECTION.SERVER)
                {
                    IsRestart = true;
                }
                _reciever.DisConnect(true, IsRestart);
            }

            // Every status, handled or not, returns the base result.
            return base.OnPowerEvent(powerStatus);
        }
        protected override void OnStop()
        {
            AppScope.Log.Debug("OnStop");
            // The TCP server is stopped through a static call before the receiver instance is
            // stopped.
            TcpServer.Stop();
            _reciever.Stop();
        }


    }
}
