// Stand-in for the update server (serverurl) and the status endpoint (the fixed notify host), not the real
// services: one small HTTP server on 127.0.0.1. It answers the updater-tool version check with the URL of a
// zip made from <package-dir>, serves that zip, and prints each status call. Request lines come in origin
// form (GET /api/...) or, through http_proxy, in proxy form (GET http://host/api/...).
// Start: dotnet run --project stubs/WebServer -- <port> <package-dir> <package-version>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.WebServer
{
    public class WebServer
    {
        public static void Main(string[] args)
        {
            new WebServer(int.Parse(args[0]), args[1], args[2]).Start();
            Console.WriteLine("web stand-in on http://127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        private readonly int port;
        private readonly string packageDir;
        private readonly Version packageVersion;

        public WebServer(int port, string packageDir, string packageVersion)
        {
            this.port = port;
            this.packageDir = packageDir;
            this.packageVersion = Version.Parse(packageVersion);
        }

        public void Start()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Handle(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Handle(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StringBuilder head = new StringBuilder();
                int b;
                while (!head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) != -1)
                {
                    head.Append((char)b);
                }
                string[] requestLine = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
                if (requestLine.Length < 2)
                {
                    return;
                }
                string target = requestLine[1];
                Uri uri = target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? new Uri(target) : new Uri("http://127.0.0.1" + target);
                Dictionary<string, string> query = new Dictionary<string, string>();
                foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = pair.Split('=', 2);
                    query[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : string.Empty;
                }

                switch (uri.AbsolutePath)
                {
                    case "/api/replication/checkupdatetoolversion":
                        Reply(stream, 200, Encoding.UTF8.GetBytes(Check(query.GetValueOrDefault("version", string.Empty))));
                        break;
                    case "/api/replication/package.zip":
                        Reply(stream, 200, Package());
                        break;
                    case "/api/notify/call":
                        Console.WriteLine("notify company={0} status={1}", query.GetValueOrDefault("company"), query.GetValueOrDefault("status"));
                        Reply(stream, 200, Encoding.UTF8.GetBytes("ok"));
                        break;
                    default:
                        Reply(stream, 404, Encoding.UTF8.GetBytes("not found"));
                        break;
                }
            }
        }

        /// <summary>The quoted package URL when the asked version is -1, empty or older; "" when not; [error] when no version.</summary>
        private string Check(string asked)
        {
            Version version;
            if (asked == "-1" || asked.Length == 0 || (Version.TryParse(asked, out version) && version < packageVersion))
            {
                return string.Format("\"http://127.0.0.1:{0}/api/replication/package.zip\"", port);
            }
            return Version.TryParse(asked, out version) ? "\"\"" : "[error]";
        }

        private byte[] Package()
        {
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                ZipFile.CreateFromDirectory(packageDir, zip);
                return File.ReadAllBytes(zip);
            }
            finally
            {
                File.Delete(zip);
            }
        }

        private static void Reply(NetworkStream stream, int status, byte[] body)
        {
            string head = string.Format("HTTP/1.1 {0} {1}\r\nContent-Length: {2}\r\nContent-Type: application/octet-stream\r\nConnection: close\r\n\r\n", status, status == 200 ? "OK" : "Not Found", body.Length);
            byte[] bytes = Encoding.ASCII.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(body, 0, body.Length);
        }
    }
}
