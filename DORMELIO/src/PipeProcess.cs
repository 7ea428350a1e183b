/*
 * Wraps a native pipe client exported by DORMELIOCommon.dll. Connect opens the pipe and reports
 * success or failure to the listener given to the constructor. Write sends one JSON string,
 * opening the pipe first if needed. WaitData blocks on the native read event, and GetJsonString
 * pulls the pending message as UTF-16 bytes. The handle and the pending request are guarded by
 * lock(this). _abort is volatile and set without the lock, so Abort can run while another thread
 * waits.
 */
using PipeJson;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace DORMELIO
{
    /// <summary>
    /// This wraps the native pipe client in DORMELIOCommon.dll. _hPipe is not zero only while a
    /// connection is open.
    /// </summary>
    internal class PipeProcess
    {
        //----------------
        //DLL
        //----------------
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate byte PIPE_EVENT_CALLBACK(
            [MarshalAs(UnmanagedType.LPWStr)]String iJson);

        /// <summary>
        /// Native code receives these delegates as callbacks. They are kept in the _logWrite and
        /// _debugLogWrite fields so the garbage collector does not reclaim them while the pipe is
        /// open.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate void LoggingDelegate(
            [MarshalAs(UnmanagedType.LPWStr)]String iText);

        /// <summary>
        /// Returns the client handle. The code treats IntPtr.Zero as a failed connection.
        /// </summary>
        [DllImport("DORMELIOCommon.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr InitializePipeClient(
            [MarshalAs(UnmanagedType.LPWStr)]String iNameSuffix
            , [MarshalAs(UnmanagedType.LPWStr)]String iReadEventName
            , LoggingDelegate iLogWrite
            , LoggingDelegate iDebugLogWrite);

        [DllImport("DORMELIOCommon.dll", CharSet = CharSet.Unicode)]
        private static extern void TerminatePipeClient(
            IntPtr iHandle);

        [DllImport("DORMELIOCommon.dll", CharSet = CharSet.Unicode)]
        private static extern byte WritePipeClient(
              IntPtr iHandle
            , [MarshalAs(UnmanagedType.LPWStr)] String iJson);

        [DllImport("DORMELIOCommon.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetPipeReadEventHandle(
            IntPtr iHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int WaitForSingleObject(IntPtr handle, uint milliseconds);

        /// <summary>
        /// Called first with a null buffer and size 0 to learn the byte count, then again with a
        /// buffer of that size to fill it.
        /// </summary>
        [DllImport("DORMELIOCommon.dll", CharSet = CharSet.Unicode)]
        static extern UInt32 GetJsonData(
            IntPtr iHandle,
            IntPtr oBuf, 
            UInt32 iSize);



        /// <summary>
        /// Timeout value that makes WaitForSingleObject wait with no time limit.
        /// </summary>
        private const UInt32 INFINITE = 0xFFFFFFFF;

        private IntPtr _hPipe = IntPtr.Zero;
        private IntPtr _hReadEvent = IntPtr.Zero;
        private Action<Boolean> _ConnectEventListener;
        private volatile Boolean _abort = false;
        /// <summary>
        /// Holds at most one request written while disconnected. A second one replaces the first,
        /// and Connect clears it whether or not the pipe opened.
        /// </summary>
        private String _reservationJson = null;
        LoggingDelegate _logWrite = null;
        LoggingDelegate _debugLogWrite = null;

        public PipeProcess(Action<Boolean> iConnectEventListener)
        {
            _ConnectEventListener = iConnectEventListener;
        }

        public Boolean IsConnected()
        {
            lock (this)
            {
                return (_hPipe != IntPtr.Zero);
            }
        }

        /// <summary>
        /// Resets _abort and names the read event after this process. For process id 1234 the name
        /// is OnPipeRead1234. The listener is called while the lock is held.
        /// </summary>
        public void Connect()
        {
            lock (this)
            {
                _abort = false;
                _logWrite = AppScope.Log.Write;
                _debugLogWrite = AppScope.Log.Debug;
                //返却値としてpipe のread event のhandleを返却する
                _hPipe = InitializePipeClient(
                    "UserIfService",
                    "OnPipeRead" + Process.GetCurrentProcess().Id.ToString(),
                    _logWrite, _debugLogWrite);

                if (_hPipe != IntPtr.Zero)
                {
                    _hReadEvent = GetPipeReadEventHandle(_hPipe);

                    _ConnectEventListener(true);

                    //要求があれば送る
                    if(_reservationJson != null)
                    {
                        // Write takes the same lock again on this thread, which Monitor permits.
                        // Since _hPipe is now set, the request goes straight to the pipe.
                        Write(_reservationJson);
                    }
                }
                else
                {
                    _ConnectEventListener(false);
                }

                // Cleared on failure too, so a request that could not be delivered is dropped.
                _reservationJson = null;
            }
        }

        public void DisConnect()
        {
            lock (this)
            {
                // The abort flag is set before the handle is released, so a WaitData that wakes
                // reports false.
                this.Abort();
                if (_hPipe != IntPtr.Zero)
                {
                    IntPtr hPipe = _hPipe;
                    // The field is zeroed before TerminatePipeClient, so code that holds the lock
                    // next sees the pipe as closed.
                    _hPipe = IntPtr.Zero;
                    TerminatePipeClient(hPipe);
                }
            }
        }

        public Boolean Write(String iJson)
        {
            //Serviceが起動しているかどうか
            try
            {
                // UnauthorizedAccessException means the service mutex exists but cannot be opened,
                // and the write goes ahead. WaitHandleCannotBeOpenedException means it is absent,
                // and false is returned without trying to connect.
                System.Threading.Mutex.OpenExisting(AppScope.MUTEX_SERVICE_PROCESS_NAME).Close();
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException)
            {
                return false;
            }

            lock (this)
            {
                //パイプがつながっていない場合は再接続を試みる
                if (_hPipe == IntPtr.Zero)
                {
                    //要求を保持
                    _reservationJson = iJson;

                    // Connect sends the reserved request itself once the pipe is open, so it is
                    // not written again here.
                    Connect();
                    // True only if the reconnect opened the pipe. The reserved request was written
                    // by Connect, but that write's own result is not checked here.
                    return (_hPipe != IntPtr.Zero);
                }

                //リトライは行わない
                return (WritePipeClient(_hPipe, iJson) != 0);
            }
        }        

        public void Abort()
        {
            _abort = true;
        }

        public Boolean WaitData()
        {
            //起床要因はAbortで起きた場合もあるので
            //戻り値では起因は分けられない
            WaitForSingleObject(_hReadEvent,
                                INFINITE);
            // Does not take the lock. It returns false whenever _abort is set by the time the wait
            // ends, whatever woke it.
            return (!_abort);
        }

        public String GetJsonString()
        {
            AppScope.Log.Debug("Entry GetJsonString");
            Byte[] buf = null;
            // The pipe is read under the lock, so DisConnect cannot free it meanwhile.
            lock (this)
            {
                //受信したJsonを取得
                if (_hPipe == IntPtr.Zero)
                {
                    return null;
                }

                // The size is treated as a byte count of UTF-16 text, two bytes per character.
                int BufSize = (int)GetJsonData(_hPipe, IntPtr.Zero, 0);
                IntPtr oBuf = Marshal.AllocHGlobal(BufSize);
                try
                {
                    GetJsonData(_hPipe, oBuf, (uint)BufSize);

                    // This check comes after the second GetJsonData call, so a zero size still
                    // allocates and frees a buffer before returning null.
                    if (BufSize <= 0)
                    {
                        AppScope.Log.Debug("Json Size 0");
                        return null;
                    }

                    //戻り値はバイト列
                    buf = new Byte[BufSize];
                    System.Runtime.InteropServices.Marshal.Copy(oBuf, buf, 0, BufSize);
                }
                finally
                {
                    Marshal.FreeHGlobal(oBuf);
                }
            }

            if (buf == null)
            {
                return null;
            }
            // Decoded outside the lock, after the native buffer has been copied and freed.
            String retString = System.Text.Encoding.Unicode.GetString(buf);
            AppScope.Log.Debug($"Json={retString}");

            return retString;
        }

    }
}
