using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace JalviTo.Tests
{
    /// <summary>
    /// The tests' own server on localhost, answering as a licensed analytics server would: each
    /// request goes to the test's answer with its action (the last part of the path) and its body.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener_ = new HttpListener();
        public Func<string, string, Tuple<int, string>> Answer;
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;

        public TestServer(Func<string, string, Tuple<int, string>> answer, string url = null)
        {
            Answer = answer;
            Url = url ?? "http://localhost:" + FreePort();
            listener_.Prefixes.Add(Url + "/");
            listener_.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Answers testConnection with OK, capabilities with the given JSON and evaluate and
        /// execute with the given response text.
        /// </summary>
        public static TestServer Licensed(string capabilities, string response)
        {
            return new TestServer((action, body) => Tuple.Create(200,
                action == "testConnection" ? "OK" : action == "capabilities" ? capabilities : response));
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void serve()
        {
            while (listener_.IsListening)
            {
                HttpListenerContext context;
                try { context = listener_.GetContext(); } catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string path = context.Request.Url.AbsolutePath;
                string action = path.Substring(path.LastIndexOf('/') + 1);
                lock (Requests) Requests.Add(action + " " + context.Request.Url.Query + " " + body);
                Tuple<int, string> answer = Answer(action, body);
                byte[] bytes = Encoding.UTF8.GetBytes(answer.Item2);
                context.Response.StatusCode = answer.Item1;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener_.Close();
        }
    }
}
