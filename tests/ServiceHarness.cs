using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Mono.Unix;

namespace IxdeNor.Tests
{
    /// <summary>
    /// Runs the service as its user meets it: in this process through StartNoService, or as its own
    /// process under mono-service, each on the stand-in core's sockets of its own.
    /// </summary>
    sealed class ServiceHarness : IDisposable
    {
        public const string ServerAddress = "198.18.0.1";
        static readonly string Folder = Path.GetDirectoryName(typeof(global::IxdeNor.IxdeNor).Assembly.Location);
        static readonly string SocketPrefix = Path.Combine(Path.GetTempPath(), "dormelio-test-" + Process.GetCurrentProcess().Id);

        readonly global::IxdeNor.IxdeNor _service;
        readonly Process _process;
        public readonly string Sockets;

        static ServiceHarness()
        {
            // Read by the stand-in core when this process first starts the service.
            Environment.SetEnvironmentVariable("DORMELIO_PIPE", SocketPrefix + ".pipe");
            Environment.SetEnvironmentVariable("DORMELIO_KEYS", SocketPrefix + ".keys");
        }

        ServiceHarness(global::IxdeNor.IxdeNor service, Process process, string sockets)
        {
            _service = service;
            _process = process;
            Sockets = sockets;
        }

        public static ServiceHarness InProcess(global::IxdeNor.IxdeNor service = null)
        {
            service = service ?? new global::IxdeNor.IxdeNor();
            service.StartNoService();
            return new ServiceHarness(service, null, SocketPrefix);
        }

        public static ServiceHarness MonoService(string name)
        {
            string sockets = SocketPrefix + "." + name;
            var start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + sockets + ".lock IxdeNor.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
            };
            start.EnvironmentVariables["DORMELIO_PIPE"] = sockets + ".pipe";
            start.EnvironmentVariables["DORMELIO_KEYS"] = sockets + ".keys";
            return new ServiceHarness(null, Process.Start(start), sockets);
        }

        public LineSocket Pipe() => new LineSocket(Sockets + ".pipe");

        public LineSocket Keys() => new LineSocket(Sockets + ".keys");

        /// <summary>SIGTERM, as a service manager stops mono-service; true when the process exits.</summary>
        public bool Terminate(int milliseconds)
        {
            Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
            return _process.WaitForExit(milliseconds);
        }

        public void Dispose()
        {
            if (_service != null)
            {
                _service.StopNoService();
                // The pipe thread takes the stop signal before another service in this process
                // waits on the stand-in core's pipe.
                const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
                object reciever = typeof(global::IxdeNor.IxdeNor).GetField("_reciever", field).GetValue(_service);
                var thread = typeof(DORMELIOReciever).GetField("_pipeJsonThread", field);
                SpinWait.SpinUntil(() => thread.GetValue(reciever) == null, 10000);
            }
            else if (!_process.HasExited && !Terminate(10000))
            {
                _process.Kill();
            }
        }
    }

    /// <summary>A client of one of the stand-in core's Unix sockets, line by line.</summary>
    sealed class LineSocket : IDisposable
    {
        readonly Socket _socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        readonly StringBuilder _pending = new StringBuilder();

        public LineSocket(string path)
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    _socket.Connect(new UnixEndPoint(path));
                    return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void WriteLine(string line) => _socket.Send(Encoding.UTF8.GetBytes(line + "\n"));

        /// <summary>The next line, or null when none comes within the time.</summary>
        public string ReadLine(int milliseconds = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            var buffer = new byte[1];
            while (true)
            {
                string text = _pending.ToString();
                int end = text.IndexOf('\n');
                if (end >= 0)
                {
                    _pending.Remove(0, end + 1);
                    return text.Substring(0, end);
                }
                int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0 || !_socket.Poll(left * 1000, SelectMode.SelectRead) || _socket.Receive(buffer) == 0)
                {
                    return null;
                }
                _pending.Append((char)buffer[0]);
            }
        }

        public void Dispose() => _socket.Close();
    }
}
