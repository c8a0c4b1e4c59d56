/*
 * Drive the data load against a TestServer that answers with a canned two-table response. One test
 * sends queries through a connection's ExtractQuery, one saves through RunStandalone, and one
 * drives the select dialog's save loop through Ui. Output files go to the temp folder under a GUID
 * name and are deleted only when every assertion before the deletes passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using QlikView.Qvx.QvxLibrary;
using Xunit;

namespace JalviTo.Tests
{
    /// <summary>
    /// Jobs 7 and 8: the data load in server mode and the standalone tool's save.
    /// </summary>
    public class DataLoadTests
    {
        /// <summary>
        /// A response with two tables, in the format CsvStreamReader reads; the second table's
        /// name is given so that each test caches a table of its own.
        /// </summary>
        public static string TwoTables(string second)
        {
            // The test assertions show how the cells decode. The "\0" cell reads back as null (the
            // second row's name), the escape "\\f" reads back as a tab ("x\ty"), the INT column
            // reads as long and the NUMBER column as double.
            return "GA\n1.3\t2\t\tAPPEND\ntables\nClosest\t2\t1\t3\n" + second + "\t1\t1\t2\n" +
                "id:INT\tname:TEXT\tdistance:NUMBER\n" +
                "1\tShop A\t1.5\n" +
                "2\t\0\t20.25\n" +
                "code:TEXT\tcount:INT\n" +
                "x\\fy\t7\n";
        }

        [Fact]
        public void SelectReturnsTheFirstTableAndHandsEachOtherOutOnce()
        {
            // An empty licence key is passed, which is why the request asserted below carries
            // "key=" with no value.
            using (TestServer server = TestServer.Licensed("", TwoTables("Areas7")))
            {
                QvLanvozaAnalyticsConnection connection = new QvLanvozaAnalyticsConnection();
                connection.MParameters = new Dictionary<string, string> { { "server", server.Url } };
                connection.Init();

                // Only this first query reaches the server. The second table of the same response
                // is kept by the connection, and the next query gets it without a new request.
                QvxTable first = connection.ExtractQuery("SELECT * FROM Closest()", connection.MTables).Table;
                Assert.Equal("Closest", first.TableName);
                Assert.Equal(new[] { "id", "name", "distance" }, first.Fields.Select(f => f.FieldName));
                Assert.Equal(2, first.GetRows().Count());
                // StartsWith is used because the request may carry more after the statement;
                // Single also proves that exactly one request was sent so far.
                Assert.StartsWith("execute ?key=&version=1.3 SELECT * FROM Closest()", server.Requests.Single());

                QvxTable second = connection.ExtractQuery("LOAD * FROM Areas7;", connection.MTables).Table;
                Assert.Equal("Areas7", second.TableName);
                // A kept table is handed out once, so asking for Areas7 again fails with
                // QVX_INVALID_REQUEST instead of querying the server. The request count stays at
                // one.
                QvxPleaseSendReplyException again = Assert.Throws<QvxPleaseSendReplyException>(
                    () => connection.ExtractQuery("LOAD * FROM Areas7;", connection.MTables));
                Assert.Equal(QvxResult.QVX_INVALID_REQUEST, again.Result);
                Assert.Single(server.Requests);
            }
        }

        [Fact]
        public void StandaloneSaveWritesEachTableToItsOwnQvxFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "jalvito-save-" + Guid.NewGuid().ToString("N") + ".qvx");
            using (TestServer server = TestServer.Licensed("", TwoTables("Areas8")))
            {
                Dictionary<string, string> parameters = new Dictionary<string, string> { { "operation", "Closest" }, { "count", "2" } };
                SelectFieldsPanel panel = new SelectFieldsPanel(parameters, new Dictionary<string, Dictionary<string, string>>(), server.Url);
                Dictionary<string, string> statements = panel.getSelectStatement();
                // The panel yields one statement per table of the response, keyed by table name
                // and in response order.
                Assert.Equal(new[] { "Closest", "Areas8" }, statements.Keys);

                // As SelectDialog saves: the first table to the chosen path, the others beside it.
                string connectString = "Server=" + server.Url + ";";
                new QvLanvozaAnalyticsServer().RunStandalone("", "StandalonePipe", connectString, path, statements["Closest"]);
                // The table name goes before the ".qvx" extension: ".../jalvito-save-abc.qvx"
                // becomes ".../jalvito-save-abc-Areas8.qvx".
                string secondPath = path.Insert(path.Length - 4, "-Areas8");
                new QvLanvozaAnalyticsServer().RunStandalone("", "StandalonePipe", connectString, secondPath, statements["Areas8"]);

                QvxFileReader first = new QvxFileReader(File.ReadAllBytes(path));
                Assert.Equal("Closest", first.TableName);
                Assert.Equal(new[] { "id", "name", "distance" }, first.FieldNames);
                Assert.Equal(new[] { "QVX_SIGNED_INTEGER", "QVX_TEXT", "QVX_IEEE_REAL" },
                    first.Header.Descendants("QvxFieldHeader").Select(f => (string)f.Element("Type")));
                // Row values come back typed by the field: integers as long, reals as double, text
                // as string, and a null cell as null.
                Assert.Equal(new object[] { 1L, "Shop A", 1.5 }, first.Rows[0]);
                Assert.Equal(new object[] { 2L, null, 20.25 }, first.Rows[1]);

                QvxFileReader second = new QvxFileReader(File.ReadAllBytes(secondPath));
                Assert.Equal("Areas8", second.TableName);
                Assert.Equal(new object[] { "x\ty", 7L }, second.Rows.Single());
                File.Delete(path);
                File.Delete(secondPath);
            }
        }

        [Fact]
        public void TheDialogsSaveShowsAFailureAndStaysOpenUntilASaveSucceeds()
        {
            string path = Path.Combine(Path.GetTempPath(), "jalvito-dialog-" + Guid.NewGuid().ToString("N") + ".qvx");
            using (TestServer server = TestServer.Licensed("", TwoTables("Areas9")))
            {
                // As the standalone tool runs it: Select None makes the first save fail, Select All
                // the second succeed.
                Capabilities capabilities = new JavaScriptSerializer().Deserialize<Capabilities>(SelectDialogTests.CAPABILITIES);
                string error = null;
                int saves = 0;
                // Ui.Run receives eight copies of this one step, and the step chooses what to do
                // from the form's title.
                Action<Form> step = form =>
                {
                    if (form.Text == "GeoAnalytics Connector Error")
                    {
                        error = Ui.Labels(form);
                        Ui.Click(form, "OK");
                    }
                    else if (form.Text == "GeoAnalytics Connector" && saves++ == 0)
                    {
                        SelectDialogTests.field(form, "Count*").Text = "2";
                        SelectDialogTests.field(form, "Fields*").Text = "id, x";
                        Ui.Click(form, "Next");
                        Ui.Click(form, "Select None");
                        Ui.Click(form, "Save");
                    }
                    else if (form.Text == "GeoAnalytics Connector")
                    {
                        // Back after the failed save, which wrote nothing.
                        Assert.False(File.Exists(path));
                        Ui.Click(form, "Select All");
                        Ui.Click(form, "Save");
                    }
                    else if (form.Text == "Save As")
                    {
                        // The Save As dialog's file name box is taken as its only ComboBox whose
                        // style is DropDown.
                        Ui.All<ComboBox>(form).Single(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                        Ui.Click(form, "Save");
                    }
                };
                Ui.Run(() => { Application.Run(new SelectDialog(server.Url, capabilities, true)); return 0; }, Enumerable.Repeat(step, 8).ToArray());

                // The error form's label text begins with its title line, and exactly two visits
                // to the main form mean the dialog stayed open after the failed save.
                Assert.StartsWith("GeoAnalytics Connector Error\n", error);
                Assert.Equal(2, saves);
                Assert.Equal("Closest", new QvxFileReader(File.ReadAllBytes(path)).TableName);
                // The second table is saved beside the first under the same "-<table>" naming that
                // the standalone test checks.
                string secondPath = path.Insert(path.Length - 4, "-Areas9");
                Assert.Equal("Areas9", new QvxFileReader(File.ReadAllBytes(secondPath)).TableName);
                File.Delete(path);
                File.Delete(secondPath);
            }
        }
    }
}
