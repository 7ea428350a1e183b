using System;
using System.Threading;
using PipeJson;

namespace DORMELIO
{
    /// <summary>
    /// The tray's side of the service's pipe: reads what the service sends and writes its requests.
    /// </summary>
    internal class ServerPipeAction
    {
        /// <summary>
        /// PipeProcessの接続結果の通知
        /// On a connection, starts reading the pipe and asks the service for its status, so that the
        /// tray starts from the service's real state.
        /// </summary>
        public void OnPipeConnect(bool iConnected)
        {
            if (!iConnected)
            {
                return;
            }

            Thread readThread = new Thread(_ReadPipe);
            readThread.IsBackground = true;
            readThread.Start();

            WritePipe(JsonCommand.GetSimpleCmd(CMD.ASK_STATES));
        }

        /// <summary>
        /// Until the pipe is aborted, hands each message to the tray and then records it as the last
        /// status, in that order on the main window's thread: the tray's check for a failed manual
        /// connection reads the status from before.
        /// </summary>
        private void _ReadPipe()
        {
            while (AppScope.Pipe.WaitData())
            {
                string json = AppScope.Pipe.GetJsonString();
                if (json == null)
                {
                    continue;
                }

                JsonCommand.JsonSimpleEntity entity;
                try
                {
                    entity = JsonCommand.Parse(json);
                }
                catch (Exception e)
                {
                    AppScope.Log.Write(e);
                    continue;
                }

                AppScope.MainWindow.Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (AppScope.NotifyIconWrapper != null)
                    {
                        AppScope.NotifyIconWrapper.OnPipeRead(entity);
                    }
                    AppScope.MainWindow.OnPipeRead(entity);
                    AppScope.UpdateJsonCmdStatus((CMD)entity.CMD);
                }));
            }
        }

        ///<summary>パイプサーバへJSON文字列送出し</summary>
        ///<returns>bool - 正常時はtrue</returns>
        public bool WritePipe(string iJson)
        {
            for (int i = 0; i < AppScope.PIPE_RETRY_COUNT; i++)
            {
                if (AppScope.Pipe != null && AppScope.Pipe.Write(iJson))
                {
                    return true;
                }
            }

            // The service can't be reached: it is started, or the user is told to start it.
            AppScope.OperationService(false);
            return false;
        }
    }
}
