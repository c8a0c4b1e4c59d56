// A plain stand-in for the analytics server and the local server. The real servers check the
// licence key; this one refuses every key: capabilities come with no operations, and evaluate and
// execute are refused. It serves HTTP at serverUrl and cloudURL and the local server's TCP protocol
// on localServerPort, as the connector's JalviTo.exe.config names them.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AnalyticsServer
{
    static class Program
    {
        private const string SERVER_PATH = "/ravegeo/geoanalytics/api/";
        private const string REFUSED_CAPABILITIES = "{\"version\":\"1.3\",\"operations\":[],\"dataSources\":[]}";
        private const string REFUSED = "The licence key is invalid or has expired.";

        static void Main()
        {
            HttpListener listener = new HttpListener();
            foreach (string key in new[] { "serverUrl", "cloudURL" })
            {
                string prefix = ConfigurationManager.AppSettings[key].TrimEnd('/') + SERVER_PATH;
                if (!listener.Prefixes.Contains(prefix)) listener.Prefixes.Add(prefix);
            }
            listener.Start();
            int port = Int32.Parse(ConfigurationManager.AppSettings["localServerPort"]);
            TcpListener local = new TcpListener(IPAddress.Loopback, port);
            local.Start();
            new Thread(() => { while (true) serveLocal(local.AcceptTcpClient()); }) { IsBackground = true }.Start();
            Console.WriteLine("Serving " + string.Join(", ", listener.Prefixes) + " and the local server on port " + port);
            while (true) serveHttp(listener.GetContext());
        }

        private static void serveHttp(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string action = path.Substring(path.LastIndexOf('/') + 1);
            Console.WriteLine("HTTP " + action);
            int status = 200;
            string answer;
            switch (action)
            {
                case "testConnection": answer = "OK"; break;
                case "capabilities": answer = REFUSED_CAPABILITIES; break;
                case "evaluate":
                case "execute": status = 403; answer = REFUSED; break;
                default: status = 404; answer = "Unknown action " + action; break;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The request is the action, a ";" line, the post data and a ";" line; the answer is the
        /// line "GA" and the reply, where a line that starts with '*' is an error.
        /// </summary>
        private static void serveLocal(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                string action = reader.ReadLine();
                reader.ReadLine();
                string line;
                while ((line = reader.ReadLine()) != null && line != ";") { }
                Console.WriteLine("TCP " + action);
                string reply;
                switch (action)
                {
                    case "testconnection": reply = "OK"; break;
                    case "capabilities": reply = REFUSED_CAPABILITIES; break;
                    default: reply = "*" + REFUSED + "\n"; break;
                }
                byte[] bytes = new UTF8Encoding(false).GetBytes("GA\n" + reply);
                stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
