using System;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using QlikView.Qvx.QvxLibrary;

namespace JalviTo
{
	internal static class Program
	{
        // For testing with the standalone tool (for example in Visual Studio).

   
        [STAThread]
		private static void Main(string[] args)
		{
			// Adds TLS 1.1 and 1.2 to the enabled protocols without removing those already set.
			ServicePointManager.SecurityProtocol |= (SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
			// Output may be either a QVX file in standalone mode 
			// or a sequence of qix messages in server mode

			if (args != null && args.Length >= 2)
			{
                // The library constructor runs the server at once with the parent and pipe
                // arguments; the third, the command, is optional.
                QvLanvozaAnalyticsServer server = new QvLanvozaAnalyticsServer(args[0], args[1], args.Length > 2 ? args[2] : null);

            }
            else if (args != null && args.Length == 0) {


                QvxLog.SetLogLevels(logLogic: false, logTransport: true);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                string serverUrl = new ServerUrlPrompt().showPrompt();

                // An empty or cancelled address prompt ends without opening the dialog.
                if (serverUrl == null || serverUrl.Equals("")) {
                    Application.Exit();
                } else {
                    // Capabilities come from the server chosen in the prompt, as in server mode.
                    Capabilities capabilities = null;

                    try {
                        string response = Utils.capabilitiesRequest(serverUrl, false);

                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        capabilities = serializer.Deserialize<Capabilities>(response);
                    }
                    catch (Exception e) {
                        throw new QvxPleaseSendReplyException(QvxResult.QVX_CONNECT_FAILED, "Failed to deserialize capabilities. Message: " + e.Message);
                    }

                    Application.Run(new SelectDialog(serverUrl, capabilities, true));
                }
            }
        }
	}
}
