/*
 * Two-step Windows Forms wizard for choosing data. The first step shows a parameter panel built
 * from the server's capabilities. Next checks those values against the capabilities and then
 * builds a fields panel in the same grid cell. Back discards the fields panel and restores the
 * first step, and the buttons' enabled states switch with each step. In embedded mode the accept
 * button only closes the form, and showSelectDialog returns the fields panel's script. In
 * standalone mode it asks for a file path and writes each query to a QVX file on a background
 * worker while a modal loading window is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace JalviTo {
    class SelectDialog : Form {

        private TableLayoutPanel dialogPanel_;
        private TableLayoutPanel buttonPanel_;

        private Button acceptButton_;
        private Button cancelButton_;
        private Button clearButton_;
        private Button nextButton_;
        private Button backButton_;

        private SelectParametersPanel parametersPanel_;
        private SelectFieldsPanel fieldsPanel_;

        private Capabilities capabilities_;
        private string serverUrl_;

        /// <summary>
        /// True when started without arguments from Program; it decides between saving QVX files
        /// and returning a script.
        /// </summary>
        private bool isStandAlone_;

        /// <summary>
        /// Progress window shown modally during saveQvxFile. The DialogResult set on it by the
        /// worker-completed handler tells saveQvxFile whether the save succeeded.
        /// </summary>
        private Form loading_;
        private Label loadingLabel_;

        public SelectDialog(string serverUrl, Capabilities capabilities, bool isStandAlone) {

            // With a null or empty URL nothing is built, and the form is left without controls.
            if (serverUrl == null || serverUrl.Equals("")) {
            }

            else {
                serverUrl_ = serverUrl;
                capabilities_ = capabilities;
                isStandAlone_ = isStandAlone;

                parametersPanel_ = new SelectParametersPanel(serverUrl_, capabilities_);

                acceptButton_ = createButton(isStandAlone_? "Save" : "OK");
                // DialogResult OK lets ShowDialog in showSelectDialog end with OK when this button
                // closes the form. The click handler still calls Close itself, and in standalone
                // mode only after a successful save.
                acceptButton_.DialogResult = System.Windows.Forms.DialogResult.OK;
                acceptButton_.Click += (sender, e) => {
                    if(isStandAlone_) {
                        // A cancelled or failed save keeps the dialog open.
                        if(saveQvxFile()) Close();
                    }
                    else {
                        Close();
                    }
                };
                // Stays disabled until Next has produced a fields panel, since showSelectDialog
                // and the save both read fieldsPanel_.
                acceptButton_.Enabled = false;

                cancelButton_ = createButton("Cancel");
                cancelButton_.Click += (sender, e) => {
                    Close();
                };
                cancelButton_.Enabled = true;

                clearButton_ = createButton("Clear");
                clearButton_.Click += (sender, e) => {
                    clear();
                };
                clearButton_.Enabled = true;

                nextButton_ = createButton("Next");
                nextButton_.Click += (sender, e) => {
                    showNext();
                };
                nextButton_.Enabled = true;

                backButton_ = createButton("Back");
                backButton_.Click += (sender, e) => {
                    showPrev();
                };
                // On the first step there is nothing to go back to.
                backButton_.Enabled = false;



                buttonPanel_ = new TableLayoutPanel();
                buttonPanel_.AutoSize = true;
                buttonPanel_.Dock = DockStyle.Bottom;
                buttonPanel_.Anchor = AnchorStyles.Right;
                // The column indexes fix the left-to-right order: Cancel, Clear, Back, Next, then
                // accept.
                buttonPanel_.Controls.Add(cancelButton_, 0, 0);
                buttonPanel_.Controls.Add(clearButton_, 1, 0);
                buttonPanel_.Controls.Add(backButton_, 2, 0);
                buttonPanel_.Controls.Add(nextButton_, 3, 0);
                buttonPanel_.Controls.Add(acceptButton_, 4, 0);

                dialogPanel_ = new TableLayoutPanel();
                dialogPanel_.AutoSize = true;
                dialogPanel_.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                // Both step panels use cell (0,0). showNext adds the fields panel there and hides
                // the parameter panel, so only one is visible at a time.
                dialogPanel_.Controls.Add(parametersPanel_, 0, 0);
                dialogPanel_.Controls.Add(buttonPanel_, 0, 1);

                this.Controls.Add(dialogPanel_);

                this.AutoSize = true;
                this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                this.Text = "GeoAnalytics Connector";
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.StartPosition = FormStartPosition.CenterScreen;
                this.AcceptButton = acceptButton_;
                this.CancelButton = cancelButton_;

                // Activating on Shown brings the form to the front when it opens.
                this.Shown += dialogFormShown;
            }
        }

        private void dialogFormShown(object sender, EventArgs e) {
            Activate();
        }

        public string showSelectDialog() {

            DialogResult result = ShowDialog();

            if (result == DialogResult.OK) {
                // Reached only with OK, which becomes possible after Next has created fieldsPanel_
                // and enabled the accept button.
                return fieldsPanel_.getSelectScript();
            } else {
                return null;
            }
        }

        private void showNext() {

            // The flat map must hold an "operation" key. Each inner map of the nested one must
            // hold "dataset_type" and "name", because the verifiers read these with the indexer,
            // which throws when a key is absent.
            Dictionary<string, string> parameters = parametersPanel_.getParameters();
            Dictionary<string, Dictionary<string, string>> datasetParameters = parametersPanel_.getDatasetParameters();

            if (!isInputCorrect(parameters, datasetParameters)) {
                return;
            }

            try {
                // If building the fields panel throws, the error is shown and the dialog stays on
                // the first step with its buttons unchanged.
                fieldsPanel_ = new SelectFieldsPanel(parameters, datasetParameters, serverUrl_);
                dialogPanel_.Controls.Add(fieldsPanel_, 0, 0);
            }
            catch (Exception e) {
                ErrorDialog.showErrorDialog("GeoAnalytics Connector Error", e);
                return;
            }         

            // Hidden rather than removed, so Back can show it again with its values kept.
            parametersPanel_.Hide();

            // The form auto-sizes to the new panel, so it is centered again.
            centerDialog();

            acceptButton_.Enabled = true;
            cancelButton_.Enabled = true;
            clearButton_.Enabled = false;
            nextButton_.Enabled = false;
            backButton_.Enabled = true;
        }

        private void showPrev() {

            // The fields panel is thrown away, and the next Next builds a fresh one from the
            // current parameters.
            dialogPanel_.Controls.Remove(fieldsPanel_);
            fieldsPanel_ = null;

            parametersPanel_.Show();

            centerDialog();

            acceptButton_.Enabled = false;
            cancelButton_.Enabled = true;
            clearButton_.Enabled = true;
            nextButton_.Enabled = true;
            backButton_.Enabled = false;
        }

        private void clear() {
            // Deletes a "GA" folder under the temp directory, with everything in it, before
            // resetting the parameter panel.
            string cacheDirectory = Path.GetTempPath() + "/GA/";
            if (Directory.Exists(cacheDirectory)) {
                Directory.Delete(cacheDirectory, true);
            }
            parametersPanel_.clear();
        }

        /// <summary>
        /// Puts the form's center on the primary screen's center using integer division. A
        /// 1920×1080 screen and an 800×600 form give Location (560, 240).
        /// </summary>
        private void centerDialog() {

            var screenWidth = Screen.PrimaryScreen.Bounds.Width;
            var screenHeight = Screen.PrimaryScreen.Bounds.Height;
            var formWidth = this.Width/2;
            var formHeight = this.Height/2;


            var x = (screenWidth / 2) - formWidth;
            var y = (screenHeight / 2) - formHeight;

            
            Location = new Point(x, y);
        }
        /// <summary>
        /// Both checks always run, so every problem is collected into one error dialog; a result
        /// other than "OK" from either counts as an error.
        /// </summary>
        private bool isInputCorrect(Dictionary<string, string> parameters, Dictionary<string, Dictionary<string, string>> datasetParameters) {

            string operationParametersInfo = verifyOperationParameters(parameters);
            string datasetParametersInfo = verifyDatasetParameters(datasetParameters);

            string fullInfo = "";
            bool error = false;

            if (!operationParametersInfo.Equals("OK")) {
                fullInfo += operationParametersInfo;
                error = true;
            }
            if (!datasetParametersInfo.Equals("OK")) {
                fullInfo += datasetParametersInfo;
                error = true;
            }

            if (error) {
                ErrorDialog.showErrorDialog("GeoAnalytics Connector Error", fullInfo, 250);
                return false;
            } else {
                return true;
            }
        }

        private string verifyDatasetParameters(Dictionary<string, Dictionary<string, string>> datasetParameters) {

            string errors = "";
            bool error = false;

            string datasetType;
            string datasetName;
            Dataset dataset;
            Parameter parameter;
            string errorInfo;

            foreach (KeyValuePair<string, Dictionary<string, string>> dataset_param in datasetParameters) {

                datasetType = dataset_param.Value["dataset_type"];
                datasetName = dataset_param.Value["name"];

                // Dataset types are matched to capability data sources by name, ignoring case.
                dataset = capabilities_.dataSources.Find(X => X.name.Equals(datasetType, StringComparison.OrdinalIgnoreCase));
                
                foreach (KeyValuePair<string, string> param in dataset_param.Value) {

                    // The two identity keys are skipped; every other key is checked as a parameter
                    // of the matched data source.
                    if (param.Key.Equals("dataset_type", StringComparison.OrdinalIgnoreCase)) continue;
                    if (param.Key.Equals("name", StringComparison.OrdinalIgnoreCase)) continue;
                    
                    parameter = dataset.parameters.Find(X => X.name.Equals(param.Key, StringComparison.OrdinalIgnoreCase));                  

                    errorInfo = verifyParameter(parameter, param.Value, datasetName);
                    if (errorInfo != null) {
                        errors += errorInfo;
                        error = true;
                    }
                }
            }

            return error? errors : "OK";
        }

        private string verifyOperationParameters(Dictionary<string, string> parameters) {

            string errors = "";
            bool error = false;

            // The operation's value picks the capability operation by name, ignoring case; its own
            // key is skipped in the loop below.
            string operation = parameters["operation"];

            Operation op = capabilities_.operations.Find(X => X.name.Equals(operation, StringComparison.OrdinalIgnoreCase));

            Parameter parameter;
            string errorInfo;

            foreach (KeyValuePair<string, string> param in parameters) {

                if (param.Key.Equals("operation", StringComparison.OrdinalIgnoreCase)) continue;

                parameter = op.parameters.Find(X => X.name.Equals(param.Key, StringComparison.OrdinalIgnoreCase));

                errorInfo = verifyParameter(parameter, param.Value, operation);
                if (errorInfo != null) {
                    errors += errorInfo;
                    error = true;
                }                
            }

            return error? errors : "OK";
        }

        /// <summary>
        /// Only required parameters are checked: a null optional, or "false" in any case, counts as
        /// required. An empty value is reported as missing, "real" must parse as a double in the
        /// invariant culture, and "int" must parse as a 32-bit integer in the current culture;
        /// other types accept any non-empty text. Null means valid. Otherwise one CRLF-terminated
        /// line is returned, e.g. "buffer: Missing value: Radius.\r\n".
        /// </summary>
        private string verifyParameter(Parameter p, string value, string source) {
            if(p.optional == null || p.optional.Equals("false", StringComparison.OrdinalIgnoreCase)) {
                if (value.Length == 0) {
                    return source + ": Missing value: " + p.label + ".\r\n";
                } else {

                    switch (p.type) {
                        case "real":
                            try { Double.Parse(value, System.Globalization.CultureInfo.InvariantCulture); }
                            catch (Exception) { return source + ": " + p.label + " must be a number.\r\n"; }
                            break;
                        case "int":
                            try { Int32.Parse(value); }
                            catch (Exception) { return source + ": " + p.label + " must be a number.\r\n"; }
                            break;
                        default: break;
                    }
                }
            }
            return null;

        }

        private Button createButton(string text) {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            return button;
        }

        /// <summary>
        /// Returns true only when the loading window closes with OK, meaning the worker finished
        /// without error. A cancelled file dialog, a manually closed loading window or a worker
        /// error returns false.
        /// </summary>
        private bool saveQvxFile() {

            string path = "";
            
            SaveFileDialog saveFileDialog = new SaveFileDialog() {
                Filter = "QlikView Applications (*.qvx)|*.qvx",
                FilterIndex = 1,
                RestoreDirectory = true,
                AddExtension = true
            };

            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                path = saveFileDialog.FileName;
            } else {
                return false;
            }

            // The label starts at "Table 0/?" because the table count is known only once the
            // worker has the select statement.
            loading_ = new Form() {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.Fixed3D
            };

            loadingLabel_ = new Label() {
                Text = "Saving data, please wait...\r\n Table 0/?",
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(this.Font.FontFamily, 24)
            };

            loading_.Controls.Add(loadingLabel_);

            System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += new System.ComponentModel.DoWorkEventHandler(Bw_DoWork);
            bw.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(Bw_RunWorkerCompleted);
            
            // The worker starts before the loading window opens and receives the chosen path as
            // e.Argument.
            bw.RunWorkerAsync(path);

            // The select dialog stays hidden while the modal loading window blocks this method
            // until it closes.
            this.Hide();
            if(loading_.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                loading_.Dispose();
                loadingLabel_.Font.Dispose();
                return true;
            }
            else {
                // A manually closed loading window ends here. CancelAsync makes the worker stop
                // before its next table and makes the completed handler skip the window, and the
                // select dialog reappears.
                bw.CancelAsync();
                this.Show();
                return false;
            }
        }

        /// <summary>
        /// Runs when the worker finishes. A worker whose loading window was closed leaves the
        /// window alone; an error is shown and the dialog comes back, as after a cancelled save.
        /// </summary>
        void Bw_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            if (((System.ComponentModel.BackgroundWorker)sender).CancellationPending) return;
            if (e.Error != null) {
                ErrorDialog.showErrorDialog("GeoAnalytics Connector Error", e.Error);
            }
            // The DialogResult set here is the value ShowDialog returns in saveQvxFile.
            loading_.DialogResult = e.Error == null ? System.Windows.Forms.DialogResult.OK : System.Windows.Forms.DialogResult.Abort;
            loading_.Close();

        }

        private void Bw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {

            System.ComponentModel.BackgroundWorker worker = sender as System.ComponentModel.BackgroundWorker;

            // The field panel and the loading label belong to the UI thread, so they are used
            // through Invoke.
            Dictionary<string, string> selectStatement = (Dictionary<string, string>)Invoke(new Func<Dictionary<string, string>>(fieldsPanel_.getSelectStatement));

            string path = (string)e.Argument;


            // Each query runs through its own standalone server with this connection string.
            string connectString = "Server="+serverUrl_+";";


            bool isFirst = true;
            int i = 0;
            Invoke(new Action(() => loadingLabel_.Text = "Saving data, please wait...\r\n Query sent. Awaiting response."));
            // Enumeration order decides the file names. The first query goes to the chosen path,
            // and each later one to that path with "-" and its key inserted before the last four
            // characters.
            foreach (KeyValuePair<string, string> query in selectStatement) {
                // Closing the loading window cancels the tables not yet written.
                if (worker.CancellationPending) {
                    e.Cancel = true;
                    return;
                }
                i++;

                string pathToSave = "";
                if (isFirst) {
                    pathToSave = path;
                    isFirst = false;
                } else {
                    // "C:\data\out.qvx" with key "roads" gives "C:\data\out-roads.qvx"; the save
                    // dialog's AddExtension normally supplies the four-character ".qvx" ending.
                    pathToSave = path.Insert(path.Length - 4, "-" + query.Key);
                }

                runQuery(connectString, pathToSave, query.Value);
                // Invoke runs synchronously, so the label shows the current count, e.g. "Table
                // 3/5" after the third of five queries.
                Invoke(new Action(() => loadingLabel_.Text = "Saving data, please wait...\r\n Table " + i + "/" + selectStatement.Count));
            }
        }

        /// <summary>
        /// Runs one query in standalone mode on a new server instance and writes the QVX output to
        /// savePath. Exceptions are shown in a message box and not rethrown, so the worker's loop
        /// goes on to the next query.
        /// </summary>
        private void runQuery(string connectString, string savePath, string query) {

            try {

                QvLanvozaAnalyticsServer server = new QvLanvozaAnalyticsServer();
                // An empty parent and a named standalone pipe are passed, with the query text as
                // the statement to run.
                server.RunStandalone("", "StandalonePipe", connectString, savePath, query);
            }
            catch(Exception e) {
                MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
    }
}
