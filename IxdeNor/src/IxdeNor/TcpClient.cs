/*
 * A TCP client connection that starts an asynchronous connect in its constructor. The completion
 * callback either marks the connection as disconnected and calls the disconnect listener, or
 * enables keep-alive and starts reading the stream. Write sends synchronously on the same stream,
 * and Close shuts the client.
 */
using System;
using System.Net.Sockets;

namespace IxdeNor
{
    /// <summary>
    /// TCPクライアント
    /// </summary>
    class TcpClient : TcpProcess
    {
        // サーバパラメータ
        private string _ipAddress;
        private int _port;

        // TCP
        private System.Net.Sockets.TcpClient _connection;

        /// <summary>
        /// 接続先アドレス
        /// </summary>
        public string IpAddress
        {
            get { return _ipAddress; }
        }

        /// <summary>
        /// 接続先ポート
        /// </summary>
        public int Port
        {
            get { return _port; }
        }

        /// <summary>
        /// TCPClientコンストラクタ
        /// IPアドレスを指定して、サーバに接続を行う
        /// </summary>
        /// <param name="iIpAddress"></param>
        /// <param name="iPort"></param>
        public TcpClient(string iIpAddress, int iPort,
            Action iConnectListener, Func<byte[], int, bool> iDataReceiveListener, Action iDisconnectListener)
            : base(iConnectListener, iDataReceiveListener, iDisconnectListener)
        {
            // The status stays CONNECTING from construction until the callback sets it to
            // CONNECTED or DISCONNECT.
            _status = TCP_STATUS.CONNECTING;
            _ipAddress = iIpAddress;
            _port = iPort;
            _connection = new System.Net.Sockets.TcpClient();
            try
            {
                // IPAddress.Parse throws for text that is not an address literal, such as a host
                // name. The fallback overload takes the raw string and resolves it as a host name.
                _connection.BeginConnect(System.Net.IPAddress.Parse(_ipAddress), _port, ConnectedCallback, null);
            }
            catch
            {
                //IPアドレス表記の誤りの可能性があるので、再試行
                _connection.BeginConnect(_ipAddress, _port, ConnectedCallback, null);
            }

        }

        /// <summary>
        /// TCP接続のコールバック
        /// </summary>
        /// <param name="ar"></param>
        private void ConnectedCallback(IAsyncResult ar)
        {
            // A null socket or Connected being false means the connect attempt failed.
            var client = _connection.Client;

            if (client == null || !client.Connected)
            {

                _status = TCP_STATUS.DISCONNECT;

                if (DisconnectListener != null)
                {
                    //ServiceRestart時に先にクライアントとの接続が切断されるため若干遅延を入れる。
                    if (AppScope.AppSetting.DefaultConnection == Setting.DEFAULT_CONNECTION.CLIENT && AppScope.DefaultConnectClient != null && _ipAddress == AppScope.DefaultConnectClient.Address && _port == AppScope.DefaultConnectClient.Port)
                    {
                        // The one-second delay applies only in CLIENT mode when this connection
                        // targets exactly the configured default address and port. For example,
                        // with default port 5000, a client to the same address on port 5001
                        // reports its disconnect immediately.
                        System.Threading.Thread.Sleep(1000);
                    }
                    AppScope.Log.Debug("ConnectedCallback Disconnect");

                    DisconnectListener();
                }
            }
            else
            {
                _status = TCP_STATUS.CONNECTED;

                // Keep-alive lets the operating system probe an idle connection, so a peer that
                // disappears silently is eventually detected.
                _connection.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

                // データ受信イベント設定
                SetupDataReadEvent(_connection.GetStream());
            }

        }

        /// <summary>
        /// TCPクライアントの送信処理
        /// </summary>
        /// <param name="iBuf"></param>
        /// <returns></returns>
        public override UInt16 Write(byte[] iBuf)
        {
            // This is a blocking write of the whole buffer, and the method returns 0 when the
            // write does not throw.
            _connection.GetStream().Write(iBuf, 0, iBuf.Length);

            return 0;

        }

        /// <summary>
        /// 接続を閉じる
        /// </summary>
        /// <param name="iStayListen"></param>
        public override void Close(bool iStayListen)
        {
            // Closing the client also closes the stream obtained from it.
            _connection.Close();
        }

    }
}
