/*
 * Tests the connector as a running process and its answers to JSON requests. One test hands Host
 * the path of JalviTo.exe next to the tests, connects it to a TestServer and fetches QVX tables.
 * The others call HandleJsonRequest directly on a new connection, with the server parameter set or
 * left out. They check the qMessage of each answer, or the error JSON returned in its place.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using QlikHost;
using QlikView.Qvx.QvxLibrary;
using Xunit;

namespace JalviTo.Tests
{
    /// <summary>
    /// Server mode as the host starts it, and job 6, the JSON requests from Qlik Sense.
    /// </summary>
    public class ServerModeTests
    {
        private static readonly string CONNECTOR = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalviTo.exe");

        [Fact]
        public void TheConnectorStartedWithParentAndPipeServesTheHost()
        {
            using (TestServer server = TestServer.Licensed("", DataLoadTests.TwoTables("Areas3")))
            using (Host host = new Host(CONNECTOR))
            {
                Assert.Equal("Select Data", host.AskText("caption"));
                host.Ask("connect", "Server=" + server.Url + ";");
                Assert.Contains(";" + server.Url + ";", host.AskText("json", "getInfo"));

                QvxFileReader table = new QvxFileReader(host.Ask("execute", "SELECT * FROM Closest()"));
                Assert.Equal("Closest", table.TableName);
                Assert.Equal(2, table.Rows.Count);
                Assert.Equal("Areas3", Host.TableName(host.Ask("execute", "LOAD * FROM Areas3;")));
                // Loading Areas3 a second time fails with QVX_INVALID_REQUEST, while the first
                // load succeeded.
                HostException error = Assert.Throws<HostException>(() => host.Ask("execute", "LOAD * FROM Areas3;"));
                Assert.Equal(QvxResult.QVX_INVALID_REQUEST, error.Result);
            }
        }

        private static readonly JavaScriptSerializer JSON = new JavaScriptSerializer();

        /// <summary>
        /// HandleJsonRequest through a connection with the given server; gives the answer's
        /// qMessage, or the whole answer when it has none.
        /// </summary>
        private static string json(string method, string server, params string[] parameters)
        {
            QvLanvozaAnalyticsServer connector = new QvLanvozaAnalyticsServer();
            QvxConnection connection = connector.CreateConnection();
            connection.MParameters = new Dictionary<string, string>();
            // A null server leaves the parameter out, so the connector falls back to serverUrl, as
            // the second getInfo check shows.
            if (server != null) connection.MParameters["server"] = server;
            string answer = connector.HandleJsonRequest(method, parameters, connection);
            object message;
            // Answers with a qMessage give just that text; error JSON and other answers without
            // one come back whole for the caller to parse.
            return JSON.Deserialize<Dictionary<string, object>>(answer).TryGetValue("qMessage", out message) ? (string)message : answer;
        }

        [Fact]
        public void JsonRequestsAnswerEachMethod()
        {
            string capabilities = "{\"version\":\"1.3\",\"operations\":[{\"name\":\"Closest\"}]}";
            // A data-sets answer: GA, then a tab-separated line holding the script with an escaped
            // "\r" and the script mode APPEND, then a tables section for Shops with one field,
            // id:INT.
            string dataSets = "GA\n1.3\t1\tLOAD \"x\"\\r\tAPPEND\ntables\nShops\t0\t1\t1\nid:INT\n";
            using (TestServer server = TestServer.Licensed(capabilities, dataSets))
            {
                string serverUrl = ConfigurationManager.AppSettings["serverUrl"];
                string cloudUrl = ConfigurationManager.AppSettings["cloudURL"];
                // After a leading ";", getInfo lists the connection's server, serverUrl, cloudURL
                // and noPlus.
                Assert.Equal(";" + server.Url + ";" + serverUrl + ";" + cloudUrl + ";noPlus", json("getInfo", server.Url));
                Assert.Equal(";" + serverUrl + ";" + serverUrl + ";" + cloudUrl + ";noPlus", json("getInfo", null));

                string config = json("getConfigInfo", null);
                Assert.Contains("serverUrl: " + serverUrl, config);
                Assert.DoesNotContain("licenseKey", config);
                Assert.DoesNotContain("geoAnalyticPlusTimeout", config);

                Assert.Equal("OK", json("testConnection", null, server.Url));
                Assert.Equal("{\"qDatabases\":[{\"qName\":\"Lanvoza Example Connector\"}]}", json("getDatabases", null));
                Assert.Equal(capabilities, json("getCapabilities", server.Url));

                Dictionary<string, object> sets = JSON.Deserialize<Dictionary<string, object>>(json("getDataSets", server.Url, "SELECT * FROM Closest()"));
                // The escaped "\r" in the answer comes back as a newline in the script.
                Assert.Equal("LOAD \"x\"\n", sets["script"]);
                Assert.Equal("APPEND", sets["scriptMode"]);
                Assert.Equal("{\"tableData\":[{\"tableName\":\"Shops\",\"tableFields\":[\"id\"]}]}", JSON.Serialize(new { tableData = sets["tableData"] }));
                // The SELECT goes to evaluate as the body, with an empty key and version 1.3 in
                // the query.
                Assert.StartsWith("evaluate ?key=&version=1.3 SELECT * FROM Closest()", server.Requests.Last());

                Assert.Equal("Unknown command", json("dropTables", server.Url));
            }
        }

        [Fact]
        public void JsonRequestFailuresComeBackAsErrorJson()
        {
            using (TestServer server = new TestServer((action, body) => Tuple.Create(470, "Bad query")))
            {
                Dictionary<string, object> refused = JSON.Deserialize<Dictionary<string, object>>(json("getDataSets", server.Url, "SELECT"));
                // A 470 from the server becomes error JSON with the code "Unable to parse request"
                // and the server's text as its message.
                Assert.Equal("Unable to parse request", refused["errorCode"]);
                Assert.Equal("Bad query", refused["errorMessage"]);
            }
            // With neither a server parameter nor a URL argument, testConnection gives the code
            // "Unexpected error".
            Dictionary<string, object> unexpected = JSON.Deserialize<Dictionary<string, object>>(json("testConnection", null));
            Assert.Equal("Unexpected error", unexpected["errorCode"]);
        }
    }
}
