// Stand-in for the Lorrefen Agency launcher API server: not the real service. It serves the
// protocol LantaNex speaks (POST /auth, GET /launcher/actions) from the keys and menus in
// launcher_api.json beside it, on HttpListener at localhost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace LauncherApiStandIn
{
    public class LauncherApiServer
    {
        public const int TokenLifetimeSeconds = 3600;
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;
        // token -> org id and expiry
        private readonly Dictionary<string, Tuple<string, DateTime>> tokens = new Dictionary<string, Tuple<string, DateTime>>();

        public LauncherApiServer(int port, string dataFile)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
            listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        /// <summary>Usage: LauncherApi.exe PORT</summary>
        public static void Main(string[] args)
        {
            LauncherApiServer server = new LauncherApiServer(int.Parse(args[0]),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_api.json"));
            server.Start();
            Console.WriteLine("Launcher API stand-in listening on http://localhost:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                int status = 200;
                string body;
                try { body = Handle(context.Request, ref status); }
                catch (Exception ex) { status = 400; body = new JObject { { "error", ex.Message } }.ToString(); }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Handle(HttpListenerRequest request, ref int status)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (request.HttpMethod == "POST" && path == "/auth")
            {
                JObject login = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                JObject org = data["keys"][(string)login["api_key"] ?? ""] as JObject;
                if (org == null) { status = 401; return "{\"error\":\"unknown api key\"}"; }
                string token = Guid.NewGuid().ToString("N");
                lock (tokens) tokens[token] = Tuple.Create((string)org["org_id"], DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds));
                return new JObject { { "token", token }, { "expires_in", TokenLifetimeSeconds },
                                     { "org_id", org["org_id"] }, { "org_name", org["org_name"] } }.ToString();
            }
            if (request.HttpMethod == "GET" && path == "/launcher/actions")
            {
                string auth = request.Headers["Authorization"] ?? "";
                Tuple<string, DateTime> held;
                bool known;
                lock (tokens) known = tokens.TryGetValue(auth.Replace("Bearer ", ""), out held);
                if (!known || held.Item2 < DateTime.UtcNow) { status = 401; return "{\"error\":\"unknown or expired token\"}"; }
                return (data["menus"][held.Item1] ?? new JArray()).ToString();
            }
            status = 404;
            return "{\"error\":\"not found\"}";
        }
    }
}
