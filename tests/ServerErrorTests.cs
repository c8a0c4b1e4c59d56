/*
 * Tests how the connector's request helpers use the local TCP server and turn server failures into
 * QVX errors or error JSON. The local-server tests answer through LocalServer on the configured
 * port. The HTTP tests use TestServer or a raw listener that never replies. One test puts a script
 * named java.exe first on PATH so that the start of the local server can be observed. Each case
 * checks the exception's QvxResult and message, or the returned text.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using QlikView.Qvx.QvxLibrary;
using Xunit;

namespace JalviTo.Tests
{
    /// <summary>
    /// Job 9, the local server over TCP, and job 10, the server's errors.
    /// </summary>
    public class ServerErrorTests
    {
        private const string CAPABILITIES = "{\"version\":\"1.3\",\"operations\":[],\"dataSources\":[]}";

        [Fact]
        public void LocalServerAnswersCapabilitiesAndDataLoadsAfterTheHandshake()
        {
            // Every answer starts with "GA\n"; only the action "capabilities" gets the JSON, and
            // any other action gets the two-table data load.
            using (LocalServer local = new LocalServer(action => "GA\n" + (action == "capabilities" ? CAPABILITIES : DataLoadTests.TwoTables("Areas9"))))
            {
                Assert.Equal(CAPABILITIES, Utils.capabilitiesRequest("local", false));

                QvLanvozaAnalyticsConnection connection = new QvLanvozaAnalyticsConnection();
                connection.MParameters = new Dictionary<string, string> { { "server", "local" } };
                connection.Init();
                Assert.Equal("Closest", connection.ExtractQuery("SELECT * FROM Closest()", connection.MTables).Table.TableName);
                Assert.Equal("Areas9", connection.ExtractQuery("LOAD * FROM Areas9;", connection.MTables).Table.TableName);
                // Each record is the action, a newline and the post lines. Only the handshake and
                // the SELECT reached the server, so loading Areas9 sent no request.
                Assert.Equal(new[] { "capabilities\n", "execute\nSELECT * FROM Closest()" }, local.Requests);
            }
        }

        [Fact]
        public void LocalServerErrorsAndTestConnection()
        {
            using (LocalServer local = new LocalServer(action => action == "testconnection" ? "GA\nOK" : "GA\n*Key refused\nmore"))
            {
                Assert.Equal("OK", Utils.testUrl("local"));
                // An answer line starting with "*" becomes a syntax error whose message is that
                // line alone, without the lines after it.
                QvxPleaseSendReplyException refused = Assert.Throws<QvxPleaseSendReplyException>(() => Utils.executeRequest("local", "SELECT", "evaluate", false));
                Assert.Equal(QvxResult.QVX_SYNTAX_ERROR, refused.Result);
                Assert.Equal("*Key refused", refused.Message);

                string port = ConfigurationManager.AppSettings["localServerPort"];
                local.Answer = action => "GA\nHello";
                // A "GA" answer other than OK to testconnection is reported as an unknown host,
                // with the port in the message.
                Assert.StartsWith("Unknown host answering on port " + port + " ", Utils.testUrl("local"));
                local.Answer = action => "HTTP/1.1 400 Bad Request\n";
                QvxPleaseSendReplyException other = Assert.Throws<QvxPleaseSendReplyException>(() => Utils.capabilitiesRequest("local", false));
                Assert.StartsWith("The program running on port " + port + " is not GeoAnalytics Plus.", other.Message);
            }
        }

        [Fact]
        public void NothingOnTheLocalPortStartsTheLocalServerWithJava()
        {
            // A program of the test's own stands in for java.exe and writes down its arguments.
            string folder = Path.Combine(Path.GetTempPath(), "jalvito-path-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string java = Path.Combine(folder, "java.exe"), record = Path.Combine(folder, "arguments");
            // The script writes its arguments to the record file, so the command line the
            // connector used can be checked afterwards.
            File.WriteAllText(java, "#!/bin/sh\necho \"$@\" > " + record + "\n");
            Process.Start("chmod", "+x " + java).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
            try
            {
                Assert.StartsWith("GeoAnalytics Plus could not be started.", Utils.testUrl("local"));
                string port = ConfigurationManager.AppSettings["localServerPort"];
                // Expected arguments: the classpath, the StartLocal class, the port, then one
                // argument made of two parts joined by a comma, the second part a number.
                Assert.Matches("-cp /\\*;/driver/\\* com\\.lanvoza\\.geoanalytics\\.StartLocal " + port + " [^ ,]+,\\d+$", File.ReadAllText(record).Trim());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void HttpErrorsMapToQvxResults()
        {
            // The answer delegate captures this variable, so setting it in the loop changes the
            // status of the next response.
            int status = 0;
            using (TestServer server = new TestServer((action, body) => Tuple.Create(status, "Server says no")))
            {
                // 470 and 570 both give a syntax error, and 500 gives QVX_OTHER.
                Dictionary<int, QvxResult> results = new Dictionary<int, QvxResult>
                {
                    { 470, QvxResult.QVX_SYNTAX_ERROR }, { 471, QvxResult.QVX_UNEXPECTED_EOF }, { 473, QvxResult.QVX_INVALID_FIELD },
                    { 474, QvxResult.QVX_CONNECT_FAILED }, { 570, QvxResult.QVX_SYNTAX_ERROR }, { 500, QvxResult.QVX_OTHER }
                };
                foreach (KeyValuePair<int, QvxResult> result in results)
                {
                    status = result.Key;
                    QvxPleaseSendReplyException error = Assert.Throws<QvxPleaseSendReplyException>(() => Utils.executeRequest(server.Url, "SELECT", "execute", false));
                    Assert.Equal(result.Value, error.Result);
                    Assert.Equal("Server says no", error.Message);
                }
                // capabilitiesRequest does not throw; with the status left by the loop, the
                // failure comes back as error JSON carrying the server's text.
                Assert.Equal("{\"errorCode\":\"InternalServerError\",\"errorMessage\":\"Server says no\"}", Utils.capabilitiesRequest(server.Url, false));

                status = 474;
                Assert.Equal("Connector and server is not of the same version. Please upgrade the connector program.", Utils.testUrl(server.Url));

                // A 200 answer whose second line is ERROR becomes QVX_EXCEPTION, with the third
                // line as its message.
                server.Answer = (action, body) => Tuple.Create(200, "GA\nERROR\nNo such operation\n");
                QvxPleaseSendReplyException failed = Assert.Throws<QvxPleaseSendReplyException>(() => Utils.executeRequest(server.Url, "SELECT", "execute", false));
                Assert.Equal(QvxResult.QVX_EXCEPTION, failed.Result);
                Assert.Equal("No such operation", failed.Message);
            }
        }

        /// <summary>
        /// Reads a whole HTTP request: its head and as many bytes as its Content-Length gives.
        /// </summary>
        private static void readRequest(NetworkStream stream)
        {
            string request = "";
            byte[] buffer = new byte[4096];
            int end, read;
            while ((end = request.IndexOf("\r\n\r\n")) < 0 && (read = stream.Read(buffer, 0, buffer.Length)) > 0) request += Encoding.ASCII.GetString(buffer, 0, read);
            Match length = Regex.Match(request, "Content-Length: *(\\d+)", RegexOptions.IgnoreCase);
            // The head plus its blank line is end + 4 characters. Example: end at 96,
            // Content-Length 20 and 110 characters already read give 96 + 4 + 20 - 110 = 10 bytes
            // still to read.
            int missing = end + 4 + (length.Success ? int.Parse(length.Groups[1].Value) : 0) - request.Length;
            while (missing > 0 && (read = stream.Read(buffer, 0, buffer.Length)) > 0) missing -= read;
        }

        [Fact]
        public void NoResponseFromTheServer()
        {
            // Port 0 lets the system pick a free port. The thread reads each request fully and
            // closes the connection without writing anything.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using (TcpClient client = silent.AcceptTcpClient()) readRequest(client.GetStream());
                    }
                    catch (Exception) { return; }
                }
            }) { IsBackground = true }.Start();
            string url = "http://localhost:" + ((IPEndPoint)silent.LocalEndpoint).Port;

            QvxPleaseSendReplyException error = Assert.Throws<QvxPleaseSendReplyException>(() => Utils.executeRequest(url, "SELECT", "execute", false));
            // A connection closed with no response gives QVX_NO_MORE_DATA from executeRequest, and
            // error JSON with code 404 from capabilitiesRequest.
            Assert.Equal(QvxResult.QVX_NO_MORE_DATA, error.Result);
            Assert.Equal("{\"errorCode\":\"404\",\"errorMessage\":\"Something went wrong when connecting to the server. No response.\"}", Utils.capabilitiesRequest(url, false));
            silent.Stop();
        }
    }
}
