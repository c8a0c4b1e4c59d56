/*
 * Builds the parameter form for one operation and remembers what the user entered, one temp file
 * per operation. updateCurrentParameters clears the old controls, then adds a label and text box
 * or combo box for each plain parameter into parametersTable_, and a labelled DatasetPicker for
 * each dataset parameter below that table. currentParameter_ and currentDatasetPickers_ track the
 * live controls. getParameters reads them back and writes the result to disk, and the next
 * updateCurrentParameters for the same operation loads it again to prefill the text boxes.
 */
using QlikView.Qvx.QvxLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace JalviTo
{
    /// <summary>
    /// The Panel which is being displayed when a certain Operation is selected.
    /// </summary>
    class ParameterPicker : TableLayoutPanel
    {
        /// <summary>
        /// Set once in the constructor and handed to every DatasetPicker this panel creates.
        /// </summary>
        private Capabilities capabilities_; // The capabilities object contianing operations and base parameters.
        /// <summary>
        /// Keyed by parameter name. Holds only TextBox or ComboBox controls, which are the only
        /// types getParameters can read.
        /// </summary>
        private Dictionary<string, Control> currentParameter_;  // The parameter addresses that are being used in the current view
        private List<DatasetPicker> currentDatasetPickers_;
        private TableLayoutPanel parametersTable_;
        private string currentOperationSelected_;

        /// <summary>
        /// Constructor.
        /// Initializes the DataPicker to the first operation in the Operations list 
        /// from the capabilities object.
        /// </summary>
        /// <param name="capabilities"></param>
        public ParameterPicker(Capabilities capabilities)
        {
            capabilities_ = capabilities;
            AutoSize = true;
            Margin = new Padding(0);
            currentParameter_ = new Dictionary<string, Control>();
            currentDatasetPickers_ = new List<DatasetPicker>();
            parametersTable_ = new TableLayoutPanel();
            parametersTable_.AutoSize = true;

            Label label = new Label
            {
                Text = "Parameters"
            };
            label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            label.AutoSize = true;
            Controls.Add(label);
            Controls.Add(parametersTable_);
            // ElementAt(0) throws if the capabilities list no operations, so at least one is
            // required.
            updateCurrentParameters(capabilities_.operations.ElementAt(0));
        }

        /// <summary>
        /// Updates the currentParameter_ address dictionary
        /// and the parameters panel in the view.
        /// </summary>
        /// <param name="op"></param>
        public void updateCurrentParameters(Operation op)
        {
            // Both lists are emptied before rebuilding, so pickers returned earlier by
            // getDatasetPickers no longer belong to the form.
            currentParameter_.Clear();
            currentDatasetPickers_.Clear();
            currentOperationSelected_ = op.name;
            SuspendLayout(); // Pauses the updating ui until called ResumeLayout
            reset();
            string normalizedOperationName = op.name.ToLower();
            // Lower-casing here and in storeParamters makes both use the same file. For example,
            // "Closest" maps to <temp>/GA/closest.tmp.
            Dictionary<string, string> parameterValues = getStoredParameters(normalizedOperationName);
            int position = 0;
            int datasetPosition = 0;
            // Plain parameters take consecutive rows in parametersTable_, while dataset parameters
            // get a 1-based count of their own. For [dataset, text, dataset, options], that gives
            // dataset 1, text at row 0, dataset 2 and the combo at row 1.
            foreach (Parameter param in op.parameters)
            {
                if (param.type.Equals("dataset", StringComparison.OrdinalIgnoreCase))
                {
                    datasetPosition++;
                    addDatasetParam(param, datasetPosition);
                }
                else
                {
                    if (param.options != null && param.options.Count > 0)
                    {
                        addComboBoxParam(param, position);
                    }
                    else
                    {
                        addParam(param, position, parameterValues);
                    }
                    position++;
                }
            }

            // Counts only plain parameters, so this label also appears when the operation has
            // dataset parameters but nothing else.
            if (position == 0)
            {
                Label noParams = new Label();
                noParams.Text = "No parameters needed for this operation.";
                noParams.Name = "noParametersLabel";
                noParams.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                noParams.AutoSize = true;
                parametersTable_.Controls.Add(noParams);
            }

            ResumeLayout(true);
        }

        private void addDatasetParam(Parameter param, int datasetCount)
        {
            DatasetPicker datasetPicker = new DatasetPicker(capabilities_, param, datasetCount);
            currentDatasetPickers_.Add(datasetPicker);
            Label label = new Label
            {
                Text = "Dataset | " + param.name + " - " + param.label
            };
            label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            label.AutoSize = true;
            label.Name = "datasetLabel";
            // The label and picker go on this panel itself, not on parametersTable_, so they sit
            // below the table. The "datasetLabel" name is what reset uses to find the label later.
            this.Controls.Add(label);
            this.Controls.Add(datasetPicker);
        }

        private void addParam(Parameter param, int position, Dictionary<string, string> parameterValues)
        {
            Label label = new Label
            {
                Text = param.label + Utils.checkIfAsterisk(param)
            };
            label.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            TextBox textBox = Utils.createTextBox();


            if (param.@default != null && param.@default.Length > 0)
            {
                if (param.options != null && param.options.Count > 0)
                {
                    textBox.Text = param.options[param.@default];
                }
                else
                {
                    textBox.Text = param.@default;
                }
            }

            // A stored value for this name overrides the default. A missing key leaves the default
            // in place.
            try
            {
                textBox.Text = parameterValues[param.name];
            }
            catch (KeyNotFoundException) { }

            // Add throws if two parameters share a name, so names must be unique within an
            // operation.
            currentParameter_.Add(param.name, textBox);
            parametersTable_.Controls.Add(label, 0, position);
            parametersTable_.Controls.Add(textBox, 1, position);
        }

        private void addComboBoxParam(Parameter param, int position)
        {
            Label label = new Label();
            label.Text = param.label + Utils.checkIfAsterisk(param);
            label.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            ComboBox comboBox = new ComboBox();
            comboBox.BeginUpdate();
            comboBox.Width = 180;
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // A separate BindingContext gives each combo its own current item, even when it is
            // bound to the same options dictionary as another control.
            comboBox.BindingContext = new BindingContext();
            // Binding over the options dictionary lists KeyValuePair items. Users see the Value,
            // and SelectedValue returns the Key, which is what getParameters sends.
            comboBox.DataSource = new BindingSource(param.options, null);
            comboBox.DisplayMember = "Value";
            comboBox.ValueMember = "Key";
            comboBox.EndUpdate();

            if (param.@default != null && param.@default.Length > 0)
            {
                comboBox.SelectedValue = param.@default;
            }

            currentParameter_.Add(param.name, comboBox);
            parametersTable_.Controls.Add(label, 0, position);
            parametersTable_.Controls.Add(comboBox, 1, position);
        }

        /// <summary>
        /// Private method for resetting the container to display the new operations parameters
        /// </summary>
        private void reset()
        {
            // Iterates over a copied list because disposing a control also removes it from its
            // parent's collection.
            foreach (Control control in parametersTable_.Controls.Cast<Control>().ToList())
            {
                control.Dispose();
            }
            parametersTable_.Controls.Clear();
            parametersTable_.Refresh();

            // Find returns an array, so controls can be removed while looping over it.
            foreach (var control in Controls.Find("datasetLabel", true))
            {
                Controls.Remove(control);
                control.Dispose();
            }

            while (Controls.OfType<DatasetPicker>().Count() > 0)
            {
                foreach (var control in Controls.OfType<DatasetPicker>())
                {
                    Controls.Remove(control);
                    control.Dispose();
                };
            }

            this.Refresh();
        }

        /// <summary>
        /// Gets the parameters included in this tables view.
        /// </summary>
        /// <returns>The operation name and the parameter values, keyed by parameter name.</returns>
        public Dictionary<string, string> getParameters()
        {
            Dictionary<string, string> paramPackage = new Dictionary<string, string>();
            // Comes first in the dictionary. Because Add rejects duplicate keys, no parameter or
            // dataset may be named "operation".
            paramPackage.Add("operation", currentOperationSelected_);

            foreach (DatasetPicker datasetPicker in currentDatasetPickers_)
            {
                // Only the picker's "name" entry goes in here. The full picker settings come from
                // getDatasetParameters.
                paramPackage.Add(datasetPicker.getParamName(), datasetPicker.getParameters()["name"]);
            }

            foreach (KeyValuePair<string, Control> param in currentParameter_)
            {
                if (param.Value is ComboBox)
                {
                    // This is the key of the selected option, or null when nothing is selected.
                    paramPackage.Add(param.Key, (string)((ComboBox)param.Value).SelectedValue);
                }
                else if (param.Value is TextBox)
                {
                    paramPackage.Add(param.Key, param.Value.Text);
                }
                else
                {
                    throw new QvxPleaseSendReplyException(QvxResult.QVX_UNKNOWN_ERROR, "Unknown error.");
                }
            }

            // Reading the parameters also saves them, so the next time this operation is shown,
            // its text boxes are prefilled with these values.
            storeParamters(paramPackage);

            return paramPackage;
        }

        public Dictionary<string, Dictionary<string, string>> getDatasetParameters()
        {
            Dictionary<string, Dictionary<string, string>> datasetPackage = new Dictionary<string, Dictionary<string, string>>();

            foreach (DatasetPicker datasetPicker in currentDatasetPickers_)
            {
                datasetPackage.Add(datasetPicker.getParamName(), datasetPicker.getParameters());
            }

            return datasetPackage;
        }

        public List<DatasetPicker> getDatasetPickers()
        {
            // Returns the live list rather than a copy, and it is cleared on the next
            // updateCurrentParameters call.
            return currentDatasetPickers_;
        }

        private Dictionary<string, string> getStoredParameters(string operation)
        {
            string homePath = Path.GetTempPath();
            string filePath = homePath + "/GA/" + operation + ".tmp";
            Dictionary<string, string> deserializedParameterValues;
            // A missing file, unreadable file or invalid JSON all produce an empty dictionary, so
            // the caller always gets a non-null result.
            try
            {
                // Get the stored parameters if any
                var serializer = new JavaScriptSerializer();

                using (StreamReader reader = new StreamReader(File.OpenRead(filePath)))
                {
                    deserializedParameterValues = serializer.Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
                }

                // This covers files whose JSON content is null.
                if (deserializedParameterValues == null)
                {
                    deserializedParameterValues = new Dictionary<string, string>();
                }
            }
            catch (Exception)
            {
                deserializedParameterValues = new Dictionary<string, string>();
            }

            return deserializedParameterValues;
        }

        private void storeParamters(Dictionary<string, string> parameterValues)
        {
            try
            {
                string homePath = Path.GetTempPath();
                string filePath = homePath + "/GA/" + currentOperationSelected_.ToLower() + ".tmp";

                var serializer = new JavaScriptSerializer();

                // The directory is created before writing, so the first save works even when the
                // GA folder does not yet exist.
                Directory.CreateDirectory(homePath + "/GA/");

                // OpenWrite does not truncate an existing file, so the old file is deleted first.
                // Otherwise a shorter JSON string would leave stale bytes at the end.
                File.Delete(filePath);

                using (StreamWriter writer = new StreamWriter(File.OpenWrite(filePath)))
                {
                    // Every entry is saved, including "operation" and the dataset names. Any write
                    // failure is swallowed, so only the prefill is lost.
                    writer.Write(serializer.Serialize(parameterValues));
                }
            }
            catch (Exception) { }
        }
    }
}
