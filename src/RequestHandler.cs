/*
 * Resolves the server address from the connection parameters, sends the whole query to that
 * server, and returns the tables parsed from its reply.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using QlikView.Qvx.QvxLibrary;


namespace JalviTo 
{
    class RequestHandler
    {
        private string query_;
        private Dictionary<string, string> parameters_;
        private List<QvxTable> tables_;
        private QvxConnection connection_;

        public RequestHandler(string query, Dictionary<string, string> parameters, QvxConnection connection)
        {
            query_ = query;
            parameters_ = parameters;

            connection_ = connection;

            tables_ = new List<QvxTable>();
        }

        public List<QvxTable> getTables() {

            string serverUrl;

            // "server2" is tried first, and "server" only when that is missing or empty. A null
            // result is a connect failure, while an empty "server" value passes through.
            parameters_.TryGetValue("server2", out serverUrl);
            if (serverUrl == null || serverUrl == "") {

                parameters_.TryGetValue("server", out serverUrl);
            }

            if (serverUrl == null) {
                throw new QvxPleaseSendReplyException(QvxResult.QVX_CONNECT_FAILED, "Server URL is missing");
            }

            // The whole query text is sent with the "execute" action.
            return Utils.executeRequest(serverUrl, query_, "execute", false).getTables();
        }
    }
}
