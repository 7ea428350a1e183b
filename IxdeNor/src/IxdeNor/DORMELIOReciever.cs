/*
 * Connects a native core library to a TCP transport and serves JSON commands that an app sends
 * through that core. Start registers a struct of managed callbacks with the core and then starts a
 * background thread. That thread waits on the core's pipe event and hands each parsed command to
 * OnJsonCmd. Incoming TCP bytes go to the core through ReciveData, and OnDataSendRequest then
 * drains whatever the core has queued into the current TcpProcess. _tcpProcess is read and
 * replaced from the pipe thread, the TCP callbacks, core callbacks and the network-change handler.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Net.NetworkInformation;
using System.Configuration;

namespace IxdeNor {
    /// <summary>
    /// Holds at most one TcpProcess at a time, either a TcpServer or a TcpClient, and rebuilds it
    /// on command, on data error or on automatic reconnect.
    /// </summary>
    class DORMELIOReciever{
        /// <summary>
        /// Marked volatile because several threads read it; replacing it under DisConnect(bool,
        /// bool) and OnDataSendRequest is serialized by lock(this).
        /// </summary>
        private volatile TcpProcess _tcpProcess = null;
        private Thread _pipeJsonThread = null;
        private const uint INFINITE = 0xFFFFFFFF;
        /// <summary>
        /// Starts true and is cleared only in Start; the pipe thread checks it after every wake and
        /// exits when it is set.
        /// </summary>
        private volatile bool _stoped = true;
        /// <summary>
        /// Set by _ReconnectForDataError and consumed once by the parameterless DisConnect, which
        /// then reopens the same role instead of doing the normal disconnect.
        /// </summary>
        private bool _dataErrorReconnect = false;
        /// <summary>
        /// Keeping the struct in a field keeps its delegates reachable while this object lives,
        /// because native code holds only function pointers that the garbage collector does not
        /// track.
        /// </summary>
        private CSFUNCTION csf;

        /// <summary>
        /// The core calls this to ask that queued outgoing data be flushed; OnDataSendRequest
        /// returns 0 when there is no transport and 1 otherwise.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate ushort SendDataRequestListener();

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate void SimpleDelegate();

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate void LoggingDelegate(string iText);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate bool NeedEncryption();

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate int GetPublicKey(IntPtr oBuf, ushort iBufSize);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate void Encrypt(IntPtr ipTargetData, int iSize, IntPtr opEncryptData);
        
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate void Decrypt(IntPtr ipEncryptData, IntPtr opDecryptData, out int opSize);

        [StructLayout(LayoutKind.Sequential)]
        public struct CSFUNCTION{
            public SendDataRequestListener iSendDataRequestListener;
            public NeedEncryption iNeedEncryption;
            public GetPublicKey iGetPublicKey;
            public Encrypt iEncrypt;
            public Decrypt iDecrypt;
            public SimpleDelegate iReconnectForDataError;
            public SimpleDelegate iDisconnect;
            public LoggingDelegate iLogWrite;
            public LoggingDelegate iDebugLogWrite;
        }

        [DllImport("DORMELIOCore.dll", EntryPoint = "StartServer")]
        [return: MarshalAs(UnmanagedType.U1)]
        extern static bool StartServer(bool iIsService, CSFUNCTION iCsFunction);

        [DllImport("DORMELIOCore.dll", EntryPoint = "ReciveData")]
        [return: MarshalAs(UnmanagedType.U1)]
        extern static bool ReciveData(byte[] ipBuf, uint iSize);

        [DllImport("DORMELIOCore.dll", EntryPoint = "PeekSendDataSize")]
        extern static uint PeekSendDataSize();

        [DllImport("DORMELIOCore.dll", EntryPoint = "GetSendData")]
        extern static uint GetSendData(byte[] ipBuf, uint iBufSize);

        [DllImport("DORMELIOCore.dll", EntryPoint = "OnConnect")]
        extern static void AlertConnect(byte iCmd);

        [DllImport("DORMELIOCore.dll", EntryPoint = "OnDisConnect")]
        extern static void AlertDisConnect();

        [DllImport("DORMELIOCore.dll", EntryPoint = "SendDisconnectCmd")]
        extern static void SendDisconnectCmd();

        [DllImport("DORMELIOCore.dll", EntryPoint = "SendStatus")]
        extern static void SendStatus(byte iCmd, byte iSubCmd);

        [DllImport("DORMELIOCore.dll", EntryPoint = "GetPipeJsonWaitHandle")]
        extern static IntPtr GetPipeJsonWaitHandle();

        [DllImport("DORMELIOCore.dll", EntryPoint = "GetPipeJson")]
        extern static uint GetPipeJson(IntPtr oBuf, uint iSize);

        [DllImport("DORMELIOCore.dll", CharSet = CharSet.Unicode)]
        extern static void PinInput(string iPin);

        [DllImport("DORMELIOCore.dll", CharSet = CharSet.Unicode)]
        extern static void DeleteAllPin();

        [DllImport("DORMELIOCore.dll", CharSet = CharSet.Unicode)]
        extern static void Suspend(bool iSuspend);

        [DllImport("DORMELIOCore.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        extern static bool IsSuspend();

        [DllImport("kernel32", SetLastError = true, ExactSpelling = true)]
        static extern Int32 WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll")]
        static extern bool SetEvent(IntPtr handle);

        /// <summary>
        /// -1 means no auto-connect request is pending; AutoConnectForServiceStart stores one when
        /// the network is down, and the availability handler replays it.
        /// </summary>
        int _autoConnectRequestPort = -1;
        string _autoConnectRequestAddress = null;

        public DORMELIOReciever() {
            // The handler may run on a system thread, so auto-connect can overlap with the pipe
            // thread.
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        }

        public void Start() {
            // get public key
            int length = _GetPublicKey(IntPtr.Zero, 0);
            IntPtr buf = Marshal.AllocHGlobal(length);
            Byte[] bPublicKeyBuf = new Byte[length];
            _GetPublicKey(buf, (ushort)length);
            Marshal.Copy(buf, bPublicKeyBuf, 0, length);
            Marshal.FreeHGlobal(buf);

            csf = new CSFUNCTION() {
                iSendDataRequestListener = OnDataSendRequest,
                iNeedEncryption = _NeedEncryption,
                iGetPublicKey = _GetPublicKey,
                iDecrypt = _Decrypt,
                iReconnectForDataError = _ReconnectForDataError,
                iDisconnect = DisConnect,
                iLogWrite = AppScope.Log.Write,
                iDebugLogWrite = AppScope.Log.Debug
            };
            // !Environment.UserInteractive is true when the process runs without a desktop
            // session, so the core is told whether it runs as a service.
            DORMELIOReciever.StartServer(!Environment.UserInteractive, csf);

            // The flag is cleared before the thread starts so that the loop does not exit on its
            // first wake.
            _stoped = false;
            _pipeJsonThread = new Thread(_pipeRead);
            _pipeJsonThread.Start();
        }

        public void Stop() {
            // The flag is set before the event is signalled, so the woken thread sees it and
            // leaves the loop instead of reading the pipe.
            _stoped = true;
            SetEvent(GetPipeJsonWaitHandle());
        }

        UInt16 OnDataSendRequest() {
            // The lock keeps DisConnect(bool, bool) from closing or swapping _tcpProcess while a
            // drain is in progress.
            lock (this) {
                if (null == _tcpProcess) return 0;
                uint iSize = PeekSendDataSize();
                // Each pass peeks the size of the next block, allocates exactly that many bytes,
                // reads it and writes it, until the core reports 0.
                while (iSize > 0) {
                    byte[] buf = new byte[iSize];
                    GetSendData(buf, iSize);
                    _tcpProcess.Write(buf);
                    iSize = PeekSendDataSize();
                }
            }
            return 1;
        }
        void OnConnect() {
            // Tells the core the role: TCP_START_SERVER for server, TCP_START_CLIENT for client.
            AlertConnect(_tcpProcess is TcpServer ? (byte)PipeJson.CMD.TCP_START_SERVER : (byte)PipeJson.CMD.TCP_START_CLIENT);
        }

        /// <summary>
        /// Returns false when the core rejects the bytes; after accepting them, it flushes the
        /// core's replies right away instead of waiting for a send request.
        /// </summary>
        bool OnDataRead(Byte[] iBuf, int iSize) {
            if (!ReciveData(iBuf, (uint)iSize)) return false;
            OnDataSendRequest();
            return true;
        }

        /// <summary>
        /// Passed as the disconnect callback to both TcpServer and TcpClient and to the core. In
        /// the data-error case, the client endpoint is captured first because DisConnect(true,
        /// false) sets _tcpProcess to null. The same role is then reopened: a client on its
        /// previous address and port, a server on DefaultPort.
        /// </summary>
        void DisConnect() {
            // 切断通知（DORMELIOCoreに再接続の可否を通知する）
            AppScope.Log.Debug("Entry DORMELIOReciver.DisConnect");
            if (!_dataErrorReconnect) {    // data error接続の時は切断通知不要
                AppScope.Log.Debug("DORMELIOReciver DisConnect01");
                DisConnect(false, false);
            } else {
                _dataErrorReconnect = false;
                bool bClient = _tcpProcess is TcpClient;
                string strClientAddress = null;
                int iClientPort = 0;
                if (bClient) {
                    strClientAddress = ((TcpClient)_tcpProcess).IpAddress;
                    iClientPort = ((TcpClient)_tcpProcess).Port;
                }
                AppScope.Log.Debug("DORMELIOReciver DisConnect02");
                DisConnect(true, false);
                if (bClient) {
                    _tcpProcess = new TcpClient(strClientAddress, iClientPort, OnConnect, OnDataRead, this.DisConnect);
                    SendStatus((byte)PipeJson.CMD.WORKING, (byte)PipeJson.CMD.TCP_START_CLIENT);
                } else {
                    _tcpProcess = TcpServer.Start(AppScope.AppSetting.DefaultPort, OnConnect, OnDataRead, DisConnect);
                    SendStatus((byte)PipeJson.CMD.WORKING, (byte)PipeJson.CMD.TCP_START_SERVER);
                }
            }
        }

        /// <summary>
        /// AlertDisConnect runs before the lock and before the null check, so the core is notified
        /// even when no transport exists.
        /// </summary>
        public void DisConnect(bool iDisableReconnect, bool iStayListen) {
            AlertDisConnect();

            lock (this) {
                if (_tcpProcess == null) return;
                bool bTcpServer = _tcpProcess is TcpServer;
                string strClientAddress = null;
                int iClientPort = 0;
                // The endpoint is taken before Close because _tcpProcess is cleared just below and
                // is needed for the reconnect comparison.
                if (!bTcpServer) {
                    strClientAddress = ((TcpClient)_tcpProcess).IpAddress;
                    iClientPort = ((TcpClient)_tcpProcess).Port;
                }
                _tcpProcess.Close(iStayListen);
                _tcpProcess = null;
                SendStatus((byte)PipeJson.CMD.TCP_DISCONNECT, 0x00);

                // Settings are reread so the reconnect decision uses the current default
                // connection.
                AppScope.ReadAppSetting();

                // 自動再接続(デフォルト接続が同じかどうか判別する)
                if (!iDisableReconnect) {
                    // The server role reconnects only when the default is SERVER. The client role
                    // reconnects only when the default is CLIENT and both address and port equal
                    // the default client. For example, a dropped client on port 5000 is not
                    // reopened if the default client uses port 6000.
                    if (bTcpServer && AppScope.AppSetting.DefaultConnection == Setting.DEFAULT_CONNECTION.SERVER) {
                        _tcpProcess = TcpServer.Start(AppScope.AppSetting.DefaultPort, OnConnect, OnDataRead, DisConnect);
                        SendStatus((byte)PipeJson.CMD.WORKING, (byte)PipeJson.CMD.TCP_START_SERVER);
                    } else if (bTcpServer == false &&
                        AppScope.AppSetting.DefaultConnection == Setting.DEFAULT_CONNECTION.CLIENT && AppScope.DefaultConnectClient != null &&
                        strClientAddress == AppScope.DefaultConnectClient.Address && iClientPort == AppScope.DefaultConnectClient.Port) {
                        _tcpProcess = new TcpClient(strClientAddress, iClientPort, OnConnect, OnDataRead, DisConnect);
                        SendStatus((byte)PipeJson.CMD.WORKING, (byte)PipeJson.CMD.TCP_START_CLIENT);
                    }
                }
            }
        }

        /// <summary>
        /// Only a server is disconnected here at once; for a client the flag stays set until the
        /// transport itself calls the parameterless DisConnect.
        /// </summary>
        void _ReconnectForDataError() {
            _dataErrorReconnect = true;
            if (_tcpProcess is TcpServer) {
                AppScope.Log.Debug("_ReconnectForDataError DisConnect");
                DisConnect();
            }
        }

        void _pipeRead(object obj) {
            // A wake is a signal from the core that a command is ready, or from Stop.
            IntPtr hPipeJsonWait = GetPipeJsonWaitHandle();
            while (true) {
                WaitForSingleObject(hPipeJsonWait, INFINITE);   // INFINITE
                if (_stoped) break;

                // read command json from app
                uint iSize = GetPipeJson(IntPtr.Zero, 0);
                IntPtr oBuf = Marshal.AllocHGlobal((int)iSize);
                Byte[] oReadBuf = null;
                try {
                    GetPipeJson(oBuf, iSize);
                    oReadBuf = new Byte[iSize];
                    Marshal.Copy(oBuf, oReadBuf, 0, (int)iSize);
                } finally {
                    Marshal.FreeHGlobal(oBuf);
                }
                if (oReadBuf == null) break;
                // "Unicode" is UTF-16 little-endian, so the byte count is twice the character
                // count.
                string strCommandJson = System.Text.Encoding.GetEncoding("Unicode").GetString(oReadBuf);
                try {
                    // Connect entities carry an address and port, PIN entities go straight to the
                    // core, and every other entity passes only its command code. Parse or dispatch
                    // exceptions are swallowed so one bad command does not end the loop.
                    PipeJson.JsonCommand.JsonSimpleEntity cmdEntity = PipeJson.JsonCommand.Parse(strCommandJson);
                    PipeJson.JsonCommand.JsonConnectEntity cmdConnectEntity = cmdEntity as PipeJson.JsonCommand.JsonConnectEntity;
                    if (cmdConnectEntity != null) {
                        OnJsonCmd(cmdConnectEntity.CMD, cmdConnectEntity.ADDRESS, cmdConnectEntity.PORT);
                    } else {
                        PipeJson.JsonCommand.JsonPinEntity cmdPinEntity = cmdEntity as PipeJson.JsonCommand.JsonPinEntity;
                        if (cmdPinEntity != null) {
                            PinInput(cmdPinEntity.PIN);
                        } else {
                            OnJsonCmd(cmdEntity.CMD, null, 0);
                        }
                    }
                } catch(Exception ) {
                }
            }
            // Cleared on exit so the reference no longer points at a finished thread.
            _pipeJsonThread = null;
        }

        // サービス開始時に自動で接続要求を行う
        public void AutoConnectForServiceStart(string iAddress, int iPort) {
            // When no network is available, the request is only stored and is carried out by
            // NetworkChange_NetworkAvailabilityChanged. An empty address selects the server role.
            if (!NetworkInterface.GetIsNetworkAvailable()) {
                _autoConnectRequestAddress = iAddress;
                _autoConnectRequestPort = iPort;
            } else {
                if (string.IsNullOrEmpty(iAddress)) {
                    OnJsonCmd((byte)PipeJson.CMD.TCP_START_SERVER, string.Empty, iPort);
                } else {
                    OnJsonCmd((byte)PipeJson.CMD.TCP_START_CLIENT, iAddress, iPort);
                }
            }
        }

        // 接続中はいったん切断しなければ、linuxのコネクションループに嵌ってしまう
        public void OnJsonCmd(byte iCmd, string iAddress, int iPort) {
            // These defaults report a disconnected state. Every branch that breaks sends exactly
            // one status at the end, while UPDATE_SETTING, DELETE_ALL_PIN and unknown codes return
            // without one.
            PipeJson.CMD stat = PipeJson.CMD.TCP_DISCONNECT;
            PipeJson.CMD subStat = PipeJson.CMD.NONE;
            switch ((PipeJson.CMD)iCmd) {
                case PipeJson.CMD.TCP_START_SERVER: // Master TCP Connect
                    if (_tcpProcess != null) {
                        AppScope.Log.Debug("DORMELIOReciver OnJsonCmd01");
                        DisConnect(true, false);
                    }
                    // The server listens on DefaultPort from the settings; iPort is not used for
                    // this role.
                    _tcpProcess = TcpServer.Start(AppScope.AppSetting.DefaultPort, OnConnect, OnDataRead, DisConnect);
                    stat = PipeJson.CMD.WORKING;
                    subStat = PipeJson.CMD.TCP_START_SERVER;
                    break;
                case PipeJson.CMD.TCP_START_CLIENT: // Client TCP Connect
                    if (_tcpProcess != null) {
                        AppScope.Log.Debug("DORMELIOReciver OnJsonCmd02");
                        DisConnect(true, false);
                    }
                    // If the client constructor throws, the status reports disconnected and
                    // _tcpProcess stays null, because any earlier transport was already closed
                    // above.
                    try {
                        _tcpProcess = new TcpClient(iAddress, iPort, OnConnect, OnDataRead, DisConnect);
                        stat = PipeJson.CMD.WORKING;
                        subStat = PipeJson.CMD.TCP_START_CLIENT;
                    } catch (Exception) {
                        stat = PipeJson.CMD.TCP_DISCONNECT;
                        subStat = PipeJson.CMD.NONE;
                    }
                    break;
                case PipeJson.CMD.TCP_DISCONNECT: // Disconnect（app→service）
                    if (_tcpProcess != null) {
                        if (_tcpProcess.Status != TcpProcess.TCP_STATUS.CONNECTING || _tcpProcess.Status != TcpProcess.TCP_STATUS.CONNECTED){
                            // 切断送信
                            try {
                                // The disconnect command is sent to the core before the local
                                // close, and any exception from it is ignored so the close still
                                // happens.
                                SendDisconnectCmd();
                            } catch (Exception) {
                            }
                            AppScope.Log.Debug("DORMELIOReciver OnJsonCmd03");
                            DisConnect(true, false);
                        }
                    }
                    // WORKING with TCP_DISCONNECT is reported even when there was no transport to
                    // close.
                    stat = PipeJson.CMD.WORKING;
                    subStat = PipeJson.CMD.TCP_DISCONNECT;
                    break;
                case PipeJson.CMD.ASK_STATES: // App→status requests
                    // A connecting transport maps to WORKING plus its role as the sub-status. A
                    // connected one maps to its role as the main status with NONE. Any other state
                    // keeps TCP_DISCONNECT.
                    if (_tcpProcess != null) {
                        if (_tcpProcess.Status == TcpProcess.TCP_STATUS.CONNECTING) {
                            stat = PipeJson.CMD.WORKING;
                            if (_tcpProcess is TcpServer) subStat = PipeJson.CMD.TCP_START_SERVER;
                            else subStat = PipeJson.CMD.TCP_START_CLIENT;
                        }
                        else if (_tcpProcess.Status == TcpProcess.TCP_STATUS.CONNECTED) {
                            if (_tcpProcess is TcpServer) stat = PipeJson.CMD.TCP_START_SERVER;
                            else stat = PipeJson.CMD.TCP_START_CLIENT;
                        }
                    }
                    break;
                case PipeJson.CMD.UPDATE_SETTING: // Configuration read request
                    AppScope.ReadAppSetting();
                    return;
                case PipeJson.CMD.SLEEP: // Sleep
                    // Toggles the suspend state and reports OK when the core is now suspended and
                    // NG when it has resumed.
                    Suspend(!IsSuspend());
                    stat = PipeJson.CMD.SLEEP;
                    if (IsSuspend()) subStat = PipeJson.CMD.OK;
                    else subStat = PipeJson.CMD.NG;
                    break;
                case PipeJson.CMD.DELETE_ALL_PIN: // Pin Delete
                    DeleteAllPin();
                    return;
                case PipeJson.CMD.TEST_100:
                    stat = PipeJson.CMD.TEST_100;
                    break;
                default:
                    return;
            }
            SendStatus((byte)stat, (byte)subStat);
            // A status query made while suspended gets a second status reporting sleep, after the
            // connection status.
            if (iCmd == (byte)PipeJson.CMD.ASK_STATES && IsSuspend()) {
                SendStatus((byte)PipeJson.CMD.SLEEP, (byte)PipeJson.CMD.OK);     // Sleep for request(autodetect & config only)
            }
        }


        /// <summary>
        /// Uses the same status mapping as the ASK_STATES case and sends the result at once.
        /// </summary>
        private void SendWorkingStatus() {
            PipeJson.CMD stat = PipeJson.CMD.TCP_DISCONNECT;
            PipeJson.CMD subStat = PipeJson.CMD.NONE;
            if (_tcpProcess != null) {
                if (_tcpProcess.Status == TcpProcess.TCP_STATUS.CONNECTING) {
                    stat = PipeJson.CMD.WORKING;
                    if (_tcpProcess is TcpServer) {
                        subStat = PipeJson.CMD.TCP_START_SERVER;
                    } else {
                        subStat = PipeJson.CMD.TCP_START_CLIENT;
                    }
                }
                else if (_tcpProcess.Status == TcpProcess.TCP_STATUS.CONNECTED) {
                    if (_tcpProcess is TcpServer) {
                        stat = PipeJson.CMD.TCP_START_SERVER;
                    } else {
                        stat = PipeJson.CMD.TCP_START_CLIENT;
                    }
                }
            }
            SendStatus((byte)stat, (byte)subStat);
        }

        private bool _NeedEncryption() {
            return AppScope.AppSetting.IsEncrypt;
        }

        /// <summary>
        /// Keys are created lazily on first use. The copy is capped at the smaller of the buffer
        /// and the key, but the full length is always returned so a short buffer can be detected.
        /// For example, a 300-byte key and a 256-byte buffer copy 256 bytes and return 300.
        /// </summary>
        private int _GetPublicKey(IntPtr oBuf, ushort iBufSize) {
            if (EncryptUtility.PublicKey == null) {
                EncryptUtility.CreateKeys();
            }
            if (iBufSize <= 0) return EncryptUtility.PublicKey.Length;
            Marshal.Copy(EncryptUtility.PublicKey, 0, oBuf, iBufSize < EncryptUtility.PublicKey.Length ? (int)iBufSize : EncryptUtility.PublicKey.Length);
            return EncryptUtility.PublicKey.Length;
        }

        private void _Decrypt(IntPtr ipEncryptData, IntPtr opDecryptData, out int opSize) {
            // Exactly ENCRYPT_DATA_SIZE bytes are read from the input pointer, whatever the real
            // payload size.
            Byte[] bKeyData = new Byte[EncryptUtility.ENCRYPT_DATA_SIZE];
            Marshal.Copy(ipEncryptData, bKeyData, 0, EncryptUtility.ENCRYPT_DATA_SIZE);

            Byte[] bDecryptData = null;
            try {
                bDecryptData = EncryptUtility.Decrypt(bKeyData);
                opSize = bDecryptData.Length;
                // opDecryptData must have room for the whole decrypted result, because the full
                // length is copied without a size check.
                Marshal.Copy(bDecryptData, 0, opDecryptData, opSize);
            } catch (Exception) {
                opSize = -1;
            }
        }

        void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) {
            // Only a change to available matters, and only while a stored request is pending.
            if (!e.IsAvailable) return;
            if (_autoConnectRequestPort >= 0) {
                AppScope.Log.Debug("NetworkAvailabilityChanged");
                // The five-second pause comes before the stored request is replayed.
                Thread.Sleep(5000);
                if (string.IsNullOrEmpty(_autoConnectRequestAddress)) {
                    OnJsonCmd((byte)PipeJson.CMD.TCP_START_SERVER, string.Empty, _autoConnectRequestPort);
                } else {
                    OnJsonCmd((byte)PipeJson.CMD.TCP_START_CLIENT, _autoConnectRequestAddress, _autoConnectRequestPort);
                }
                // The request is cleared after replay, so each stored request is carried out at
                // most once.
                _autoConnectRequestPort = -1;
                _autoConnectRequestAddress = null;
            }
        }

    }
}
