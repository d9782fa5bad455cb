// Stand-in for the game's servers: the PHP server that answers a channel's URL config to a POST of
// the form fields Tel and channel (from <folder>/channels/<channel>.txt, empty for a channel it
// doesn't hold), and the file server that GETs the version file, bundles and config files out of
// <folder>. An HttpListener on 127.0.0.1 at the port it is given.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace GameServer
{
    public class GameServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        public GameServer(int port, string folder)
        {
            this.folder = Path.GetFullPath(folder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: GameServer <port> <data folder>");
                return 1;
            }
            using (new GameServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("serving " + args[1] + " on http://127.0.0.1:" + args[0] + "/ (Ctrl-C stops)");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                byte[] body = Answer(context.Request);
                context.Response.StatusCode = body == null ? 404 : 200;
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + context.Response.StatusCode);
                if (body != null)
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        private byte[] Answer(HttpListenerRequest request)
        {
            if (request.HttpMethod == "POST")
            {
                string form = new StreamReader(request.InputStream).ReadToEnd();
                string channel = HttpUtility.ParseQueryString(form)["channel"] ?? "";
                string config = Path.Combine(folder, "channels", Path.GetFileName(channel) + ".txt");
                return File.Exists(config) ? File.ReadAllBytes(config) : new byte[0];
            }
            string file = folder + Uri.UnescapeDataString(request.Url.AbsolutePath);
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
