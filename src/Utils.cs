/*
 * Sends requests from the QVX connector to a remote HTTP analytics service or to a Java server
 * started on this machine, and turns the replies into strings, CSV readers or QVX errors. The
 * request methods first resolve the caller's URL through getServerUrl. The resolved value "local"
 * sends capabilitiesRequest, executeRequest and testUrl to makeLocalRequest, which talks over TCP
 * through getLocalServerClient and launches the server process when the first connect fails.
 * Remote requests add the fixed API path, licence key and protocol version to the URL. HTTP
 * failures become JSON error text, a QvxPleaseSendReplyException with a mapped QvxResult, or a
 * user message. All settings are static fields read once from app settings.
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
using System.Web;
using System.Windows.Forms;
using QlikView.Qvx.QvxLibrary;
using System.Linq;

namespace JalviTo {
    public static class Utils {

        /// <summary>
        /// Returned by getPlatform from the parent process name; UNKNOWN when none of the four
        /// names matches.
        /// </summary>
        public enum QlikPlatform { QVD, QVS, QSD, QSS, UNKNOWN }

        /// <summary>
        /// Shared encoder used by makePostRequest for request bodies; GetBytes emits no byte-order
        /// mark, so the body bytes are exactly the encoded text.
        /// </summary>
        private static System.Text.UTF8Encoding utf8Enconding = new System.Text.UTF8Encoding();
        /// <summary>
        /// Chooses the shorter POST timeout in makePostRequest: it matches http or https URLs,
        /// ignoring case, where one of the two listed names plus "com" appears before the first
        /// path slash.
        /// </summary>
        private static readonly Regex QLIK_SERVER = new Regex("^https?://[^/]*(lanvoza|qlikcloud).com.*", RegexOptions.IgnoreCase);

        public static readonly string SERVER_URL = ConfigurationManager.AppSettings["serverUrl"];
        public static readonly string CLOUD_SERVER_URL = ConfigurationManager.AppSettings["cloudURL"];
        /// <summary>
        /// True only for the exact lowercase text "true"; when set, every URL except "auto" and
        /// "cloud" is replaced by SERVER_URL.
        /// </summary>
        public static readonly bool DISABLE_SERVER_SELECTION = ConfigurationManager.AppSettings["disableServerSelection"] == "true";
        private static string SERVER_PATH = "/ravegeo/geoanalytics/api/";
        /// <summary>
        /// Sent as a query parameter on remote calls and as a command-line argument to the local
        /// server; it is masked in the startup log and left out of getConfigInfo.
        /// </summary>
        private static string LICENSE_KEY = ConfigurationManager.AppSettings["licenseKey"];



        /// <summary>
        /// Sent with every remote request; a server answer of 474 is reported by testUrl as a
        /// version mismatch and mapped by getQvxResult to QVX_CONNECT_FAILED.
        /// </summary>
        private static string PROTOCOL_VERSION = "1.3";
        /// <summary>
        /// This path and the three server paths below are used only to build the java command line
        /// in tryToStartLocalServer.
        /// </summary>
        private static string LOCAL_SERVER_PATH = ConfigurationManager.AppSettings["localServerInstallationPath"];
        private static string LOCAL_SERVER_PORT = ConfigurationManager.AppSettings["localServerPort"];
        private static string LOCATION_SERVER_PATH = ConfigurationManager.AppSettings["locationServerPath"];
        private static string ROUTE_SERVER_PATH = ConfigurationManager.AppSettings["routeServerPath"];
        private static string GEOCODER_SERVER_PATH = ConfigurationManager.AppSettings["geocoderServerPath"];
        /// <summary>
        /// Resolved URLs are compared with this value by string content, case-sensitively, so only
        /// lowercase "local" selects the TCP path, while "auto" and "cloud" match in any case.
        /// </summary>
        private static string LOCAL_SERVER_URL = "local";


        /// <summary>
        /// Kept as text and parsed only when used; getGaPlusTimeout falls back to one hour when the
        /// text is not numeric.
        /// </summary>
        private static string GA_PLUS_TIMEOUT = ConfigurationManager.AppSettings["geoAnalyticPlusTimeout"];
        private static string GA_PLUS_USEPROXY = ConfigurationManager.AppSettings["geoAnalyticUseSystemProxy"];
        private static string GA_PLUS_MEMORY = ConfigurationManager.AppSettings["geoAnalyticMemory"];

        /// <summary>
        /// Non-standard status codes cast to HttpStatusCode so they can serve as constant switch
        /// cases in getQvxResult and comparisons in testUrl.
        /// </summary>
        private const HttpStatusCode LANVOZA_HTTP_ERROR_UNPARSABLE_QUERY = (HttpStatusCode)470;
        private const HttpStatusCode LANVOZA_HTTP_ERROR_MALFORMED_DATASET = (HttpStatusCode)471;
        private const HttpStatusCode LANVOZA_HTTP_ERROR_OPERATION_EXECUTION = (HttpStatusCode)570;
        private const HttpStatusCode LANVOZA_HTTP_ERROR_FIELD_NOT_FOUND = (HttpStatusCode)473;
        private const HttpStatusCode LANVOZA_HTTP_ERROR_INCOMPATIBLE_PROTOCOL_VERSION = (HttpStatusCode)474;

        private static string getServerUrl(string url) {

            if (url != null && url.ToLower().Equals("auto")) {
                return SERVER_URL;
            } else if (url != null && url.ToLower().Equals("cloud")) {
                return CLOUD_SERVER_URL;
            } else {
                return DISABLE_SERVER_SELECTION ? SERVER_URL : url;
            }
        }

        /// <summary>
        /// Returns the server's capability text on success and a JSON object with errorCode and
        /// errorMessage on any WebException, so remote HTTP failures never throw from here;
        /// exceptions from the local path do propagate.
        /// </summary>
        public static string capabilitiesRequest(string url, bool useDefaultUrl) {

            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Debug, "CapURL:" + url);
            url = getServerUrl(url);
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Debug, "Resolved CapURL:" + url);

            if (url == LOCAL_SERVER_URL) {
                return getCapabilitesLocalServer();

            }
            string getUrl = url + SERVER_PATH + "capabilities?key=" + LICENSE_KEY + "&version=" + PROTOCOL_VERSION;
            HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(getUrl);
            httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            try {
                return getResponseString(httpWebRequest);
            } catch (WebException ex) {

                // Response is null when no HTTP reply arrived, such as on a refused connection, a
                // DNS failure or a timeout.
                var exceptionResponse = (HttpWebResponse)ex.Response;
                if (exceptionResponse == null) {
                    QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Fatal, "No response from the server");
                    // The error code is fixed at "404" here although no HTTP status was received.
                    return "{\"errorCode\":\"404\",\"errorMessage\":\"Something went wrong when connecting to the server. No response.\"}";
                }
                using (Stream stream = ex.Response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream)) {
                    string errorMessage = reader.ReadToEnd();
                    // StatusCode turns into text through the enum name, so a 404 is reported as
                    // "NotFound" and a custom 470 as "470".
                    QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Fatal, "Error " + exceptionResponse.StatusCode + " from server: " + errorMessage);
                    // The server text is escaped, so a quote, backslash or line break keeps the JSON valid.
                    return string.Format("{{\"errorCode\":\"{0}\",\"errorMessage\":\"{1}\"}}", exceptionResponse.StatusCode, HttpUtility.JavaScriptStringEncode(errorMessage));
                }

            }
        }

        /// <summary>
        /// Returns a CsvStreamReader over the reply on success. HTTP failures are rethrown as
        /// QvxPleaseSendReplyException with the server's body as the message, and a missing reply
        /// gives QVX_NO_MORE_DATA.
        /// </summary>
        public static CsvStreamReader executeRequest(string url, string postData, string operation, bool useDefaultUrl) {

            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Debug, "ExURL:" + url);
            url = getServerUrl(url);
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Debug, "Resolved ExURL:" + url);


            if (url == LOCAL_SERVER_URL) {

                // The reader arrives already past the handshake line and the error-marker check in
                // makeLocalRequest.
                using (StreamReader reader = makeLocalRequest(operation, postData)) {
                    return new CsvStreamReader(reader);
                }
            }
            try {
                HttpWebRequest httpWebRequest = makePostRequest(url, operation, postData, useDefaultUrl);
                return getCsvStreamReaderResponse(httpWebRequest);

            } catch (WebException ex) {

                QvxResult qvResult = QvxResult.QVX_OTHER;
                var exceptionResponse = (HttpWebResponse)ex.Response;
                if (exceptionResponse == null) {
                    QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Fatal, "No response from the server");
                    throw new QvxPleaseSendReplyException(QvxResult.QVX_NO_MORE_DATA, "Something went wrong when connecting to the server. No response.");
                }
                // Only a protocol error carries a status the server chose; other failures that
                // still have a response keep QVX_OTHER.
                if (ex.Status == WebExceptionStatus.ProtocolError) {
                    qvResult = getQvxResult(exceptionResponse.StatusCode);
                }
                using (Stream stream = ex.Response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream)) {
                    string errorMessage = reader.ReadToEnd();
                    QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Fatal, "Error " + exceptionResponse.StatusCode + " from server: " + errorMessage);
                    throw new QvxPleaseSendReplyException(qvResult, errorMessage);
                }
            }
        }

        /// <summary>
        /// Decodes the reply explicitly as UTF-8, unlike getResponseString, which relies on
        /// StreamReader's default detection.
        /// </summary>
        public static CsvStreamReader getCsvStreamReaderResponse(HttpWebRequest postRequest) {
            using (HttpWebResponse response = (HttpWebResponse)postRequest.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                return new CsvStreamReader(reader);
            }
        }

        public static string getResponseString(HttpWebRequest postRequest) {
            using (HttpWebResponse response = (HttpWebResponse)postRequest.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream)) {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// For example, 473 gives QVX_INVALID_FIELD, both 470 and 570 give QVX_SYNTAX_ERROR, and a
        /// standard code such as 500 falls through to QVX_OTHER.
        /// </summary>
        public static QvxResult getQvxResult(HttpStatusCode code) {
            switch (code) {
                case LANVOZA_HTTP_ERROR_UNPARSABLE_QUERY:
                    return QvxResult.QVX_SYNTAX_ERROR;
                case LANVOZA_HTTP_ERROR_MALFORMED_DATASET:
                    return QvxResult.QVX_UNEXPECTED_EOF;
                case LANVOZA_HTTP_ERROR_OPERATION_EXECUTION:
                    return QvxResult.QVX_SYNTAX_ERROR;
                case LANVOZA_HTTP_ERROR_FIELD_NOT_FOUND:
                    return QvxResult.QVX_INVALID_FIELD;
                case LANVOZA_HTTP_ERROR_INCOMPATIBLE_PROTOCOL_VERSION:
                    return QvxResult.QVX_CONNECT_FAILED;
                default:
                    return QvxResult.QVX_OTHER;
            }
        }

        /// <summary>
        /// The URL is resolved here too, so executeRequest's value passes through getServerUrl
        /// twice; a URL resolved once is returned unchanged on the second pass.
        /// </summary>
        public static HttpWebRequest makePostRequest(string url, string action, string postData, bool useDefaultUrl) {
            url = getServerUrl(url);

            // The action becomes the last path segment, followed by the same key and version query
            // as capabilitiesRequest.
            string postUrl = url + SERVER_PATH + action + "?key=" + LICENSE_KEY + "&version=" + PROTOCOL_VERSION;
            byte[] data = utf8Enconding.GetBytes(postData.ToString());
            HttpWebRequest httpWebRequest;

            httpWebRequest = (HttpWebRequest)WebRequest.Create(postUrl);
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            // ContentLength is the byte count, not the character count; "å" is one character but
            // two UTF-8 bytes. It has to be set before GetRequestStream is called.
            httpWebRequest.ContentLength = data.Length;
            httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Matching servers get a five-minute limit and all others two hours, so long jobs on
            // other servers are not cut off.
            if (QLIK_SERVER.IsMatch(url)) {
                httpWebRequest.Timeout = 300000; /// 5min
            } else {
                httpWebRequest.Timeout = 7200000; /// 2 h
            }
            // Writing the body here opens the connection, so connection failures surface from this
            // call, inside the try block of executeRequest.
            using (Stream stream = httpWebRequest.GetRequestStream()) {
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
            return httpWebRequest;
        }

        /// <summary>
        /// Returns "OK" or a readable message instead of throwing for the URI, web,
        /// unsupported-scheme and cast failures caught below; each probe waits at most 15 seconds.
        /// </summary>
        public static string testUrl(string url) {
            url = getServerUrl(url);
            try {
                if (url == LOCAL_SERVER_URL) {
                    return checkLocalServer();
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + SERVER_PATH + "testConnection?version=" + PROTOCOL_VERSION);
                request.Timeout = 15000;
                request.Method = "GET";
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    // GetResponse throws for 4xx and 5xx statuses, so only a non-OK success status
                    // such as 204 reaches the unknown-error message.
                    if (response.StatusCode == HttpStatusCode.OK) {
                        return "OK";
                    }
                    return "Connection failed: Uknown Error";
                }
            } catch (UriFormatException e) {
                return "Connection Failed.\r\n" + e.Message;
            } catch (WebException ex) {
                // A null response means nothing answered at all, and that case is reported as an
                // invalid URL.
                HttpWebResponse exceptionResponse = (HttpWebResponse)ex.Response;
                if (exceptionResponse == null) {
                    return "Connection Failed.\r\nInvalid URL.";
                }
                if (exceptionResponse.StatusCode == LANVOZA_HTTP_ERROR_INCOMPATIBLE_PROTOCOL_VERSION) {
                    return "Connector and server is not of the same version. Please upgrade the connector program.";
                }
                return "Connection Failed.\r\n" + exceptionResponse.StatusDescription;
            } catch (Exception e) when (e is NotSupportedException || e is InvalidCastException) {
                return "Not a valid url address. Make sure that it start with http:// or https://.";
            }
        }

        /// <summary>
        /// Returns null when the key is absent, because TryGetValue sets the out value to its
        /// default.
        /// </summary>
        public static string getParam(string param, Dictionary<string, string> MParameters) {
            string val;
            MParameters.TryGetValue(param, out val);
            return val;
        }

        public static TextBox createTextBox() {
            TextBox box = new TextBox();
            box.Width = 180;
            return box;
        }

        /// <summary>
        /// Compares the parent process name, ignoring case, with four executable names: Qv, qvb,
        /// QlikSense and Engine.
        /// </summary>
        public static QlikPlatform getPlatform() {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Debug, "Process: " + ParentProcess.ProcessName + " :: " + ParentProcess.ProcessId + " :: " + ParentProcess.FullPath);
            if (ParentProcess.ProcessName.Equals("Qv", StringComparison.OrdinalIgnoreCase)) {
                return QlikPlatform.QVD;
            } else if (ParentProcess.ProcessName.Equals("qvb", StringComparison.OrdinalIgnoreCase)) {
                return QlikPlatform.QVS;
            } else if (ParentProcess.ProcessName.Equals("QlikSense", StringComparison.OrdinalIgnoreCase)) {
                return QlikPlatform.QSD;
            } else if (ParentProcess.ProcessName.Equals("Engine", StringComparison.OrdinalIgnoreCase)) {
                return QlikPlatform.QSS;
            }
            return QlikPlatform.UNKNOWN;
        }

        /// <summary>
        /// The protocol is an action line, a ";" line, the post data, and another ";" line. The
        /// reply must start with the line "GA", and a next line starting with '*' carries an error
        /// message. Otherwise the returned reader sits at the payload and the caller owns it.
        /// </summary>
        public static StreamReader makeLocalRequest(string action, string postData) {
            try {
                // Only the lowercase action "testconnection" gets the 30-second receive timeout;
                // every other action uses the configured timeout.
                TcpClient client = getLocalServerClient(action.Equals("testconnection"));
                NetworkStream nwStream = client.GetStream();
                
                // UTF8Encoding(false) keeps a byte-order mark from being written before the action
                // line, so the first bytes on the socket are the action text.
                StreamWriter outputWriter = new StreamWriter(nwStream, new UTF8Encoding(false));
                outputWriter.WriteLine(action);
                outputWriter.WriteLine(";");
                outputWriter.Flush();
                outputWriter.WriteLine(postData);
                outputWriter.WriteLine(";");
                outputWriter.Flush();

                StreamReader readerStream = new StreamReader(nwStream);
                
                var hello = readerStream.ReadLine();
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Debug, "handShake:" + hello);

                // A closed connection gives a null line, which also fails this check.
                if (!"GA".Equals(hello)) {
                    readerStream.Close();
                    throw new QvxPleaseSendReplyException(QvxResult.QVX_SYNTAX_ERROR, "The program running on port " + LOCAL_SERVER_PORT + " is not GeoAnalytics Plus. Please reinstall GeoAnalytic Plus and change port");
                }
                // Peeks at the reply, which may already be buffered with the handshake line.
                int peek = readerStream.Peek();
                if (peek == 42) { // == * 
                    var data = readerStream.ReadLine();
                    readerStream.Close();
                    throw new QvxPleaseSendReplyException(QvxResult.QVX_SYNTAX_ERROR, data);
                }
                return readerStream;
            } catch (SocketException ex) {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Fatal, ex.Message);
                throw new Exception("GeoAnalytics Plus could not be started. " + ex.Message + ". Make sure that you have installed GeoAnalytic Plus.");
            }
        }

        private static string getCapabilitesLocalServer() {

            // Sends an empty body; the whole payload after the handshake is returned as the
            // capability text.
            using (StreamReader reader = makeLocalRequest("capabilities", "")) {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Success requires the body to be exactly "OK". ReadToEnd keeps line endings, so a reply
        /// of "OK" plus a newline is reported as an unknown host.
        /// </summary>
        private static string checkLocalServer() {
            try {
                string capabilitiesJSON;
                using (StreamReader reader = makeLocalRequest("testconnection", "")) {
                    capabilitiesJSON = reader.ReadToEnd();
                }
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Debug, "Result:" + capabilitiesJSON);
                if (!"OK".Equals(capabilitiesJSON)) {
                    capabilitiesJSON = "Unknown host answering on port " + LOCAL_SERVER_PORT + " some other application is running on that port. Please reinstall your local installation and change port number.";
                }
                return capabilitiesJSON;
            } catch (SocketException ex) {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Fatal, ex.Message);
                return "GeoAnalytics Plus could not be started. " + ex.Message + " Make sure that you have installed GeoAnalytic Plus.";
            } catch (Exception exg) {
                return exg.Message;
            }
        }

        private static TcpClient getLocalServerClient(bool testConnection) {
            TcpClient client;
            try {
                // The port setting goes through Int32.Parse, so a missing or non-numeric value
                // throws here and is not caught.
                client = new TcpClient("localhost", Int32.Parse(LOCAL_SERVER_PORT));

            } catch (SocketException ex) {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Fatal, "Could not reach local server " + ex.Message + ". Try to start it");
                // If the first connect fails, the server is launched and connected to once more
                // after a fixed wait. A second SocketException is not caught here and reaches the
                // caller.
                tryToStartLocalServer();
                client = new TcpClient("localhost", Int32.Parse(LOCAL_SERVER_PORT));
            }
            if (testConnection) {
                // The connection test waits at most 30 seconds for a reply; other requests use the
                // configured timeout from getGaPlusTimeout.
                client.ReceiveTimeout = 30 * 1000;
            } else {
                client.ReceiveTimeout = getGaPlusTimeout();
            }
            return client;
        }

        private static void tryToStartLocalServer() {
            // The parent executable's file name and session id, joined by a comma, are passed to
            // the server as one argument.
            string session = ParentProcess.FileName + "," + ParentProcess.SessionId;

            string option = "-DuserApp.root=\"" + System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\"";

            // The value is read as megabytes; for example, "2048" adds " -Xmx2048m".
            if (GA_PLUS_MEMORY != null && GA_PLUS_MEMORY != "") {
                option += " -Xmx" + GA_PLUS_MEMORY + "m";
            }
            
            // Compared after lowercasing, so "True" also turns on the system proxy option.
            if (GA_PLUS_USEPROXY != null && GA_PLUS_USEPROXY.ToLower().Equals("true")) {
                option += " -Djava.net.useSystemProxies=true";
            }
            
            // The classpath holds every jar in the install folder and in its driver subfolder,
            // separated by ';' as on Windows.
            string java = " -cp \"" + LOCAL_SERVER_PATH + "/*;" + LOCAL_SERVER_PATH + "/driver/*\" "
               + "com.lanvoza.geoanalytics.StartLocal ";

            // Positional arguments in a fixed order: port, licence key, session, then the
            // location, route and geocoder paths.
            string localArguments = LOCAL_SERVER_PORT + " " + LICENSE_KEY + " " + session + " " +
                LOCATION_SERVER_PATH + " " + ROUTE_SERVER_PATH + " " + GEOCODER_SERVER_PATH;

            // The same argument list with the licence key replaced by "***", used only for the log
            // line.
            string loggedArguments = LOCAL_SERVER_PORT + " *** " + session + " " +
                LOCATION_SERVER_PATH + " " + ROUTE_SERVER_PATH + " " + GEOCODER_SERVER_PATH;
            
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Debug, "Starting local GeoAnalytics server " +
                option + java + loggedArguments + " Enviroment: " + session);
            
            // java.exe is looked up by the system when the process starts; ErrorDialog shows a
            // system dialog if it cannot be launched.
            ProcessStartInfo startInfo = new ProcessStartInfo("java.exe", option + java + localArguments);
            startInfo.ErrorDialog = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            
            using (Process process = new Process()) {
                process.StartInfo = startInfo;
                process.Start();
            }
            // The process is not waited on; this fixed three-second pause is the only delay before
            // getLocalServerClient connects again.
            Thread.Sleep(3000);
        }

        /// <summary>
        /// Returns milliseconds for the receive timeout; non-numeric text falls back to 3600000 ms,
        /// which is one hour.
        /// </summary>
        private static int getGaPlusTimeout() {
            try {
                return Int32.Parse(GA_PLUS_TIMEOUT);
            } catch (FormatException) {
                return 3600000;
            }
        }

        /// <summary>
        /// "*" marks a required parameter. For example, optional "false" with an empty default
        /// gives "*", while optional "true" gives "". The optional check is case-sensitive.
        /// </summary>
        public static string checkIfAsterisk(Parameter param) {
            var isOptional = param.optional != null && param.optional.Equals("true");
            var hasDefault = param.@default != null && param.@default.Length > 0;
            return isOptional || hasDefault ? "" : "*";

        }

        /// <summary>
        /// Lists the app settings in AllKeys order as "name: value" lines joined by newlines,
        /// leaving out the licence key and the timeout. It returns an empty string when no other
        /// keys exist.
        /// </summary>
        public static string getConfigInfo() {

            var paramNames = ConfigurationManager.AppSettings.AllKeys;
            string [] excludedParams = {"licenseKey", "geoAnalyticPlusTimeout"};
            var config = "";
            for (int i = 0; i < paramNames.Length; i++) {
                var paramName = paramNames[i];
                if (Array.IndexOf(excludedParams, paramName) != -1) {
                    continue;
                }
                var paramValue = ConfigurationManager.AppSettings.Get(paramName);
                if (config.Length != 0) {
                    config += System.Environment.NewLine;
                }
                config += paramName + ": " + paramValue;

            }
            return config;
           
            
        }



    }
}
