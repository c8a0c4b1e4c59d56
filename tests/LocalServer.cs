/*
 * Plays the other side of the connector's local TCP protocol on the configured localServerPort. A
 * background thread handles one connection at a time, records each request and replies with
 * whatever the current Answer delegate returns for the action. Answer can be replaced while the
 * server runs, and the next connection uses the new delegate. Additions to Requests happen under a
 * lock on the list, since the test thread reads it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace JalviTo.Tests
{
    /// <summary>
    /// The tests' own local server on localServerPort: reads the action, a ";" line, the post data
    /// and a ";" line, and writes at once the whole answer that the test gives for the action.
    /// </summary>
    sealed class LocalServer : IDisposable
    {
        private readonly TcpListener listener_;
        public Func<string, string> Answer;
        public readonly List<string> Requests = new List<string>();

        public LocalServer(Func<string, string> answer)
        {
            Answer = answer;
            listener_ = new TcpListener(IPAddress.Loopback, Int32.Parse(ConfigurationManager.AppSettings["localServerPort"]));
            // ReuseAddress lets each test bind the same fixed port again right after the previous
            // server has stopped.
            listener_.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener_.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        private void serve()
        {
            while (true)
            {
                TcpClient client;
                // Stop in Dispose makes AcceptTcpClient throw, which ends this thread.
                try { client = listener_.AcceptTcpClient(); } catch (Exception) { return; }
                using (client)
                {
                    StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                    string action = reader.ReadLine();
                    // Skips the ";" line that follows the action.
                    reader.ReadLine();
                    List<string> post = new List<string>();
                    string line;
                    while ((line = reader.ReadLine()) != null && line != ";") post.Add(line);
                    lock (Requests) Requests.Add(action + "\n" + string.Join("\n", post));
                    byte[] bytes = new UTF8Encoding(false).GetBytes(Answer(action));
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
            }
        }

        public void Dispose()
        {
            listener_.Stop();
        }
    }
}
