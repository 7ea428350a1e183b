/*
 * Runs a single TCP server instance that listens on the unicast addresses of every network
 * interface that is up and keeps the first client that connects. Start creates the singleton on
 * first use, opens one TcpListener per address, and launches a watcher thread that adds listeners
 * for new addresses every five seconds. Once a client is accepted, reading starts through the base
 * class, and all listeners and the watcher shut down, so only one client is served at a time.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace IxdeNor
{
    class TcpServer : TcpProcess
    {
        private static TcpServer _instance;

        public static TcpServer Start(int iPort, Action iConnectListener, Func<byte[], int, bool> iDataReceiveListener, Action iDisconnectListener)
        {
            // Callbacks are taken only when the instance is created. Later Start calls keep the
            // existing callbacks until Stop clears the singleton.
            if (_instance == null)
            {
                _instance = new TcpServer(iPort, iConnectListener, iDataReceiveListener, iDisconnectListener);
            }

            lock (_instance)
            {
                // Listening restarts only when _isListen is false, so calling Start while already
                // listening changes nothing.
                if (!_instance._isListen)
                {
                    // A watcher that an earlier _StopListener stopped is discarded here, so that a
                    // new one is created below. Join on a thread that has already ended returns at
                    // once.
                    if ((_instance._getIpAddressThread != null) && (_instance._abort))
                    {
                        if (!_instance._getIpAddressThread.IsAlive)
                        {
                            _instance._abortGetIpAddressThread.Set();
                            AppScope.Log.Debug("Call _getIpAddressThread.Join()");
                            _instance._getIpAddressThread.Join();
                            AppScope.Log.Debug("End _getIpAddressThread.Join()");
                            _instance._getIpAddressThread = null;
                        }
                    }

                    _instance._StartListen(_GetIPAddress(), iPort, _instance.AcceptRequestCallback);

                    if (_instance._getIpAddressThread == null)
                    {
                        _instance._getIpAddressThread = new Thread(_instance._GetIpAddressThreadEntry);
                        _instance._abort = false;
                        _instance._abortGetIpAddressThread.Reset();
                        AppScope.Log.Debug("Call _getIpAddressThread.Start();");
                        _instance._getIpAddressThread.Name = "getIpAddressThread";
                        _instance._getIpAddressThread.Start();
                    }
                }
            }

            return _instance;
        }

        public static void Stop()
        {
            if (_instance == null)
            {
                return;
            }

            lock (_instance)
            {
                _instance._StopListener();
                _instance.Close(false);
            }

            _instance = null;
        }

        //お喋り用TCPListener
        private Dictionary<string, TcpListener> _listenerList = new Dictionary<string, TcpListener>();
        /// <summary>
        /// Written under the _listenerList lock and read from accept callbacks and the watcher
        /// thread. It is true from _StartListen until a client is accepted or _StopListener runs.
        /// </summary>
        private volatile bool _isListen = false;
        private int _port;
        private System.Net.Sockets.TcpClient _client;

        private Thread _getIpAddressThread;
        private AutoResetEvent _abortGetIpAddressThread;

        /// <summary>
        /// Set only by _StopListener. It tells the watcher loop to exit and tells Start that the
        /// old watcher can be replaced.
        /// </summary>
        private volatile bool _abort;

        private TcpServer(int iPort, Action iConnectListener, Func<byte[], int, bool> iDataReceiveListener, Action iDisconnectListener)
            : base(iConnectListener, iDataReceiveListener, iDisconnectListener)
        {
            _abortGetIpAddressThread = new AutoResetEvent(false);
        }

        void _StartListen(IPAddress[] adrList, int iPort, AsyncCallback iAsyncCallback)
        {
            _status = TCP_STATUS.CONNECTING;
            _port = iPort;

            lock (_listenerList)
            {
                foreach (var adr in adrList)
                {
                    // Listeners are keyed by the address text, so an address that already has a
                    // listener is skipped rather than bound twice.
                    if (_listenerList.ContainsKey(adr.ToString()))
                    {
                        AppScope.Log.Debug("Skip:" + adr.ToString());
                        continue;
                    }
                    AppScope.Log.Debug("Soket Listen:" + adr.ToString());

                    TcpListener listener = new TcpListener(adr, iPort);

                    bool l_isOk = false;
                    int l_retryCount = 0;
                    // Each address gets at most two attempts, one second apart. An address that
                    // still fails is logged and left out of the dictionary, so the watcher retries
                    // it on its next round.
                    while (true)
                    {
                        try
                        {
                            l_retryCount++;
                            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                            listener.Server.LingerState = new LingerOption(true, 1000);

                            listener.Start(1);
                            AppScope.Log.Debug("Soket Listen OK:" + adr.ToString());
                            l_isOk = true;
                            break;
                        }
                        catch (Exception e)
                        {
                            AppScope.Log.Write(e);
                            if (l_retryCount >= 2)
                            {
                                break;
                            }
                            Thread.Sleep(1000);
                        }
                    }
                    if (l_isOk)
                    {
                        listener.BeginAcceptTcpClient(iAsyncCallback, listener);

                        _listenerList.Add(adr.ToString(), listener);
                    }
                }

                // Set even when no address could be bound, so the watcher still runs its checks
                // and retries.
                _isListen = true;
            }
        }

        private void AcceptRequestCallback(IAsyncResult ar)
        {
            AppScope.Log.Debug("AcceptRequestが呼び出されました。");
            if (!ar.IsCompleted)
            {
                AppScope.Log.Error("AcceptRequestの非同期処理が完了していません。");
                return;
            }

            lock (_listenerList)
            {
                // Stopping a listener completes its pending accept. When that happens after
                // _StopListener, this check returns before EndAcceptTcpClient, which would fail on
                // the stopped listener.
                if (!_isListen)
                {
                    AppScope.Log.Error("Is Not Listen");
                    return;
                }

                TcpListener listener = (TcpListener)ar.AsyncState;
                AppScope.Log.Debug("接続要求。 Address=" + ((IPEndPoint)listener.LocalEndpoint).Address.ToString() + " Port=" + ((IPEndPoint)listener.LocalEndpoint).Port.ToString());

                _client = listener.EndAcceptTcpClient(ar);
                _status = TCP_STATUS.CONNECTED;

                _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _client.Client.LingerState = new LingerOption(true, 1);

                AppScope.Log.Debug("クライアントが接続しました。 Address=" + ((IPEndPoint)listener.LocalEndpoint).Address.ToString() + " Port=" + ((IPEndPoint)listener.LocalEndpoint).Port.ToString());

                //データ読み込みイベント設定
                SetupDataReadEvent(_client.GetStream());

                //リスナー停止
                _isListen = false;
                // Stopping every listener here, including those on other addresses, keeps further
                // connections from being accepted while this client is served. _StopListener
                // re-enters the lock on the same thread.
                _StopListener();
            }
        }

        public override ushort Write(byte[] iBuf)
        {
            // Performs a blocking write of the whole buffer. The return value is always 0.
            _client.GetStream().Write(iBuf, 0x00, iBuf.Length);
            return 0x0000;
        }

        void Disconnect()
        {
            _status = TCP_STATUS.DISCONNECT;
            if (_client != null)
            {
                _client.Client.Shutdown(SocketShutdown.Both);
                _client.Close();
                _client = null;
            }
        }

        public override void Close(bool iStayListen)
        {
            AppScope.Log.Debug("TcpServer Close");
            Disconnect();
            // When iStayListen is true, only the client connection is dropped, and any running
            // listeners and watcher are left as they are.
            if (!iStayListen)
            {
                _StopListener();
            }
        }

        void _StopListener()
        {
            // Expects Start to have created the watcher thread. The watcher is signalled and
            // joined before the listeners stop, so it cannot add new ones during the teardown.
            if (!_abort && _getIpAddressThread.IsAlive)
            {
                AppScope.Log.Debug("Entry StopListener");
                _abort = true;
                _abortGetIpAddressThread.Set();
                AppScope.Log.Debug("_getIpAddressThread.Join");
                _getIpAddressThread.Join();
                AppScope.Log.Debug("_getIpAddressThread.Join End");
            }

            lock (_listenerList)
            {
                foreach (var l_listener in _listenerList.Values)
                {
                    try
                    {
                        AppScope.Log.Debug("Stop Listen" + l_listener.ToString());
                        // Errors from stopping a listener are ignored, so every listener is still
                        // stopped and the dictionary is still cleared.
                        l_listener.Stop();
                        AppScope.Log.Debug("Stoped Listen" + l_listener.ToString());
                    }
                    catch (Exception)
                    {
                    }
                }

                _listenerList.Clear();
                _isListen = false;
            }
            AppScope.Log.Debug("Exit StopListener");
        }

        void _GetIpAddressThreadEntry()
        {
            AppScope.Log.Debug("Start GetIpAddressThreadEntry");
            // WaitOne returns false after each five-second timeout, which runs one check. It
            // returns true only when the event is set, which ends the loop.
            while (!_abortGetIpAddressThread.WaitOne(5000))
            {
                AppScope.Log.Debug("WaitOut GetIpAddressThreadEntry");
                _abortGetIpAddressThread.Reset();
                if (_abort)
                {
                    break;
                }

                if (!_isListen)
                {
                    continue;
                }

                AppScope.Log.Debug("Check New IpAdress");
                try
                {
                    //IPアドレスが追加された場合の対応
                    IPAddress[] adrs = _GetIPAddress();
                    List<IPAddress> l_addList = new List<IPAddress>();
                    lock (_listenerList)
                    {
                        foreach (var adr in adrs)
                        {
                            if (!_listenerList.ContainsKey(adr.ToString()))
                            {
                                l_addList.Add(adr);
                            }
                        }
                    }
                    if (l_addList.Count > 0)
                    {
                        // Only addresses without a listener are passed on. A failure anywhere in
                        // the round is logged, and the next round tries again.
                        _StartListen(l_addList.ToArray(), _port, AcceptRequestCallback);
                    }
                }
                catch (Exception e)
                {
                    AppScope.Log.Debug(e);
                }
            }

            AppScope.Log.Debug("Exit GetIpAddressThreadEntry");
        }

        static IPAddress[] _GetIPAddress()
        {
            List<IPAddress> l_list = new List<IPAddress>();
            // Collects every unicast address of every interface reporting Up, so loopback and IPv6
            // addresses get listeners too. Interface names and descriptions are also written to
            // the console.
            foreach (System.Net.NetworkInformation.NetworkInterface l_if in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (l_if.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                {
                    Console.WriteLine(l_if.Name);
                    Console.WriteLine(l_if.Description);
                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation l_ip in l_if.GetIPProperties().UnicastAddresses)
                    {
                        l_list.Add(l_ip.Address);
                    }
                }
            }

            return l_list.ToArray();
        }
    }
}
