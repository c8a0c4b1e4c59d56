/*
 * Drives the server prompt and the connection-string dialogs through Ui, which runs the program on
 * its own thread and applies each step to the next form that comes on top. The tests check that OK
 * is enabled only after a connection test that answers OK. They check what the connection string
 * holds for each choice. They also check that capabilities without operations lead to a No access
 * box after the prompt.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JalviTo.Tests
{
    /// <summary>
    /// Job 1, the server prompt, and the refusal of job 3: no operations mean no access.
    /// </summary>
    public class ServerPromptTests
    {
        /// <summary>
        /// Chooses Custom and types the address.
        /// </summary>
        internal static void TypeUrl(Form prompt, string url)
        {
            Ui.All<ComboBox>(prompt).Single().SelectedIndex = 2;
            Ui.All<TextBox>(prompt).Single().Text = url;
        }

        [Fact]
        public void OkIsEnabledOnlyByATestThatAnswersOk()
        {
            using (TestServer server = TestServer.Licensed("", ""))
            {
                // Nothing listens on this port, so its connection test fails.
                string closed = "http://localhost:" + TestServer.FreePort();
                string chosen = Ui.Run(() => new ServerUrlPrompt().showPrompt(), prompt =>
                {
                    TypeUrl(prompt, closed);
                    Ui.Click(prompt, "Test Connection");
                    Assert.Contains("Connection Failed.\r\nInvalid URL.", Ui.Labels(prompt));
                    Assert.False(Ui.Enabled(prompt, "OK"));

                    // An empty address is refused by the URL check, with its own message.
                    TypeUrl(prompt, "");
                    Ui.Click(prompt, "Test Connection");
                    Assert.Contains("Not a valid url address. Make sure that it start with http:// or https://.", Ui.Labels(prompt));
                    Assert.False(Ui.Enabled(prompt, "OK"));

                    TypeUrl(prompt, server.Url);
                    Ui.Click(prompt, "Test Connection");
                    // An added trailing newline lets a last label reading OK still match.
                    Assert.Contains("\nOK\n", Ui.Labels(prompt) + "\n");
                    Ui.Click(prompt, "OK");
                });
                Assert.Equal(server.Url, chosen);
                // Only the third test reached this server, with version 1.3 in the query and an
                // empty body.
                Assert.Equal("testConnection ?version=1.3 ", server.Requests.Single());
            }
        }

        [Fact]
        public void ConnectionStringHoldsTheResolvedAndTheChosenServer()
        {
            string cloud = ConfigurationManager.AppSettings["cloudURL"];
            // The server answers OK on the configured cloud URL, so the choice at index 1 passes
            // its test.
            using (new TestServer((action, body) => Tuple.Create(200, "OK"), cloud))
            {
                QvLanvozaAnalyticsServer connector = new QvLanvozaAnalyticsServer();
                string chosen = Ui.Run(() => connector.CreateConnectionString(), prompt =>
                {
                    Ui.All<ComboBox>(prompt).Single().SelectedIndex = 1;
                    Ui.Click(prompt, "Test Connection");
                    Ui.Click(prompt, "OK");
                });
                Assert.Equal("Server=" + cloud + ";Server2=Cloud", chosen);
                // Cancel gives null in place of a connection string.
                Assert.Null(Ui.Run(() => connector.CreateConnectionString(), prompt => Ui.Click(prompt, "Cancel")));
            }
        }

        [Fact]
        public void CapabilitiesWithoutOperationsShowNoAccess()
        {
            using (TestServer server = TestServer.Licensed("{\"version\":\"1.3\",\"operations\":[],\"dataSources\":[]}", ""))
            {
                QvLanvozaAnalyticsServer connector = new QvLanvozaAnalyticsServer();
                string noAccess = null;
                // Both calls run on the same Ui thread, and their results are joined with "|" so
                // that one value can be checked.
                string script = Ui.Run(() => connector.CreateConnectionString() + "|" + connector.CreateSelectStatement(),
                    prompt =>
                    {
                        TypeUrl(prompt, server.Url);
                        Ui.Click(prompt, "Test Connection");
                        Ui.Click(prompt, "OK");
                    },
                    error =>
                    {
                        // The error box comes on top after OK; its title and label texts are kept
                        // for the checks below.
                        noAccess = error.Text + " " + Ui.Labels(error);
                        Ui.Click(error, "OK");
                    });
                // With the typed address, Server2 holds the address itself, and the select
                // statement after "|" is empty.
                Assert.Equal("Server=" + server.Url + ";Server2=" + server.Url + "|", script);
                Assert.Contains("No access.", noAccess);
                Assert.Contains("Either your key is invalid or it has expired.", noAccess);
            }
        }
    }
}
