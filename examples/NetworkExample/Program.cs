using System;
using System.Threading;
using dorvaVik.Network;
using ProtoBuf;

namespace NetworkExample
{
    [ProtoContract]
    public class Chat
    {
        [ProtoMember(1)]
        public string Text;
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9100;
            Manager net = Manager.Instance;
            net.OnNetworkLog = (level, msg) => { if (level <= LogLevel.LL_WARNING) Console.WriteLine(level + " " + msg); };
            net.GetPacketTypeName = type => type.FullName;
            // Packet names are full type names resolved in this assembly only, so both ends rely
            // on this assembly's Chat type.
            net.GetPacketType = name => typeof(Program).Assembly.GetType(name);

            Connection serverSide = null;
            net.OnNewConnection = conn => { serverSide = conn; return true; };
            int received = 0;
            net.RegisterHandler<Chat>((conn, msg) =>
            {
                Console.WriteLine("received: " + msg.Text + (conn == serverSide ? " (at the server)" : " (at the client)"));
                received++;
            });

            Server server = net.OpenServer("127.0.0.1", port);
            if (server == null)
            {
                Console.WriteLine("cannot open the server on port " + port);
                return 1;
            }
            Connection client = net.OpenConnection("127.0.0.1", port);
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (serverSide == null && DateTime.Now < deadline)
            {
                Thread.Sleep(10);
            }

            client.Send(new Chat { Text = "hello from the client" });
            client.Send(new Chat { Text = "second message from the client" });
            serverSide.Send(new Chat { Text = "hello from the server" });
            // Two messages go to the server and one to the client, all counted by the one handler;
            // the deadline is the same ten seconds set before the accept wait.
            while (received < 3 && DateTime.Now < deadline)
            {
                net.Update();
                Thread.Sleep(10);
            }

            net.CloseConnection(client);
            net.CloseConnection(serverSide);
            server.Close();

            LFSR113 lfsr = new LFSR113(12345, 67890, 123456, 7890123);
            Console.WriteLine("LFSR113: " + lfsr.gen() + " " + lfsr.rgen(1, 6) + " " + lfsr.fgen());
            uint[] state = new uint[16];
            for (int i = 0; i < state.Length; i++)
            {
                // Fills the 16 words with i*2654435761+1 truncated to 32 bits: i=0 gives 1, i=1
                // gives 2654435762, i=2 gives 1013904227.
                state[i] = (uint)(i * 2654435761u + 1);
            }
            WELLRNG512 well = new WELLRNG512(state);
            Console.WriteLine("WELLRNG512: " + well.gen() + " " + well.rgen(1, 6) + " " + well.fgen());
            return received == 3 ? 0 : 1;
        }
    }
}
