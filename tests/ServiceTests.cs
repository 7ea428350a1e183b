/*
 * Runs the service through ServiceHarness, either in this process or as a separate process, and
 * drives it the way its UI does: JSON command lines go to the pipe socket and status lines are
 * read back in order. Settings files written before the harness starts decide what the service
 * does at start. Plain TcpClient and TcpListener objects act as the remote peer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using IxdeNor.Setting;
using Xunit;

namespace IxdeNor.Tests
{
    using TcpClient = System.Net.Sockets.TcpClient;

    /// <summary>
    /// The service's jobs from its start, with its UI's pipe and key input on the stand-in core's
    /// sockets; the TCP peers are on the test's own network namespace (build-and-test.sh).
    /// </summary>
    [Collection(nameof(SettingsFiles))]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Status lines are compared as exact strings. CMD 2 with SUBCMD 255 answers a state
        /// request while idle, and CMD 2 with SUBCMD 0 reports a link that went down.
        /// </summary>
        const string Disconnected = "{\"CMD\":2,\"SUBCMD\":255}";
        const string LinkLost = "{\"CMD\":2,\"SUBCMD\":0}";
        const string ListeningAsServer = "{\"CMD\":4,\"SUBCMD\":0}";
        const string ConnectingAsClient = "{\"CMD\":4,\"SUBCMD\":1}";
        const string ConnectedAsServer = "{\"CMD\":0}";
        const string ConnectedAsClient = "{\"CMD\":1}";

        public void Dispose() => SettingsFiles.Clear();

        /// <summary>
        /// Carries the same fields as the connect command that JsonCommand.GetConnectClient builds.
        /// </summary>
        static string Connect(string address, int port) => "{\"CMD\":1,\"ADDRESS\":\"" + address + "\",\"PORT\":" + port + "}";

        /// <summary>The status of a new connection and the link's coming up, in either order: a quick peer may answer first.</summary>
        static void AssertConnectingThenUp(LineSocket pipe)
        {
            // Ordinal sorting makes the arrival order irrelevant: "{"CMD":1}" sorts before
            // "{"CMD":4,..." because the character 1 comes before 4.
            var lines = new[] { pipe.ReadLine(), pipe.ReadLine() };
            Array.Sort(lines, StringComparer.Ordinal);
            Assert.Equal(new[] { ConnectedAsClient, ConnectingAsClient }, lines);
        }

        /// <summary>
        /// The constructor connects at once, so it throws SocketException when nothing listens on
        /// the port. Several tests use this to prove the service is not listening.
        /// </summary>
        static TcpClient Peer(int port) => new TcpClient(ServiceHarness.ServerAddress, port);

        static TcpClient Accept(TcpListener listener)
        {
            // Waiting at most 10000 ms turns a service that never connects into a failed assertion
            // instead of a hung test.
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000), "the service did not connect");
            return accept.Result;
        }

        [Fact]
        public void WithoutADefaultConnectionItWaitsForCommands()
        {
            using (var service = ServiceHarness.InProcess())
            using (var pipe = service.Pipe())
            {
                // CMD 5 asks for the state. With no settings file the service stays disconnected
                // and opens no listener on the default port.
                pipe.WriteLine("{\"CMD\":5}");
                Assert.Equal(Disconnected, pipe.ReadLine());
                Assert.Throws<SocketException>(() => Peer(AppSettingEntity.DEFAULT_PORT));
            }
        }

        [Fact]
        public void AsServerItListensAtStartAndAgainWhenTheLinkIsLost()
        {
            // A server default on port 54011 makes the service listen as soon as it starts, before
            // any command arrives.
            SettingsFiles.Write(new AppSettingEntity { DefaultConnection = DEFAULT_CONNECTION.SERVER, DefaultPort = 54011 });
            using (var service = ServiceHarness.InProcess())
            using (var pipe = service.Pipe())
            {
                pipe.WriteLine("{\"CMD\":5}");
                Assert.Equal(ListeningAsServer, pipe.ReadLine());

                using (Peer(54011))
                {
                    Assert.Equal(ConnectedAsServer, pipe.ReadLine());
                    pipe.WriteLine("{\"CMD\":5}");
                    // While a peer is connected, the answer to CMD 5 carries CMD 0 instead of CMD
                    // 2.
                    Assert.Equal("{\"CMD\":0,\"SUBCMD\":255}", pipe.ReadLine());
                }
                // Leaving the using block closes the peer, and the service reports the lost link
                // and then listens again, a second time as well as the first.
                Assert.Equal(LinkLost, pipe.ReadLine());
                Assert.Equal(ListeningAsServer, pipe.ReadLine());

                using (Peer(54011))
                {
                    Assert.Equal(ConnectedAsServer, pipe.ReadLine());
                }
                Assert.Equal(LinkLost, pipe.ReadLine());
                Assert.Equal(ListeningAsServer, pipe.ReadLine());
            }
        }

        [Fact]
        public void AsClientItConnectsToTheDefaultConnectionAtStartAndAgainWhenTheLinkIsLost()
        {
            // The listener starts before the service so that the connect at start has somewhere to
            // go.
            var listener = new TcpListener(IPAddress.Loopback, 54012);
            listener.Start();
            SettingsFiles.Write(new ConnectionSettingEntity { Name = "peer", Address = "127.0.0.1", Port = 54012, FileName = "Connection.test.json", LastUsed = DateTime.Now });
            SettingsFiles.Write(new AppSettingEntity { DefaultConnection = DEFAULT_CONNECTION.CLIENT, ConnectionFileName = "Connection.test.json" });
            try
            {
                using (var service = ServiceHarness.InProcess())
                using (var pipe = service.Pipe())
                {
                    // Closing the first accepted connection at once makes the service lose its
                    // link and connect again by itself, which the second accept confirms.
                    Accept(listener).Close();
                    string line = pipe.ReadLine();
                    // The link may have come up before the pipe's client did.
                    Assert.Equal(LinkLost, line == ConnectedAsClient ? pipe.ReadLine() : line);
                    using (Accept(listener))
                    {
                        AssertConnectingThenUp(pipe);
                        // CMD 2 asks the service to disconnect, and that too is reported as a lost
                        // link.
                        pipe.WriteLine("{\"CMD\":2}");
                        Assert.Equal(LinkLost, pipe.ReadLine());
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void AsClientWhoseSavedConnectionIsGoneAFailedConnectIsReported()
        {
            // The app setting names a connection file that was never written, so the service has
            // no default to connect or reconnect to.
            SettingsFiles.Write(new AppSettingEntity { DefaultConnection = DEFAULT_CONNECTION.CLIENT, ConnectionFileName = "Connection.gone.test.json" });
            using (var service = ServiceHarness.MonoService("gone"))
            using (var pipe = service.Pipe())
            {
                // A connect command still works without a default; this one is expected to fail,
                // giving the connecting status and then a lost link.
                pipe.WriteLine(Connect("198.18.0.3", 54019));
                Assert.Equal(ConnectingAsClient, pipe.ReadLine());
                Assert.Equal(LinkLost, pipe.ReadLine());
                Assert.Null(pipe.ReadLine(1000)); // no default connection to reconnect to
                pipe.WriteLine("{\"CMD\":5}");
                Assert.Equal(Disconnected, pipe.ReadLine());
            }
        }

        [Fact]
        public void StatusSleepAndTestCommandsAreAnsweredAndTheOthersAreNot()
        {
            using (var service = ServiceHarness.InProcess())
            using (var pipe = service.Pipe())
            {
                // CMD 3 is answered with SUBCMD 8 at first. CMD 5 is answered with the link state
                // followed by that same CMD 3 line, and a second CMD 3 gets SUBCMD 9, so the
                // answer depends on the CMD 3 commands before it.
                pipe.WriteLine("{\"CMD\":3}");
                Assert.Equal("{\"CMD\":3,\"SUBCMD\":8}", pipe.ReadLine());
                pipe.WriteLine("{\"CMD\":5}");
                Assert.Equal(Disconnected, pipe.ReadLine());
                Assert.Equal("{\"CMD\":3,\"SUBCMD\":8}", pipe.ReadLine());
                pipe.WriteLine("{\"CMD\":3}");
                Assert.Equal("{\"CMD\":3,\"SUBCMD\":9}", pipe.ReadLine());

                // None of the next four lines gets an answer; if one did, its reply would be read
                // in place of the CMD 5 answer below.
                pipe.WriteLine(PipeJson.JsonCommand.GetInputPinCode("1234"));
                pipe.WriteLine("{\"CMD\":11}");
                pipe.WriteLine("{\"CMD\":99}");
                pipe.WriteLine("not json");
                pipe.WriteLine("{\"CMD\":5}");
                Assert.Equal(Disconnected, pipe.ReadLine());
                pipe.WriteLine("{\"CMD\":100}");
                Assert.Equal("{\"CMD\":100,\"SUBCMD\":255}", pipe.ReadLine());
            }
        }

        [Fact]
        public void ListenConnectDisconnectAndRereadSettingsOnCommand()
        {
            using (var service = ServiceHarness.InProcess())
            using (var pipe = service.Pipe())
            {
                // The settings are written after the start. CMD 10 makes the service read them
                // again, so the listen on CMD 0 uses port 54013 instead of the default.
                SettingsFiles.Write(new AppSettingEntity { DefaultPort = 54013 });
                pipe.WriteLine("{\"CMD\":10}");
                pipe.WriteLine("{\"CMD\":0}");
                Assert.Equal(ListeningAsServer, pipe.ReadLine());
                using (Peer(54013))
                {
                    Assert.Equal(ConnectedAsServer, pipe.ReadLine());
                    pipe.WriteLine("{\"CMD\":2}");
                    Assert.Equal(LinkLost, pipe.ReadLine());
                    // After a commanded disconnect the service reports CMD 4 with SUBCMD 2 rather
                    // than listening again, which the failing connect below confirms.
                    Assert.Equal("{\"CMD\":4,\"SUBCMD\":2}", pipe.ReadLine());
                }
                Assert.Throws<SocketException>(() => Peer(54013));

                pipe.WriteLine(Connect("198.18.0.3", 54019)); // no such host: the connect fails after the status
                Assert.Equal(ConnectingAsClient, pipe.ReadLine());
                Assert.Equal(LinkLost, pipe.ReadLine());

                // A working connect right after the failed one shows that a failure leaves the
                // service able to connect again.
                var listener = new TcpListener(IPAddress.Loopback, 54014);
                listener.Start();
                try
                {
                    pipe.WriteLine(Connect("127.0.0.1", 54014));
                    using (Accept(listener))
                    {
                        AssertConnectingThenUp(pipe);
                        pipe.WriteLine("{\"CMD\":2}");
                        Assert.Equal(LinkLost, pipe.ReadLine());
                        Assert.Equal("{\"CMD\":4,\"SUBCMD\":2}", pipe.ReadLine());
                    }
                }
                finally
                {
                    listener.Stop();
                }
            }
        }

        [Fact]
        public void KeysAreRelayedBothWaysBetweenAServerAndAClient()
        {
            // The server runs in this process and the client in a separate one, each with its own
            // pipe and key socket.
            using (var server = ServiceHarness.InProcess())
            using (var serverPipe = server.Pipe())
            using (var serverKeys = server.Keys())
            using (var client = ServiceHarness.MonoService("client"))
            using (var clientPipe = client.Pipe())
            using (var clientKeys = client.Keys())
            {
                serverPipe.WriteLine("{\"CMD\":0}");
                Assert.Equal(ListeningAsServer, serverPipe.ReadLine());
                // With no settings written, CMD 0 made the server listen on the default port,
                // which is where the client connects.
                clientPipe.WriteLine(Connect(ServiceHarness.ServerAddress, AppSettingEntity.DEFAULT_PORT));
                AssertConnectingThenUp(clientPipe);
                Assert.Equal(ConnectedAsServer, serverPipe.ReadLine());

                // Text written to one service's key socket comes out of the other's, in both
                // directions.
                serverKeys.WriteLine("from the server");
                Assert.Equal("from the server", clientKeys.ReadLine());
                clientKeys.WriteLine("from the client");
                Assert.Equal("from the client", serverKeys.ReadLine());

                clientPipe.WriteLine("{\"CMD\":2}");
                Assert.Equal(LinkLost, serverPipe.ReadLine());
            }
        }

        [Fact]
        public void OnStopTheServiceProcessExits()
        {
            using (var service = ServiceHarness.MonoService("stop"))
            using (var pipe = service.Pipe())
            {
                pipe.WriteLine("{\"CMD\":0}");
                Assert.Equal(ListeningAsServer, pipe.ReadLine());
                // Terminate must see the separate process exit within 15000 after the service is
                // stopped.
                Assert.True(service.Terminate(15000), "the stopped service did not exit");
            }
        }

        [Fact]
        public void AStopWithAConnectedPeerIsNotTakenForALostLink()
        {
            SettingsFiles.Write(new AppSettingEntity { DefaultConnection = DEFAULT_CONNECTION.SERVER, DefaultPort = 54016 });
            // This is not in a using block because the service must be disposed while the pipe and
            // the peer are still open. The finally disposes it even if the assertion fails.
            var service = ServiceHarness.InProcess();
            using (var pipe = service.Pipe())
            using (Peer(54016))
            {
                try { Assert.Equal(ConnectedAsServer, pipe.ReadLine()); }
                finally { service.Dispose(); }
                // After the stop no LinkLost line may arrive, even though the peer's link ended
                // with the stop, and the listener is closed too.
                Assert.Null(pipe.ReadLine(2000));
                Assert.Throws<SocketException>(() => Peer(54016));
            }
        }

        /// <summary>
        /// Derives from the service class only to reach its protected OnPowerEvent, so a test can
        /// send power events without the system.
        /// </summary>
        sealed class PoweredService : global::IxdeNor.IxdeNor
        {
            public void Power(PowerBroadcastStatus status) => OnPowerEvent(status);
        }

        [Fact]
        public void OnSuspendTheLinkIsDroppedAndOnResumeTheServerListensAgain()
        {
            SettingsFiles.Write(new AppSettingEntity { DefaultConnection = DEFAULT_CONNECTION.SERVER, DefaultPort = 54015 });
            // This instance is handed to the harness so that Power acts on the running service.
            var powered = new PoweredService();
            using (var service = ServiceHarness.InProcess(powered))
            using (var pipe = service.Pipe())
            {
                pipe.WriteLine("{\"CMD\":5}");
                Assert.Equal(ListeningAsServer, pipe.ReadLine());
                // Suspend drops the listener and reports a lost link. ResumeSuspend makes the
                // service listen again, and a peer is then accepted as usual.
                powered.Power(PowerBroadcastStatus.Suspend);
                Assert.Equal(LinkLost, pipe.ReadLine());
                powered.Power(PowerBroadcastStatus.ResumeSuspend);
                Assert.Equal(ListeningAsServer, pipe.ReadLine());
                using (Peer(54015))
                {
                    Assert.Equal(ConnectedAsServer, pipe.ReadLine());
                }
                Assert.Equal(LinkLost, pipe.ReadLine());
                Assert.Equal(ListeningAsServer, pipe.ReadLine());
            }
        }
    }
}
