/*
 * Implements the QVX server side of the connector. The constructor that takes parent and pipe
 * arguments starts the library's Run at once, and the library then calls back into the overrides.
 * CreateConnectionString asks for a server address and keeps the resolved value in serverUrl_.
 * CreateSelectStatement later reads that value to fetch capabilities and open the selection
 * dialog. HandleJsonRequest answers named UI requests from the connection's parameter map,
 * preferring "server2" over "server". One connection object is created lazily and reused.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using QlikView.Qvx.QvxLibrary;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Web;

namespace JalviTo
{
	class QvLanvozaAnalyticsServer : QvxServer
	{

        /// <summary>
        /// Created on the first CreateConnection call and handed back on every later call, so all
        /// callers share one connection and its MTables list.
        /// </summary>
        QvLanvozaAnalyticsConnection connection;
        /// <summary>
        /// Resolved address from the prompt. "auto" and "cloud", in any letter case, are replaced
        /// by the Utils constants, and other text is used as typed. CreateSelectStatement returns
        /// an empty script while this is still null.
        /// </summary>
        private string serverUrl_;
        private string pipe_;
        private string parent_;
        private string command_;

        /// <summary>
        /// Standalone runner without arguments.
        /// </summary>
        public QvLanvozaAnalyticsServer() {
        }


        /// <summary>
        /// Stores the three arguments, then calls Run with parent and pipe only; command may be
        /// null when just two arguments were given.
        /// </summary>
        public QvLanvozaAnalyticsServer(string parent, string pipe, string command) {
            parent_ = parent;
            pipe_ = pipe;
            command_ = command;

                Run(parent_, pipe_);
        }

        public override QvxConnection CreateConnection()
        {

            if (connection == null)
            {
                connection = new QvLanvozaAnalyticsConnection();
            }

            return connection;
           
        }

        public override string CreateConnectionString()
        {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "CreateConnectionString()");

            string url = new ServerUrlPrompt().showPrompt();

            // Example: typing "Cloud" sets serverUrl_ to Utils.CLOUD_SERVER_URL, while url keeps
            // "Cloud".
            if(url != null && url.ToLower().Equals("auto")) {
                serverUrl_ = Utils.SERVER_URL;            
            } else if(url != null && url.ToLower().Equals("cloud")) {
                serverUrl_ = Utils.CLOUD_SERVER_URL;
            } else {
                serverUrl_ = url;
            }
                       
            // A cancelled or empty prompt yields null here, so no connection string is produced.
            if (serverUrl_ == null || serverUrl_ == "") return null;



            // Both forms are kept: Server holds the resolved address and Server2 the text as
            // typed. Typing "auto" gives Server set to Utils.SERVER_URL and Server2=auto.
            return "Server="+ serverUrl_ + ";Server2=" + url;
        }
		

        public override string CreateSelectStatement()
        {
            // Before a connection string exists there is no server to ask, so an empty script is
            // returned.
            if (serverUrl_ == null) { return ""; }

            // Define values
            Capabilities capabilities = null;

            // retrieve capabilities
            try {
                // Any failure in the request or in the JSON mapping is reported to the library as
                // a connect failure that carries the original message.
                string response = Utils.capabilitiesRequest(serverUrl_, false);

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                capabilities = serializer.Deserialize<Capabilities>(response);
            }
            catch (Exception e) {
                throw new QvxPleaseSendReplyException(QvxResult.QVX_CONNECT_FAILED, "Failed to deserialize capabilities. Message: " + e.Message);
            }


            // An empty operations list is treated as having no access: the user sees an error
            // dialog and null is returned.
            if (capabilities != null && capabilities.operations.Count > 0) {

                // Passing false selects embedded mode, so the accept button reads "OK" and only
                // closes the form instead of saving a QVX file.
                SelectDialog dialog = new SelectDialog(serverUrl_, capabilities, false);

                try {
                    string query = dialog.showSelectDialog();

                    // A cancelled dialog gives null, which is turned into an empty script here.
                    return query == null ? "" : query;               
                }
                catch (Exception e) {
                    throw new QvxPleaseSendReplyException(QvxResult.QVX_CONNECT_FAILED, "Error: " + e.StackTrace);
                }
            }
            else {
                ErrorDialog.showErrorDialog("No access.", "Either your key is invalid or it has expired.", 300);
            }

            return null;
            
        }

        public override string CustomCaption {
            get { return "Select Data"; }

        }

        /// <summary>
        /// Builds an Info or a database list and serializes it with ToJson. Every exception is
        /// caught and turned into an Info whose qMessage is a JSON error object, so the caller
        /// always receives a reply string.
        /// </summary>
        public override string HandleJsonRequest(string method, string[] userParameters, QvxConnection connection) {

            try {

                string provider = null;
                // TryGetValue leaves a missing key's variable null, so the steps below must
                // tolerate null values.
                connection.MParameters.TryGetValue("provider", out provider);

                string username, password;
                connection.MParameters.TryGetValue("userid", out username);
                connection.MParameters.TryGetValue("password", out password);

              
                string host, operation, name, serverUrl;
                connection.MParameters.TryGetValue("host", out host);
                connection.MParameters.TryGetValue("operation", out operation);
                connection.MParameters.TryGetValue("name", out name);

                connection.MParameters.TryGetValue("server", out serverUrl);
                string serverUrl2 = null;

                connection.MParameters.TryGetValue("server2", out serverUrl2);
                // A non-empty "server2" wins over "server", the same order
                // RequestHandler.getTables uses.
                if(serverUrl2 != null && serverUrl2 != "") {
                    serverUrl = serverUrl2;
                }


                QvDataContractResponse res;

                switch (method) {
                    case "getCapabilities":
                        res = new Info {
                            qMessage =  Utils.capabilitiesRequest(serverUrl, false) 
                            
                        };
                        break;
                    case "getInfo":
                        string location = ConfigurationManager.AppSettings["localServerInstallationPath"];
                        // Plus mode means a local server installation path is configured. With no
                        // path and no stored server the default URL is used; with a path the
                        // literal "local" is used.
                        bool noPlus = location == null || location.Length == 0;
                        string plus = noPlus ? "noPlus" : "plus";
                        serverUrl = serverUrl != null && serverUrl != "" ? serverUrl : (noPlus ? Utils.SERVER_URL : "local");

                        // When server selection is disabled, "noSelect" replaces both plus and
                        // noPlus.
                        if (Utils.DISABLE_SERVER_SELECTION) plus = "noSelect";

                        res = new Info {
                           
                            qMessage = name + ";" + serverUrl + ";" + Utils.SERVER_URL + ";" + Utils.CLOUD_SERVER_URL + ";" + plus
                        };
                        break;
                    case "getConfigInfo":
                        res = new Info {
                            qMessage = Utils.getConfigInfo()
                        };
                        break;
                    case "testConnection":
                        // userParameters[0] is the URL to test. An empty array throws and ends in
                        // the "Unexpected error" reply.
                        res = new Info {
                            qMessage = Utils.testUrl(userParameters[0])
                        };
                        break;
                    case "getDatabases":

                        res = getDatabases(username, password);
                        break;
                    case "getDataSets":
                        // userParameters[0] is sent with the "evaluate" action, and the result is
                        // converted to Qlik Sense JSON.
                        res = new Info {
                            qMessage = Utils.executeRequest(serverUrl, userParameters[0], "evaluate",false).getJsonObjectForQlikSense()
                        };
                        break;
                    default:
                        res = new Info {
                            qMessage = "Unknown command"
                        };
                        break;

                }

                return ToJson(res);


            }
            catch (QvxPleaseSendReplyException e) {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, "Error " + e.Message);
                Info info = new Info {
                    qMessage = "{\"errorCode\":\"Unable to parse request\",\"errorMessage\":\"" + HttpUtility.JavaScriptStringEncode(e.Message) + "\" }"
                };
                return ToJson(info);

            }
            catch (Exception e) {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, "Error " + e.Message);
                Info info = new Info {
                    qMessage = "{\"errorCode\":\"Unexpected error\",\"errorMessage\":\"" + HttpUtility.JavaScriptStringEncode(e.Message) + "\" }"
                };
                return ToJson(info);
            }


        }

        /// <summary>
        /// Builds a database list holding exactly one entry with a fixed name.
        /// </summary>
        public QvDataContractResponse getDatabases(string username, string password) {
            QvDataContractDatabaseListResponse c = new QvDataContractDatabaseListResponse();
            c.qDatabases = new Database[] {
                new Database {
                    qName = "Lanvoza Example Connector"
                }
            };
            return c;
        }



    }

}
