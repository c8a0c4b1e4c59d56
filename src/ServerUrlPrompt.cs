using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalviTo
{
    /// <summary>
    /// Modal server chooser. OK stays disabled until Test Connection succeeds for the current
    /// choice, and any change to the selection or the URL text disables it again.
    /// </summary>
    class ServerUrlPrompt
    {
        /// <summary>
        /// Read once per process from the application config; null when the key is absent. A
        /// non-empty value adds a fourth "GeoAnalytics Plus" choice and makes it the default.
        /// </summary>
        private static string LOCAL_SERVER_PATH = System.Configuration.ConfigurationManager.AppSettings["localServerInstallationPath"];
        private int width_;                 // Width of textbox and error label
        private string defaultUrl_;         // Default server
        private string cloudUrl_;
        private Label errorLabel_;          // Label which displays the errors
        private Form prompt_;               // Main form
        private Button testButton_;         // Button which tests the connection
        private Button confirmButton_;      // Button which confirms the textbox value as the server

        /// <summary>
        /// Constructor.
        /// </summary>
        public ServerUrlPrompt()
        {
            width_ = 360;
            defaultUrl_ = Utils.SERVER_URL;
            cloudUrl_ = Utils.CLOUD_SERVER_URL;
        }

        /// <summary>
        /// Initializes the prompt form.
        /// </summary>
        /// <param name="text">Label of the prompt form.</param>
        /// <returns>The prompt form.</returns>
        private Form getPrompt(string text)
        {
            return new Form()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, // Resize to fit content
                FormBorderStyle = FormBorderStyle.FixedDialog,
                Text = text,
                StartPosition = FormStartPosition.CenterScreen
            };
        }

        /// <summary>
        /// Initializes the main panel.
        /// </summary>
        /// <returns>The main panel.</returns>
        private TableLayoutPanel getPanel()
        {
            return new TableLayoutPanel()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
            };
        }

        /// <summary>
        /// Initializes the error label.
        /// </summary>
        /// <returns>The error label.</returns>
        private Label getErrorLabel()
        {
            return new Label()
            {
                AutoSize = true,
                MaximumSize = new Size(width_, Int32.MaxValue), // Enable multi-lines with auto width
                TextAlign = ContentAlignment.BottomLeft,
                Text = ""
            };
        }

        /// <summary>
        /// Shows the prompt with cancel, test and confirm buttons.
        /// </summary>
        /// <returns>The server url if the test was successful, null if the cancel button was pressed.</returns>
        public string showPrompt()
        {
            prompt_ = getPrompt("Enter Server URL");
            TableLayoutPanel panel = getPanel();


            Label serverUrlLabel = new Label()
            {
                Text = "Server URL",
                AutoSize = true,
                Anchor = AnchorStyles.Left
            };

            string connectorVersion = System.Configuration.ConfigurationManager.AppSettings["geoConnectorVersion"];
            Label connectorVersionLabel = new Label()
            {
                Text = "Version: " + connectorVersion,
                AutoSize = true,
                Anchor = AnchorStyles.Right
            };

            // Shrinks the version text to 6 points, keeping the family, style and unit of the
            // label's default font.
            connectorVersionLabel.Font = new Font(connectorVersionLabel.Font.Name, 6, connectorVersionLabel.Font.Style, connectorVersionLabel.Font.Unit);

            // Hovering over the version shows the configuration summary from Utils.getConfigInfo.
            ToolTip connectorVersionToolTip = new ToolTip();
            connectorVersionToolTip.SetToolTip(connectorVersionLabel, Utils.getConfigInfo());
            
            TextBox serverUrlTextBox = new TextBox()
            {
                Width = width_,
                Text = defaultUrl_
            };
            serverUrlTextBox.TextChanged += new EventHandler(ServerUrlTextBox_TextChanged);

            errorLabel_ = getErrorLabel();

            ComboBox selectConnections = new ComboBox()
            {
                Width = width_
            };

            // Item indices carry meaning in the test and return logic: 0 Auto, 1 Cloud, 2 Custom
            // (typed URL), 3 the local server. Index 3 exists only when LOCAL_SERVER_PATH is set.
            selectConnections.Items.Add("Auto");
            selectConnections.Items.Add("Cloud");
            selectConnections.Items.Add("Custom");

            // The URL box is shown only for Custom. This handler touches confirmButton_, so no
            // selection may be set before that button is created below; the first selection is
            // made near the end of this method.
            selectConnections.SelectedIndexChanged += new EventHandler((sender, e) =>
            {
                serverUrlTextBox.Visible = selectConnections.SelectedIndex == 2;
                confirmButton_.Enabled = false;
            });

            // Only the selector is disabled; its default selection still decides what Test
            // Connection checks.
            if (Utils.DISABLE_SERVER_SELECTION)
            {
                selectConnections.Enabled = false;
            }


            confirmButton_ = new Button()
            {
                Text = "OK",
                AutoSize = true,
                DialogResult = DialogResult.OK
            };
            confirmButton_.Enabled = false;
            confirmButton_.Click += new EventHandler((sender, e) => { prompt_.Close(); });
            // Enter confirms while OK is enabled, after a successful test, and runs the test
            // otherwise.
            confirmButton_.EnabledChanged += new EventHandler((sender, e) => { prompt_.AcceptButton = confirmButton_.Enabled ? confirmButton_ : testButton_; });

            testButton_ = new Button()
            {
                Text = "Test Connection",
                AutoSize = true,
            };
            testButton_.Enabled = true;
            testButton_.Click += new EventHandler((sender, e) =>
            {
                string serverToTest = serverUrlTextBox.Text;

                // Maps the selection to the value passed to Utils.testUrl; Custom (index 2) keeps
                // the typed text.
                if (selectConnections.SelectedIndex == 3)
                {
                    serverToTest = "local";
                }

                if (selectConnections.SelectedIndex == 0)
                {
                    serverToTest = defaultUrl_;
                }

                if (selectConnections.SelectedIndex == 1)
                {
                    serverToTest = cloudUrl_;
                }


                string result = Utils.testUrl(serverToTest);
                // Only the exact string "OK" counts as success. Any other result is shown verbatim
                // in the error label and keeps OK disabled.
                if (result.Equals("OK"))
                {
                    confirmButton_.Enabled = true;
                }
                else
                {
                    confirmButton_.Enabled = false;
                }
                errorLabel_.Text = result;
            });

            Button cancelButton = new Button()
            {
                Text = "Cancel",
                AutoSize = true,
            };
            cancelButton.Click += new EventHandler((sender, e) => { prompt_.Close(); });

            TableLayoutPanel buttonsPanel = new TableLayoutPanel()
            {
                AutoSize = true,
            };
            buttonsPanel.Controls.Add(testButton_, 0, 0);
            buttonsPanel.Controls.Add(cancelButton, 1, 0);
            buttonsPanel.Controls.Add(confirmButton_, 2, 0);
            buttonsPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            TableLayoutPanel labelPanel = new TableLayoutPanel()
            {
                AutoSize = false,
                Size = new Size(350, 20)
            };

            labelPanel.Controls.Add(serverUrlLabel, 0, 0);
            labelPanel.Controls.Add(connectorVersionLabel, 1, 0);
      

            panel.Controls.Add(labelPanel);

            // Setting SelectedIndex raises SelectedIndexChanged, which already sets the URL box
            // visibility and disables OK.
            if (LOCAL_SERVER_PATH != null && LOCAL_SERVER_PATH != "")
            {
                selectConnections.Items.Add("GeoAnalytics Plus");
                selectConnections.SelectedIndex = 3;
                serverUrlTextBox.Visible = false;
            } else
            {
                selectConnections.SelectedIndex = 0;
            }

            panel.Controls.Add(selectConnections);


            panel.Controls.Add(serverUrlTextBox);
            panel.Controls.Add(errorLabel_);
            panel.Controls.Add(buttonsPanel);

            prompt_.Controls.Add(panel);

            // Until a test succeeds, Enter runs the test.
            prompt_.AcceptButton = testButton_;         // Confirm on Enter
            prompt_.CancelButton = cancelButton;        // Close form on ESC
            prompt_.Shown += new EventHandler(promptShown);
            // Returns a selector token ("local", "Auto", "Cloud") or the typed URL. With server
            // selection disabled it always returns Utils.SERVER_URL. Any close other than OK,
            // including Cancel, ESC or the close box, returns null. The form, the tooltip and the
            // small font are released once the answer is read.
            prompt_.Disposed += (sender, e) => { connectorVersionToolTip.Dispose(); connectorVersionLabel.Font.Dispose(); };
            using (prompt_)
            if (prompt_.ShowDialog() == DialogResult.OK)
            {
                if (Utils.DISABLE_SERVER_SELECTION)
                {
                    return Utils.SERVER_URL;
                } else
                {
                    if (selectConnections.SelectedIndex == 3)
                    {
                        return "local";
                    }

                    if (selectConnections.SelectedIndex == 0)
                    {
                        return "Auto";
                    }

                    if (selectConnections.SelectedIndex == 1)
                    {
                        return "Cloud";
                    } else
                    {
                        return serverUrlTextBox.Text;
                    }
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Event handler for the server url text box.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event args.</param>
        private void ServerUrlTextBox_TextChanged(object sender, EventArgs e)
        {
            // Editing the URL invalidates the last test result.
            errorLabel_.Text = "";
            confirmButton_.Enabled = false;
        }

        /// <summary>
        /// Event handler for when the form is shown.
        /// Used for stealing the focus from our host application so that the window shows up on top of everything.
        /// </summary>
        /// <param name="sender">This will be the Form.</param>
        /// <param name="e">Just event args.</param>
        private void promptShown(object sender, EventArgs e)
        {
            prompt_.Activate();
        }
    }
}
