// A plain stand-in for the host (QlikView, Qlik Sense): it creates the pipe, starts the connector
// with a parent and the pipe's name, sends the requests and prints the answers. The message format
// is the one that QvxServer.Run in stubs/QvxLibrary serves.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using QlikView.Qvx.QvxLibrary;

namespace QlikHost
{
    /// <summary>
    /// One connector process and its pipe.
    /// </summary>
    public sealed class Host : IDisposable
    {
        private readonly NamedPipeServerStream pipe_;
        private readonly Process connector_;
        private readonly BinaryReader reader_;
        private readonly BinaryWriter writer_;

        public Host(string connectorExe)
        {
            string pipeName = "JalviTo" + Guid.NewGuid().ToString("N");
            pipe_ = new NamedPipeServerStream(pipeName, PipeDirection.InOut);
            string arguments = Process.GetCurrentProcess().Id + " " + pipeName;
            bool mono = Type.GetType("Mono.Runtime") != null;
            connector_ = Process.Start(new ProcessStartInfo(mono ? "mono" : connectorExe, mono ? "\"" + connectorExe + "\" " + arguments : arguments)
            {
                UseShellExecute = false
            });
            IAsyncResult waiting = pipe_.BeginWaitForConnection(null, null);
            while (!waiting.AsyncWaitHandle.WaitOne(100))
            {
                if (connector_.HasExited) throw new HostException(QvxResult.QVX_CONNECT_FAILED, "The connector ended before it connected.");
            }
            pipe_.EndWaitForConnection(waiting);
            reader_ = new BinaryReader(pipe_, Encoding.UTF8);
            writer_ = new BinaryWriter(pipe_, Encoding.UTF8);
        }

        /// <summary>
        /// Sends one request; gives the answer's bytes (null for a null answer) or throws the
        /// connector's error.
        /// </summary>
        public byte[] Ask(string request, params string[] arguments)
        {
            writer_.Write(request);
            writer_.Write(arguments.Length);
            foreach (string argument in arguments) writer_.Write(argument);
            writer_.Flush();
            if (!reader_.ReadBoolean())
            {
                QvxResult result = (QvxResult)reader_.ReadInt32();
                throw new HostException(result, reader_.ReadString());
            }
            int length = reader_.ReadInt32();
            return length < 0 ? null : reader_.ReadBytes(length);
        }

        public string AskText(string request, params string[] arguments)
        {
            byte[] answer = Ask(request, arguments);
            return answer == null ? null : Encoding.UTF8.GetString(answer);
        }

        /// <summary>
        /// The table name in a QVX file's header.
        /// </summary>
        public static string TableName(byte[] qvx)
        {
            return (string)XDocument.Parse(Encoding.UTF8.GetString(qvx, 0, Array.IndexOf(qvx, (byte)0))).Root.Element("TableName");
        }

        public void Dispose()
        {
            pipe_.Dispose();
            connector_.WaitForExit();
        }
    }

    public class HostException : Exception
    {
        public QvxResult Result { get; private set; }

        public HostException(QvxResult result, string message) : base(message)
        {
            Result = result;
        }
    }

    static class Program
    {
        private const string USAGE = "QlikHost <connector exe> connect | select | caption | json \"<connection string>\" <method> [<parameter> ...] | execute \"<connection string>\" \"<statement>\" ...";

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine(USAGE);
                return 2;
            }
            try
            {
                using (Host host = new Host(Path.GetFullPath(args[0])))
                {
                    switch (args[1])
                    {
                        case "connect":
                            print(host.AskText("edit connect"));
                            break;
                        case "select":
                            print(host.AskText("edit connect"));
                            print(host.AskText("edit select"));
                            break;
                        case "caption":
                            print(host.AskText("caption"));
                            break;
                        case "json":
                            host.Ask("connect", args[2]);
                            print(host.AskText("json", args.Skip(3).ToArray()));
                            break;
                        case "execute":
                            host.Ask("connect", args[2]);
                            foreach (string statement in args.Skip(3))
                            {
                                byte[] table = host.Ask("execute", statement);
                                string file = Host.TableName(table) + ".qvx";
                                File.WriteAllBytes(file, table);
                                print(file);
                            }
                            break;
                        default:
                            Console.Error.WriteLine(USAGE);
                            return 2;
                    }
                }
                return 0;
            }
            catch (HostException e)
            {
                Console.Error.WriteLine("Error " + e.Result + ": " + e.Message);
                return 1;
            }
        }

        private static void print(string answer)
        {
            Console.WriteLine(answer ?? "(null)");
        }
    }
}
