using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalviTo
{
    /// <summary>
    /// Dialog used for error display.
    /// </summary>
    static class ErrorDialog
    {
        /// <summary>
        /// Shows an error dialog.
        /// </summary>
        /// <param name="title">Title which is placed in the window title and the label.</param>
        /// <param name="errorMessage">Error message to show.</param>
        /// <param name="width">Width of the main container.</param>
        public static void showErrorDialog(string title, string errorMessage, int width)
        {
            // Builds a new modal dialog on every call. The form sizes itself to the flow
            // container, and the widest children (title and separator) are both set to the given
            // width, so that width sets the dialog width.
            Form dialog = new Form();
            dialog.Text = title;
            dialog.AutoSize = true;
            dialog.AutoSizeMode = AutoSizeMode.GrowAndShrink;   // Resize to fit content
            dialog.Padding = new Padding(0);
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.StartPosition = FormStartPosition.CenterScreen;

            Label titleLabel = new Label();
            titleLabel.Text = title;
            titleLabel.Width = width;
            titleLabel.TextAlign = ContentAlignment.MiddleCenter;

            Label textLabel = new Label();
            textLabel.Text = errorMessage;
            textLabel.AutoSize = true;
            textLabel.MaximumSize = new System.Drawing.Size(width, 0);    // Enable multi-lines with auto width
            textLabel.TextAlign = ContentAlignment.MiddleLeft;

            Button confirmButton = new Button();
            confirmButton.Text = "OK";
            confirmButton.AutoSize = true;
            confirmButton.DialogResult = DialogResult.OK;
            confirmButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            confirmButton.Click += (sender, e) => { dialog.Close(); };

            TableLayoutPanel buttonsPanel = new TableLayoutPanel();
            buttonsPanel.Margin = new Padding(0);
            buttonsPanel.AutoSize = true;
            buttonsPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonsPanel.Controls.Add(confirmButton);

            // The top-down flow stacks children in the order they are added: title, message,
            // separator, then the button row.
            FlowLayoutPanel container = new FlowLayoutPanel();
            container.Margin = new Padding(0);
            container.FlowDirection = FlowDirection.TopDown;
            container.AutoSize = true;
            container.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            container.Controls.Add(titleLabel);
            container.Controls.Add(textLabel);
            container.Controls.Add(separator(width));
            container.Controls.Add(buttonsPanel);

            dialog.Controls.Add(container);

            dialog.AcceptButton = confirmButton;       // OK on Enter button
            // The dialog is activated once shown so it comes to the front even when opened from a
            // host application.
            dialog.Shown += new EventHandler(dialogShown);
            dialog.ShowDialog();
            dialog.Dispose();
        }

        /// <summary>
        /// Shows an error dialog for a .NET exception.
        /// </summary>
        /// <param name="title">Title which is placed in the window title and the label.</param>
        /// <param name="ex">Exception used for setting the message and stack trace.</param>
        public static void showErrorDialog(string title, Exception ex)
        {
            // StackTrace is null for an exception that was never thrown. Concatenating null adds
            // nothing, so the box then holds only the header line.
            string errorMessage = ex.Message;
            string stackTrace = "Error occured\r\n" + ex.StackTrace;
            // This overload always uses the fixed 500-pixel width; the message-only overload takes
            // its width from the caller.
            int width = width_;

            Form dialog = new Form();
            dialog.Text = title;
            dialog.AutoSize = true;
            dialog.AutoSizeMode = AutoSizeMode.GrowAndShrink;   // Resize to fit content
            dialog.Padding = new Padding(0);
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.StartPosition = FormStartPosition.CenterScreen;

            Label titleLabel = new Label();
            titleLabel.Text = title;
            titleLabel.Width = width;
            titleLabel.TextAlign = ContentAlignment.MiddleCenter;

            Label textLabel = new Label();
            textLabel.Text = errorMessage;
            textLabel.AutoSize = true;
            textLabel.MaximumSize = new System.Drawing.Size(width, 0);    // Enable multi-lines with auto width
            textLabel.TextAlign = ContentAlignment.MiddleLeft;

            Button confirmButton = new Button();
            confirmButton.Text = "OK";
            confirmButton.AutoSize = true;
            confirmButton.DialogResult = DialogResult.OK;
            confirmButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            confirmButton.Click += (sender, e) => { dialog.Close(); };

            // Read-only, non-wrapping box with both scrollbars, so long trace lines scroll
            // sideways instead of wrapping. The white background replaces the grey a read-only
            // TextBox gets by default.
            TextBox stackField = new TextBox();
            stackField.Width = width;
            stackField.Height = 150;
            stackField.ReadOnly = true;
            stackField.BackColor = Color.White;
            stackField.Multiline = true;
            stackField.WordWrap = false;
            stackField.ScrollBars = ScrollBars.Both;    // Display scrollbars when needed
            stackField.Text = stackTrace;

            TableLayoutPanel buttonsPanel = new TableLayoutPanel();
            buttonsPanel.Margin = new Padding(0);
            buttonsPanel.AutoSize = true;
            buttonsPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonsPanel.Controls.Add(confirmButton);

            FlowLayoutPanel container = new FlowLayoutPanel();
            container.Margin = new Padding(0);
            container.FlowDirection = FlowDirection.TopDown;
            container.AutoSize = true;
            container.Controls.Add(titleLabel);
            container.Controls.Add(textLabel);
            container.Controls.Add(separator(width));
            container.Controls.Add(stackField);
            container.Controls.Add(buttonsPanel);

            dialog.Controls.Add(container);

            dialog.AcceptButton = confirmButton;       // OK on Enter button
            dialog.Shown += new EventHandler(dialogShown);
            dialog.ShowDialog();
            dialog.Dispose();
        }

        /// <summary>
        /// Steal the focus when the window was displayed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void dialogShown(object sender, EventArgs e)
        {
            ((Form)sender).Activate();
        }

        /// <summary>
        /// Returns a separator label.
        /// </summary>
        /// <param name="width">The width of the line.</param>
        /// <returns>A label with the separator layout.</returns>
        private static Label separator(int width)
        {
            // A textless label 2 pixels high with a 3D border renders as an etched horizontal line
            // across the given width.
            return new Label()
            {
                Text = null,
                BorderStyle = BorderStyle.Fixed3D,
                AutoSize = false,
                Width = width,
                Height = 2
            };
        }

        /// <summary>
        /// Used only by the exception overload.
        /// </summary>
        private static int width_ = 500; // Width of the the container.
    }
}
