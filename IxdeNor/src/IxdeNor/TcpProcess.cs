/*
 * Base class for one TCP connection that reports through three callbacks: connect, each received
 * chunk, and disconnect. A subclass obtains a NetworkStream and calls SetupDataReadEvent, which
 * starts an asynchronous read loop into the shared 1024-byte buffer and then raises the connect
 * callback. Each completed read passes the buffer to the receive callback while holding a lock on
 * that buffer. An empty read, a false return or a stream error sets Status to DISCONNECT and
 * raises the disconnect callback once.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace IxdeNor
{
    internal abstract class TcpProcess
    {
        public enum TCP_STATUS
        {
            NONE,
            CONNECTING,
            CONNECTED,
            DISCONNECT
        }

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        static extern int SendARP(uint destIP, uint srcIP, byte[] macAddress, ref uint macAddressLength);

        protected const int BUFFER_SIZE = 1024;

        public Action ConnectListener;
        /// <summary>
        /// Receives the shared buffer and the number of valid bytes in it. The buffer is reused for
        /// the next read, so data must be copied before returning. Returning false ends the
        /// connection.
        /// </summary>
        public Func<byte[], int, bool> DataReceiveListener;
        public Action DisconnectListener;

        protected TCP_STATUS _status = TCP_STATUS.NONE;
        public TCP_STATUS Status
        {
            get
            {
                return _status;
            }
        }

        protected byte[] _buffer = new byte[BUFFER_SIZE];

        public TcpProcess(Action iConnectListener, Func<byte[], int, bool> iDataReceiveListener, Action iDisconnectListener)
        {
            ConnectListener = iConnectListener;
            DataReceiveListener = iDataReceiveListener;
            DisconnectListener = iDisconnectListener;
        }

        protected void SetupDataReadEvent(NetworkStream iStream)
        {
            iStream.ReadTimeout = Timeout.Infinite;
            iStream.WriteTimeout = Timeout.Infinite;
            iStream.BeginRead(_buffer, 0x00, BUFFER_SIZE, onDataReadEvent, iStream);
            
            ConnectListener();
        }

        protected object LockTarget
        {
            get
            {
                return _buffer;
            }
        }

        protected void onDataReadEvent(IAsyncResult ar)
        {
            NetworkStream target = (NetworkStream)ar.AsyncState;

            try
            {
                int size = target.EndRead(ar);
                if (size == 0x00)
                {
                    //強制切断
                    SignalDisConnect();
                    return;
                }

                lock (_buffer)
                {
                    //ユーザのコールバック呼び出し
                    if (!DataReceiveListener(_buffer, size))
                    {
                        SignalDisConnect();
                        return;
                    }
                }

                //待受再開
                target.BeginRead(_buffer, 0x00, BUFFER_SIZE, onDataReadEvent, target);
            }
            catch (System.IO.IOException)
            {
                SignalDisConnect();
            }
            catch (System.ObjectDisposedException)
            {
                SignalDisConnect();
            }
        }

        protected byte[] _GetMacAddress(IPAddress address)
        {
            byte[] mac = new byte[6];
            uint mac_length = (uint)mac.Length;

            byte[] adr = address.GetAddressBytes();
            int ret = SendARP((uint)(adr[3] << 24) + (uint)(adr[2] << 16) + (uint)(adr[1] << 8) + (adr[0]), 0, mac, ref mac_length);

            return ret == 0 ? mac : null;
        }

        void SignalDisConnect()
        {
            // Without a disconnect listener the status stays unchanged. Otherwise the DISCONNECT
            // check makes the callback fire only once, even when several read failures arrive.
            if ((_status == TCP_STATUS.DISCONNECT) || (DisconnectListener == null))
            {
                return;
            }

            _status = TCP_STATUS.DISCONNECT;
            AppScope.Log.Debug("SignalDisConnect Disconnect");
            DisconnectListener();
        }

        public abstract ushort Write(byte[] iBuf);
        public abstract void Close(bool iStayListen);
    }
}
