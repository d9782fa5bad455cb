/*
 * Tests the dorvaVik.Network Manager singleton over loopback connections on free ports. The tests
 * send protobuf messages both ways and check dispatch through Update: handlers, the filter,
 * pausing, count limits, logging and address lookup. Manager.Instance is shared, so the Manager
 * collection runs these tests one at a time, and Reset clears its callbacks and handlers before
 * and after each test. RandomTests checks seed validation and ranges of the LFSR113 and WELLRNG512
 * generators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using dorvaVik.Network;
using ProtoBuf;
using ProtoBuf.Meta;
using Xunit;

namespace Tests
{
    [ProtoContract]
    public class Ping
    {
        [ProtoMember(1)]
        public int Number;
    }

    /// <summary>
    /// Plain has no protobuf attributes, so only the custom type model in
    /// CustomTypeModelCarriesPlainClasses can carry it.
    /// </summary>
    public class Plain
    {
        public string Text;
    }

    [CollectionDefinition("Manager", DisableParallelization = true)]
    public class ManagerCollection
    {
    }

    [Collection("Manager")]
    public class NetworkTests : IDisposable
    {
        private readonly Manager net = Manager.Instance;
        private readonly List<string> log = new List<string>();
        private Server server;
        private readonly List<Connection> opened = new List<Connection>();

        public NetworkTests()
        {
            Reset();
            // Log lines are collected under a lock because the lock allows calls from threads
            // other than the test's.
            net.OnNetworkLog = (level, msg) => { lock (log) log.Add(level + " " + msg); };
            // The two delegates map a type to its full name and back. The lookup uses the test
            // assembly, where Ping and Plain live.
            net.GetPacketTypeName = type => type.FullName;
            net.GetPacketType = name => typeof(Ping).Assembly.GetType(name);
        }

        public void Dispose()
        {
            foreach (Connection conn in opened)
            {
                net.CloseConnection(conn);
            }
            if (server != null)
            {
                server.Close();
            }
            Reset();
        }

        private void Reset()
        {
            // While this no-op callback is set, anything Reset's steps log is dropped. A null
            // callback would write it to the log file instead.
            net.OnNetworkLog = (level, msg) => { };
            net.PauseNetwork(false);
            net.ClearHandler();
            net.MessageFilter = null;
            // With the handlers cleared, this Update drains messages a test left queued so they
            // can't reach the next test.
            net.Update();
            net.OnNetworkLog = null;
            net.OnServerError = null;
            net.OnNewConnection = null;
            net.OnConnectionError = null;
            net.OnConnected = null;
            net.OnDisconnect = null;
            net.GetPacketType = null;
            net.GetPacketTypeName = null;
        }

        internal static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped again so the
            // caller can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitFor(Func<bool> done)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            // Polls every 10 ms for up to 10 s, then asserts, so a timeout fails the test.
            while (!done() && DateTime.Now < deadline)
            {
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        private int port;

        // Opens a server and a client connected to it; returns the client and the server's side.
        private (Connection client, Connection accepted) Open(bool accept = true, TypeModel model = null)
        {
            port = FreePort();
            Connection accepted = null;
            bool connected = false;
            // Runs for each connection the server accepts. Its return value decides whether that
            // connection is started, as RefusedConnectionIsNotStarted shows. The model is set on
            // both ends.
            net.OnNewConnection = conn =>
            {
                if (model != null) conn.UpdateTypeModel(model);
                accepted = conn;
                opened.Add(conn);
                return accept;
            };
            net.OnConnected = conn => connected = true;
            server = net.OpenServer("127.0.0.1", port);
            Assert.NotNull(server);
            Connection client = net.OpenConnection("127.0.0.1", port);
            opened.Add(client);
            if (model != null) client.UpdateTypeModel(model);
            // Both the server-side accept and the client's connect must be seen before returning.
            WaitFor(() => accepted != null && connected);
            return (client, accepted);
        }

        private List<(Connection, int)> Collect()
        {
            List<(Connection, int)> got = new List<(Connection, int)>();
            net.RegisterHandler<Ping>((conn, msg) => { lock (got) got.Add((conn, msg.Number)); });
            return got;
        }

        [Fact]
        public void MessagesTravelBothWaysInOrder()
        {
            var (client, accepted) = Open();
            var got = Collect();
            for (int i = 1; i <= 5; i++)
            {
                client.Send(new Ping { Number = i });
            }
            accepted.Send(new Ping { Number = 100 });
            // Received messages are dispatched only by Update, on the calling thread, so the wait
            // calls it each round.
            WaitFor(() => { net.Update(); return got.Count == 6; });
            // The client's five pings reach the accepted side in the order they were sent.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, got.Where(g => g.Item1 == accepted).Select(g => g.Item2));
            Assert.Equal(100, got.Single(g => g.Item1 == client).Item2);
        }

        [Fact]
        public void RefusedConnectionIsNotStarted()
        {
            var (client, accepted) = Open(accept: false);
            var got = Collect();
            client.Send(new Ping { Number = 1 });
            // The pause gives a refused connection time to deliver anything. Nothing arrives.
            Thread.Sleep(300);
            net.Update();
            Assert.Empty(got);
        }

        [Fact]
        public void CustomTypeModelCarriesPlainClasses()
        {
            RuntimeTypeModel model = RuntimeTypeModel.Create();
            // false skips protobuf-net's default handling, so only member Text as field 1 is
            // mapped.
            model.Add(typeof(Plain), false).Add(1, "Text");
            var (client, accepted) = Open(model: model);
            string text = null;
            net.RegisterHandler<Plain>((conn, msg) => text = msg.Text);
            client.Send(new Plain { Text = "custom" });
            WaitFor(() => { net.Update(); return text != null; });
            Assert.Equal("custom", text);
        }

        [Fact]
        public void ClosingIsSeenAsADisconnectNotAnError()
        {
            var (client, accepted) = Open();
            List<Connection> gone = new List<Connection>();
            List<object> errors = new List<object>();
            net.OnDisconnect = conn => { lock (gone) gone.Add(conn); };
            net.OnConnectionError = (conn, e) => { lock (errors) errors.Add(e); };
            net.OnServerError = (s, e) => { lock (errors) errors.Add(e); };
            net.CloseConnection(client);
            // Closing the client is seen on the server side as OnDisconnect for the accepted
            // connection.
            WaitFor(() => { lock (gone) return gone.Contains(accepted); });
            server.Close();
            Thread.Sleep(200);
            // Neither the close nor the server shutdown reported an error.
            Assert.Empty(errors);
        }

        [Fact]
        public void ReconnectingTheSameConnectionReceivesAgain()
        {
            var (client, accepted) = Open();
            var got = Collect();
            bool gone = false;
            net.OnDisconnect = conn => gone |= conn == accepted;
            // The same Connection object then connects again, and the server accepts a new one.
            client.Disconnect(0);
            WaitFor(() => gone);
            Connection again = null;
            net.OnNewConnection = conn => { opened.Add(conn); again = conn; return true; };
            client.Connect("127.0.0.1", port, 5000, 5000);
            WaitFor(() => again != null);
            // The server's new side sends, and the one received ping shows the reused client
            // receives again.
            again.Send(new Ping { Number = 7 });
            WaitFor(() => { net.Update(); return got.Count == 1; });
        }

        [Fact]
        public void EverySendAfterAResetReportsItsFailure()
        {
            port = FreePort();
            Connection accepted = null;
            bool ended = false;
            List<Exception> errors = new List<Exception>();
            net.OnNewConnection = conn => { opened.Add(conn); accepted = conn; return true; };
            net.OnDisconnect = conn => ended = true;
            net.OnConnectionError = (conn, e) => { lock (errors) { ended = true; errors.Add(e); } };
            server = net.OpenServer("127.0.0.1", port);
            // A raw TcpClient with linger on and a zero timeout resets the connection on close
            // instead of ending it cleanly.
            using (TcpClient peer = new TcpClient("127.0.0.1", port))
            {
                WaitFor(() => accepted != null);
                peer.Client.LingerState = new LingerOption(true, 0);
            }
            WaitFor(() => ended);
            int before;
            // The baseline is taken after the reset has been reported.
            lock (errors) before = errors.Count;
            accepted.Send(new Ping { Number = 1 });
            accepted.Send(new Ping { Number = 2 });
            // Each of the two sends adds its own error.
            WaitFor(() => { lock (errors) return errors.Count == before + 2; });
        }

        [Fact]
        public void ConnectingWhereNothingListensReportsAnError()
        {
            Exception error = null;
            net.OnConnectionError = (conn, e) => error = e;
            // Nothing listens on a fresh free port, so the connect fails with a SocketException.
            // The connection goes into opened so Dispose closes it.
            opened.Add(net.OpenConnection("127.0.0.1", FreePort()));
            WaitFor(() => error != null);
            Assert.IsType<SocketException>(error);
        }

        [Fact]
        public void DispatchRules()
        {
            var got = Collect();
            // the filter consumes what it returns true for
            net.MessageFilter = (conn, msg) => ((Ping)msg).Number == 2;
            // A null connection queues a message with no socket behind it.
            net.AddMessage(null, new Ping { Number = 1 });
            net.AddMessage(null, new Ping { Number = 2 });
            net.Update();
            Assert.Equal(new[] { 1 }, got.Select(g => g.Item2));
            net.MessageFilter = null;

            // pausing holds the queue until unpaused
            net.PauseNetwork(true);
            net.AddMessage(null, new Ping { Number = 3 });
            net.Update();
            Assert.Single(got);
            net.PauseNetwork(false);

            // a maximum count leaves the rest for the next Update
            net.AddMessage(null, new Ping { Number = 4 });
            net.AddMessage(null, new Ping { Number = 5 });
            // The queue holds 3, 4 and 5 once unpaused, so a limit of 2 dispatches 3 and 4 and
            // leaves 5 for the next Update.
            net.Update(2);
            Assert.Equal(new[] { 1, 3, 4 }, got.Select(g => g.Item2));
            net.Update();
            Assert.Equal(5, got.Last().Item2);
        }

        [Fact]
        public void HandlersCanBeRemovedAndRunDirectly()
        {
            int calls = 0;
            Manager.MessageHandler<Ping> counter = (conn, msg) => calls++;
            net.RegisterHandler(counter);
            // RunMessage calls the handlers at once, without the queue.
            net.RunMessage(new Ping());
            Assert.Equal(1, calls);

            net.UnregisterHandler(counter);
            net.RunMessage(new Ping());
            net.AddMessage(null, new Ping());
            net.Update();
            Assert.Equal(1, calls);

            net.RegisterHandler(counter);
            net.ClearHandler();
            net.RunMessage(new Ping());
            Assert.Equal(1, calls);
        }

        [Fact]
        public void LogGoesToTheCallbackOrToAFile()
        {
            // With a callback set, the level and text go to it; the test's callback joins them as
            // "level text".
            net.Log(LogLevel.LL_WARNING, "to the callback");
            Assert.Contains("LL_WARNING to the callback", log);

            net.OnNetworkLog = null;
            string marker = Guid.NewGuid().ToString();
            net.Log(LogLevel.LL_DEBUG, marker);
            // With no callback, lines go to ntlog.*.log files in a log folder under the base
            // directory, with a [DEBUG] prefix.
            string dir = Path.Combine(AppContext.BaseDirectory, "log");
            Assert.Contains(Directory.GetFiles(dir, "ntlog.*.log"), file =>
            {
                // FileShare.ReadWrite lets the file be read while it stays open for writing.
                using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd().Contains("[DEBUG]" + marker);
                }
            });
        }

        [Fact]
        public void AddressesResolve()
        {
            Assert.Equal(IPAddress.Parse("10.1.2.3"), net.GetIpAddressV4("10.1.2.3"));
            Assert.True(IPAddress.IsLoopback(net.GetIpAddressV4("localhost")));
            // The .invalid domain is reserved and never resolves, so lookup gives null.
            Assert.Null(net.GetIpAddressV4("no-such-host.invalid"));
        }
    }

    public class RandomTests
    {
        private static uint[] State(uint seed)
        {
            // Builds 16 distinct words, seed + i*7919, which is the length WELLRNG512 accepts.
            return Enumerable.Range(0, 16).Select(i => (uint)(seed + i * 7919)).ToArray();
        }

        [Fact]
        public void SeedsAreChecked()
        {
            // Each LFSR113 seed has a lower bound. 2, 8, 16 and 128 pass, while 1, 7, 15 or 127 in
            // the matching place throws. WELLRNG512 needs a 16-word array, so 15 words or null
            // throw.
            Assert.Throws<ArgumentException>(() => new LFSR113(1, 100, 100, 1000));
            Assert.Throws<ArgumentException>(() => new LFSR113(2, 7, 100, 1000));
            Assert.Throws<ArgumentException>(() => new LFSR113(2, 8, 15, 1000));
            Assert.Throws<ArgumentException>(() => new LFSR113(2, 8, 16, 127));
            Assert.Throws<ArgumentException>(() => new WELLRNG512(new uint[15]));
            Assert.Throws<ArgumentException>(() => new WELLRNG512(null));
        }

        [Fact]
        public void RangesHoldAndSeedsRepeat()
        {
            LFSR113 a = new LFSR113(2, 8, 16, 128), b = new LFSR113(2, 8, 16, 128);
            WELLRNG512 c = new WELLRNG512(State(1)), d = new WELLRNG512(State(1));
            for (int i = 0; i < 100; i++)
            {
                // Equal seeds give equal sequences.
                Assert.Equal(a.gen(), b.gen());
                Assert.Equal(c.gen(), d.gen());
            }
            HashSet<uint> seen = new HashSet<uint>();
            for (int i = 0; i < 2000; i++)
            {
                uint r = a.rgen(3, 6), s = c.rgen(3, 6);
                Assert.InRange(r, 3u, 6u);
                Assert.InRange(s, 3u, 6u);
                seen.Add(r);
                seen.Add(s);
                Assert.InRange(a.fgen(), 0.0, 1.0);
                Assert.InRange(c.fgen(), 0.0, 1.0);
            }
            // Over 4000 draws, rgen(3, 6) gives every value from 3 to 6, both ends included.
            Assert.Equal(4, seen.Count);
            Assert.Equal(5u, a.rgen(5, 5));
            Assert.Equal(5u, c.rgen(5, 5));
        }
    }
}
