using QlikView.Qvx.QvxLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace JalviTo
{
    class TableField
    {
        public string type { get; set; }
        public string name { get; set; }
        public string alias { get; set; }
        public bool checkbox { get; set; }
    }

    /// <summary>
    /// Panel which contains selectors for a Parameter which is of type dataset
    /// </summary>
    class SelectParametersPanel : TableLayoutPanel
    {
        private ParameterPicker parametersPicker_; // Holds the TableLayoutPanel for selecting the parameters of the selected operation.
        private ComboBox operations_; // Holds the combobox which displays the operations

        /// <summary>
        /// Places the operation selector above a ParameterPicker. The picker already shows the
        /// first operation, which matches the combo's initial selection.
        /// </summary>
        public SelectParametersPanel(string serverUrl, Capabilities capabilities)
        {
            parametersPicker_ = new ParameterPicker(capabilities);

            AutoSize = true;

            Label label = new Label
            {
                Text = "Choose Operation"
            };
            label.TextAlign = System.Drawing.ContentAlignment.MiddleRight;


            operations_ = getOperationComboBox(capabilities.operations);

            LinkLabel linkLabel = new LinkLabel();
            linkLabel.Text = "Help";
            LinkLabel.Link link = new LinkLabel.Link();
            linkLabel.LinkClicked +=
                new LinkLabelLinkClickedEventHandler(helpLabel_LinkClicked);

            TableLayoutPanel operationsHolder = new TableLayoutPanel();
            operationsHolder.Controls.Add(label, 0, 1);
            operationsHolder.Controls.Add(operations_, 1, 1);
            operationsHolder.Controls.Add(linkLabel, 2, 1);
            operationsHolder.AutoSize = true;

            TableLayoutPanel tableLayoutPanel = new TableLayoutPanel();
            tableLayoutPanel.Controls.Add(operationsHolder);
            tableLayoutPanel.Controls.Add(parametersPicker_);
            tableLayoutPanel.AutoSize = true;

            this.Controls.Add(tableLayoutPanel);
        }

        /// <summary>
        /// Event which proccesses with updating the parameters table when a new Operation has been 
        /// selected from the combobox
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void comboBoxEventHandler(object sender, EventArgs e)
        {
            // SelectedItem is one of the Operation objects from capabilities.operations, because
            // that list is the combo's DataSource.
            if (sender is ComboBox)
            {
                ComboBox source = (ComboBox)sender;
                Operation op = (Operation)source.SelectedItem;
                SuspendLayout();
                parametersPicker_.updateCurrentParameters(op);
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// Get's the combobox containing the operations dataSource. 
        /// </summary>
        /// <param name="dataSource"></param>
        /// <returns></returns>
        private ComboBox getOperationComboBox(List<Operation> dataSource)
        {
            ComboBox box = new ComboBox();
            box.BeginUpdate();
            box.Width = 180;
            // DataSource is set before the handler is attached, so the initial binding does not
            // rebuild the parameter fields.
            box.DataSource = dataSource;
            // "name" must match the Operation member name; it is used both for display and as
            // SelectedValue.
            box.DisplayMember = "name";
            box.ValueMember = "name";
            box.DropDownStyle = ComboBoxStyle.DropDownList;

            box.SelectedValueChanged += new EventHandler(comboBoxEventHandler);
            box.EndUpdate();
            return box;
        }


        /// <summary>
        /// Gets the parameter values entered for the selected operation.
        /// </summary>
        /// <returns>A Dictionary in which contains the keys to be mapped with the parameter values.</returns>
        public Dictionary<string, string> getParameters()
        {
            // Calling this also persists the values for the operation; see
            // ParameterPicker.getParameters.
            return parametersPicker_.getParameters();
        }

        public Dictionary<string, Dictionary<string, string>> getDatasetParameters()
        {
            return parametersPicker_.getDatasetParameters();
        }

        private void helpLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://help.qlik.com/en-US/geoanalytics/Subsystems/GeoConnector/Content/connector/connector-geoanalytics_reference-Operation.htm");
        }

        /// <summary>
        /// Rebuilds the fields for the selected operation, discarding unsaved edits and reloading
        /// defaults and stored values.
        /// </summary>
        internal void clear()
        {
            Operation op = (Operation)operations_.SelectedItem;
            SuspendLayout();
            parametersPicker_.updateCurrentParameters(op);
            ResumeLayout(true);
        }
    }
}
