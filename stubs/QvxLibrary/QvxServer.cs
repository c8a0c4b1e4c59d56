// Stand-in for the QVX library (QvxLibrary.dll), which no registry serves: the server base class.
// Run serves the host's requests through its named pipe (the message format is this stand-in's
// own, shared with stubs/QlikHost); RunStandalone writes one query's table to a .qvx file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace QlikView.Qvx.QvxLibrary
{
    public abstract class QvxServer
    {
        public abstract QvxConnection CreateConnection();

        public virtual string CreateConnectionString()
        {
            return null;
        }

        public virtual string CreateSelectStatement()
        {
            return null;
        }

        public virtual string CustomCaption
        {
            get { return null; }
        }

        public virtual string HandleJsonRequest(string method, string[] userParameters, QvxConnection connection)
        {
            return null;
        }

        protected string ToJson(QvDataContractResponse response)
        {
            return new JavaScriptSerializer().Serialize(response);
        }

        /// <summary>
        /// Serves the host through the pipe until the host closes it. A request is its name, a
        /// count and that many strings; the answer is true and a byte count (-1 for null) with the
        /// bytes, or false, the QvxResult and the message.
        /// </summary>
        public void Run(string parent, string pipe)
        {
            using (NamedPipeClientStream stream = new NamedPipeClientStream(".", pipe, PipeDirection.InOut))
            {
                stream.Connect();
                BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
                BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
                QvxConnection connection = null;
                while (true)
                {
                    string request;
                    try
                    {
                        request = reader.ReadString();
                    }
                    catch (EndOfStreamException)
                    {
                        return;
                    }
                    string[] arguments = new string[reader.ReadInt32()];
                    for (int i = 0; i < arguments.Length; i++)
                    {
                        arguments[i] = reader.ReadString();
                    }
                    try
                    {
                        byte[] answer;
                        switch (request)
                        {
                            case "edit connect": answer = Text(CreateConnectionString()); break;
                            case "edit select": answer = Text(CreateSelectStatement()); break;
                            case "caption": answer = Text(CustomCaption); break;
                            case "connect":
                                connection = Connect(arguments[0]);
                                answer = Text("");
                                break;
                            case "json": answer = Text(HandleJsonRequest(arguments[0], arguments.Skip(1).ToArray(), connection)); break;
                            case "execute":
                                MemoryStream table = new MemoryStream();
                                QvxFile.Write(Execute(connection, arguments[0]), table);
                                answer = table.ToArray();
                                break;
                            default: throw new QvxPleaseSendReplyException(QvxResult.QVX_INVALID_REQUEST, "Unknown request: " + request);
                        }
                        writer.Write(true);
                        writer.Write(answer == null ? -1 : answer.Length);
                        if (answer != null) writer.Write(answer);
                    }
                    catch (Exception e)
                    {
                        QvxPleaseSendReplyException reply = e as QvxPleaseSendReplyException;
                        writer.Write(false);
                        writer.Write((int)(reply != null ? reply.Result : QvxResult.QVX_UNKNOWN_ERROR));
                        writer.Write(e.Message ?? "");
                    }
                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// Runs one query on a new connection and writes its table to savePath as a QVX file.
        /// </summary>
        public void RunStandalone(string parent, string pipe, string connectString, string savePath, string query)
        {
            QvxDataTable table = Execute(Connect(connectString), query);
            using (FileStream file = File.Create(savePath))
            {
                QvxFile.Write(table, file);
            }
        }

        private static byte[] Text(string text)
        {
            return text == null ? null : Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// The connection string is a list of "Key=value;" pairs; the keys are lower-cased.
        /// </summary>
        private QvxConnection Connect(string connectString)
        {
            QvxConnection connection = CreateConnection();
            connection.MParameters = new Dictionary<string, string>();
            foreach (string pair in connectString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0)
                {
                    connection.MParameters[pair.Substring(0, equals).Trim().ToLower()] = pair.Substring(equals + 1);
                }
            }
            connection.Init();
            return connection;
        }

        /// <summary>
        /// A script statement may carry a "[label]:" line before its SQL; the connection gets the
        /// statement without it.
        /// </summary>
        private static QvxDataTable Execute(QvxConnection connection, string query)
        {
            string statement = Regex.Replace(query, @"^\s*\[[^\]]*\]:[ \t]*\r?\n", "");
            return connection.ExtractQuery(statement, connection.MTables);
        }
    }
}
