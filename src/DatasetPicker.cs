/*
 * Builds a two-column Windows Forms panel where the user chooses a dataset type for one operation
 * parameter and fills in that type's parameters. Row 0 holds the type combo box and row 1 the
 * dataset name. Rows from 2 onward hold one label and one control per parameter, and
 * updateCurrentParameters rebuilds them whenever the selected type changes. getParameters collects
 * the entered values and writes them to a per-type file in the temp folder. getStoredParameters
 * reads that file back, so a rebuilt panel shows the last values used. currentParams_ connects the
 * two by mapping each parameter name to its control.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using QlikView.Qvx.QvxLibrary;
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace JalviTo
{
    class DatasetPicker : TableLayoutPanel
    {   
        private string selectedDataset_;
        private Parameter operationParam_;
        /// <summary>
        /// Maps each dataset name to its display label and serves as the type combo's data source.
        /// </summary>
        private Dictionary<String, string> datasetTypes_;
        /// <summary>
        /// Forms part of the temp file name, so pickers with different counts keep separate stored
        /// values.
        /// </summary>
        private int datasetCount_;
        private Label datasetLabel_;
        private Label datasetNameLabel_;
        private TextBox datasetNameTextBox_;
        private ComboBox datasetCombo_;
        private Capabilities capabilities_;
        /// <summary>
        /// Holds only the controls of the type now shown and is cleared on every rebuild.
        /// </summary>
        private Dictionary<string, Control> currentParams_;

        public DatasetPicker(Capabilities capabilities, Parameter operationParam, int datasetCount)
        {
            capabilities_ = capabilities;
            operationParam_ = operationParam;
            datasetCount_ = datasetCount;

            datasetTypes_ = new Dictionary<string, string>();
            
            // Dictionary.Add throws if two data sources share a name.
            foreach (var dataset in capabilities_.dataSources)
            {
                datasetTypes_.Add(dataset.name, dataset.label);
            }

            // If operation is "optional", it's no longer mandatory to add a dataset to the operation.
            if (operationParam_.optional != null && operationParam_.optional.Equals("true") && !datasetTypes_.ContainsKey("NONE"))
            {
                datasetTypes_.Add("NONE", "None");
            }

            // Setting autoSize of the panel to true. This helps to use the space between panels.
            AutoSize = true;

            // Create currentParams to know what parameters the current dataset has.
            currentParams_ = new Dictionary<string, Control>();

            datasetNameLabel_ = new Label() { Text = "Dataset Name" };
            datasetNameLabel_.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            datasetNameTextBox_ = Utils.createTextBox();
            // Capitalises the operation parameter name as a default, so "INPUT" becomes "Input".
            // An empty name throws here.
            datasetNameTextBox_.Text = Char.ToUpper(operationParam_.name[0]) + operationParam_.name.Substring(1).ToLower();

            datasetLabel_ = new Label() { Text = "Dataset Type" };
            datasetLabel_.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            datasetCombo_ = new ComboBox();
            datasetCombo_.BeginUpdate();
            datasetCombo_.Width = 180;
            datasetCombo_.DropDownStyle = ComboBoxStyle.DropDownList;
            // Its own BindingContext lets the DataSource fill the items before the combo is placed
            // on a form.
            datasetCombo_.BindingContext = new BindingContext();
            // Binding a dictionary yields KeyValuePair items, so Value is the label shown and Key
            // is the name returned by SelectedValue.
            datasetCombo_.DataSource = new BindingSource(datasetTypes_, null);
            datasetCombo_.DisplayMember = "Value";
            datasetCombo_.ValueMember = "Key";
            // The handler is subscribed after DataSource is set, so the initial binding does not
            // run it. The constructor builds the first rows itself below.
            datasetCombo_.SelectedValueChanged += new EventHandler(comboBoxEventHandler);
            datasetCombo_.EndUpdate();

            this.Controls.Add(datasetLabel_, 0, 0);
            this.Controls.Add(datasetCombo_, 1, 0);
            this.Controls.Add(datasetNameLabel_, 0, 1);
            this.Controls.Add(datasetNameTextBox_, 1, 1);

            // First throws when there are no data sources and NONE was not added.
            updateCurrentParameters(datasetTypes_.First().Key);
        }

        /**
            Method that adds new rows in the panel if the current dataset-type has parameters.
            Each parameter is either a ComboBox or a TextBox.
        */ 
        public void updateCurrentParameters(string datasetType)
        {
            // Cleared first so the Add calls below do not collide with names left from the
            // previous type.
            currentParams_.Clear();
            // Layout is suspended while rows are removed and added, then done once by
            // ResumeLayout(true).
            this.SuspendLayout();
            reset();
            if (!datasetType.Equals("NONE"))
            {
                var parameterValues = getStoredParameters(datasetType);
                // The dataset is looked up by exact name. A name not among the data sources leaves
                // dataSet null, and the loop then throws.
                var dataSet = capabilities_.dataSources.Find(x => x.name == datasetType);
                for (int i = 0; i < dataSet.parameters.Count; i++)
                {
                    Parameter param = dataSet.parameters.ElementAt(i);
                    if (param.options != null && param.options.Count > 0)
                    {   // Options exist.
                        // Parameter i goes in row i + 2 because rows 0 and 1 hold the type and the
                        // name.
                        addComboBoxParam(param, i + 2, parameterValues);
                    
                    }
                    else
                    {   // Create TextBox-object.
                        
                        addTextBoxParam(param, i + 2, parameterValues);
                    }
                }
                // Add stored dataset name.
                try
                {
                    // A stored name replaces the constructed default, and with none stored the
                    // current text stays. For NONE this text is never touched.
                    datasetNameTextBox_.Text = parameterValues["name"];
                }
                catch (KeyNotFoundException) { }
            }
            this.ResumeLayout(true);
        }

        /** Method for adding textboxes to the dataset-picker pannel.
          * Similar to the textbox in addTextBoxParameter, but we name it in this function, as opposed
          * to reading from capabilities.
        */
        private void addCustomTextBoxParam(string paramName, string label, int position)
        {
            Label paramLabel = new Label();
            paramLabel.Text = label;
            paramLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            TextBox paramText = Utils.createTextBox();
           
            currentParams_.Add(paramName, paramText);
            this.Controls.Add(paramLabel, 0, position);
            this.Controls.Add(paramText, 1, position);
        }

        /**
         * Includes setting the text displayed on the textBox
        */ 
        private void addTextBoxParam(Parameter param, int position, Dictionary<string, string> parameterValues)
        {
            Label paramLabel = new Label();
            paramLabel.Text = param.label + Utils.checkIfAsterisk(param);
            paramLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            TextBox paramText = Utils.createTextBox();
            // The default is applied first so that a stored value, set next, takes precedence. A
            // missing stored key leaves the default in place.
            if (param.@default != null && param.@default.Length > 0)
            {
                paramText.Text = param.@default;
            }
            // Set text from stored parameters if it exists, and save to new parameter object.
            try
            {
                paramText.Text = parameterValues[param.name];
            }
            catch(KeyNotFoundException){}
           
            // Add throws if the type lists two parameters with the same name.
            currentParams_.Add(param.name, paramText);
            this.Controls.Add(paramLabel, 0, position);
            this.Controls.Add(paramText, 1, position);
        }

        /**
         * Includes setting the default selected item of the comboBoxes
         */ 
        private void addComboBoxParam(Parameter param, int position, Dictionary<string, string> parameterValues)
        {
            Label paramLabel = new Label();
            paramLabel.Text = param.label + Utils.checkIfAsterisk(param);
            paramLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            ComboBox paramCombo = new ComboBox();
            paramCombo.BeginUpdate();
            paramCombo.Width = 180;
            paramCombo.BindingContext = new BindingContext();
            paramCombo.DataSource = new BindingSource(param.options, null);
            paramCombo.DisplayMember = "Value";
            paramCombo.ValueMember = "Key";
            // "true" makes the combo editable, so the user may type a value outside the options.
            // Otherwise only listed options can be chosen.
            if (param.optionText != null && param.optionText.Equals("true"))
            {
                paramCombo.DropDownStyle = ComboBoxStyle.DropDown;
            } else
            {
                paramCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            }
            paramCombo.EndUpdate();
            // As with text boxes, a stored value overrides the default when present.
            if (param.@default != null && param.@default.Length > 0)
            {
                paramCombo.SelectedValue = param.@default;
            }
            // Set selected value from storage parameters if it exists, and save to new parameter object.
            try
            {
                paramCombo.SelectedValue = parameterValues[param.name];
            }
            catch (KeyNotFoundException) { }
            currentParams_.Add(param.name, paramCombo);
            this.Controls.Add(paramLabel, 0, position);
            this.Controls.Add(paramCombo, 1, position);
        }


        private void comboBoxEventHandler(object sender, EventArgs e)
        {
            ComboBox box = (ComboBox)sender;
            // SelectedValue is the Key of the chosen item, that is, the dataset name or NONE.
            string selectedValue = (string)box.SelectedValue;
            if (selectedValue.Equals("NONE"))
            {
                selectedDataset_ = "NONE";
            }
            else
            {
                // Find returns the dataset with this exact name, so selectedDataset_ ends up equal
                // to selectedValue.
                Dataset dataSet = capabilities_.dataSources.Find(x => x.name == selectedValue);
                selectedDataset_ = dataSet.name;
            }
            updateCurrentParameters(selectedDataset_);
        }

        // Remove all parameter controls added under the dataset combobox.
        private void reset()
        {
            var itemsToRemove = new List<Control>();

            foreach (Control control in Controls)
            {
                // Rows 0 and 1 hold the type and name controls and are kept.
                if (GetRow(control) <= 1)
                {
                    continue;
                }
                itemsToRemove.Add(control);
            }
            // Removal happens after the scan because removing while iterating Controls would alter
            // the collection being walked. Dispose releases each removed control.
            foreach (var control in itemsToRemove)
            {
                this.Controls.Remove(control);
                control.Dispose();
            }
        }

        /**
         * Method that generates a dictionary object for all the dataset-parameters that exist under one datasetPicker.
         * 
         */
        public Dictionary<string, string> getParameters()
        {
            // dataset_type and name are added before the parameters. A parameter with either name
            // therefore makes Add throw, and the catch below reports that as QVX_INVALID_FIELD.
            var parameters = new Dictionary<string, string>();
            string type = (string)datasetCombo_.SelectedValue;
            parameters.Add("dataset_type", type);
            parameters.Add("name", datasetNameTextBox_.Text);

            // Matched ignoring case. For NONE no dataset is found, but currentParams_ is then
            // empty, so the result is never used.
            var dataset = capabilities_.dataSources.Find(X => X.name.Equals(type, StringComparison.OrdinalIgnoreCase));
            foreach (KeyValuePair<string, Control> entry in currentParams_)
            {
                string key = entry.Key;
                string value = "";
                try
                {
                    if (entry.Value is ComboBox)
                    {
                        var currentParam = dataset.parameters.Find(X => X.name.Equals(key, StringComparison.OrdinalIgnoreCase));
                        // Options map key to label. If the visible text is one of the labels, the
                        // key is returned; otherwise the typed text is. With {"csv": "Comma
                        // separated"}, showing "Comma separated" gives "csv", while typing "tsv"
                        // gives "tsv".
                        if (currentParam.options.ContainsValue(((ComboBox)entry.Value).Text))
                        {
                            value = (string)((ComboBox)entry.Value).SelectedValue;
                        }
                        else
                        {
                            value = ((ComboBox)entry.Value).Text;
                        }
                    
                    }
                    else if (entry.Value is TextBox)
                    {
                        value = entry.Value.Text;
                    }
                    else
                    {
                        throw new QvxPleaseSendReplyException(QvxResult.QVX_INVALID_FIELD, "Unknown error.");
                    }

                    parameters.Add(key, value);

                }
                catch (Exception ex)
                {
                    // Any failure while reading a control, such as a parameter missing from the
                    // dataset, is rethrown as a reply exception with the original message
                    // appended.
                    throw new QvxPleaseSendReplyException(QvxResult.QVX_INVALID_FIELD, "Error when retrieving dataset parameters. Message: " + ex.Message);
                }
            }

            // Saved under the selected type, so the next rebuild for that type shows these values.
            storeParamters(type, parameters);
            return parameters;
        }

        /**
         * Method that returns the operation name, used in error handling if dataset-picker is not setup correctly.
         */
        public string getParamName()
        {
            return this.operationParam_.name;
        }

        /**
         *  Load stored parameters from temp-folder.
         */
        private Dictionary<string, string> getStoredParameters(string datasetType)
        {
            // For type "csv" and count 2 the file is <temp>/GA/csv2.tmp. A missing file or folder,
            // unreadable JSON or a null result all give an empty dictionary, so callers fall back
            // to defaults.
            string filename = System.IO.Path.GetTempPath() + "/GA/" + datasetType + datasetCount_ + ".tmp";
            Dictionary<string, string> parameterValues;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                parameterValues = serializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(filename))
                    ?? new Dictionary<string, string>();
            }
            catch (Exception)
            {
                parameterValues = new Dictionary<string, string>();
            }
            return parameterValues;
        }

        /**
         * Stores parameters in the corresponding folder in the temp directory.
         * It is stored as a Dictionary object.
         */ 
        private void storeParamters(string datasetType, Dictionary<string, string> parameterValues)
        {
            // Any failure, such as a missing GA folder, is ignored. Storing is best effort, and
            // getParameters still returns its values.
            try
            {
                string filename = System.IO.Path.GetTempPath() + "/GA/" + datasetType + datasetCount_ + ".tmp";
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                File.Delete(filename);
                File.WriteAllText(filename, serializer.Serialize(parameterValues));
            }
            catch (Exception) {}
        }
    }
}
