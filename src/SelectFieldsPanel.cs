/*
 * Builds a Windows Forms panel where the user chooses, for each result table, which fields to
 * include and what to rename them, while a preview shows the load script that this selection
 * produces. The constructor sends an evaluate request built by SelectStatement and keeps the
 * reader it returns. That reader's tables seed one list of TableField rows per table name. The
 * table list box decides which of those lists the grid is bound to, so grid edits and the Select
 * All and Select None buttons all change the same TableField objects. After each change,
 * dataGridChanged rebuilds the script from every list plus the reader's script, mode and table
 * definitions, and getSelectScript and getSelectStatement hand the results to the caller.
 */
using System;
using System.Web;
using System.Windows.Forms;
using System.Collections.Generic;
using QlikView.Qvx.QvxLibrary;
using System.Linq;
using System.Drawing;

namespace JalviTo
{
	// Creates the  QlikView data connector configuration UI
	class SelectFieldsPanel : System.Windows.Forms.FlowLayoutPanel
	{
        /// <summary>
        /// Last script built by dataGridChanged. init fills it before the constructor returns, and
        /// it holds empty text when the main table has no checked field.
        /// </summary>
        string generatedScript_ = "";
        List<QvxTable> tableList_;
        /// <summary>
        /// Maps each table name to the TableField rows shown in the grid. The grid is bound to
        /// these same lists, so its edits land here. SelectStatement treats the first entry as the
        /// main table and the others as sub-selects.
        /// </summary>
        Dictionary<string, List<TableField>> dataSource_;
        ListBox tables_;
        DataGridView fields_;
        TextBox scriptPreview_;
        SelectStatement selectStatement_;
        /// <summary>
        /// Reader returned by the evaluate request. Its script, script mode and table definitions
        /// are read again on every regeneration.
        /// </summary>
        CsvStreamReader csr_;

        public SelectFieldsPanel(Dictionary<string, string> parameters, Dictionary<string, Dictionary<string, string>> datasetParameters, string serverUrl)
        {
            selectStatement_ = new SelectStatement(parameters, datasetParameters);
            // The request has to finish here, because init reads the tables and the script mode
            // from its result.
            csr_ = Utils.executeRequest(serverUrl, selectStatement_.createEvalStatement(), "evaluate", false);

            init(serverUrl);
        }

        void init(string serverUrl)
        {
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;            
            this.FlowDirection = FlowDirection.TopDown;


            //First request build and populate the possible data
            tableList_ = csr_.getTables();
            // Every field starts checked with no alias, so the first preview uses SELECT * for
            // every table.
            dataSource_ = getDataSource(tableList_);

            //Create all the controls
            System.Windows.Forms.Label tablesLabel = new System.Windows.Forms.Label() { Text = "Tables" };
            tables_ = new ListBox();
            tables_.DataSource = tableList_;
            tables_.DisplayMember = "tableName";
            tables_.Width = 100;
            // The handler rebinds the grid to the chosen table's rows each time the list box
            // selection changes.
            tables_.SelectedValueChanged += new EventHandler(selectedTableChanged);

            System.Windows.Forms.Label fieldLabel = new System.Windows.Forms.Label() { Text = "Fields" };
            fields_ = getDataGrid();
            fields_.BindingContext = new BindingContext();

            System.Windows.Forms.Label previewLabel = new System.Windows.Forms.Label() { Text = "Script Preview" };
            // This has to come after tables_ is created, because the preview copies the list box's
            // background colour.
            scriptPreview_ = createScriptPreviewField();

            System.Windows.Forms.Button selectAllButton = new System.Windows.Forms.Button() { Text = "Select All", Anchor = AnchorStyles.Right };
            selectAllButton.Click += new EventHandler(onSelectAllButtonClicked);
            System.Windows.Forms.Button selectNoneButton = new System.Windows.Forms.Button() { Text = "Select None", Anchor = AnchorStyles.Right };
            selectNoneButton.Click += new System.EventHandler(onSelectNoneButtonClicked);

            //Formatting and layout stuff
            FlowLayoutPanel tablesColumn = new FlowLayoutPanel()
            {
                FlowDirection = FlowDirection.TopDown,
                Margin = new Padding(0, 0, 0, 0),
                Padding = new Padding(0, 0, 0, 0),
                AutoSize = true,
                WrapContents = false
            };
            tablesColumn.Controls.Add(tablesLabel);
            tablesColumn.Controls.Add(tables_);
            tablesColumn.Controls.Add(selectAllButton);
            tablesColumn.Controls.Add(selectNoneButton);

            FlowLayoutPanel fieldDescriptionAndField = new FlowLayoutPanel()
            {
                FlowDirection = FlowDirection.TopDown,
                Margin = new Padding(0, 0, 0, 0),
                Padding = new Padding(0, 0, 0, 0),
                AutoSize = true
            };
            fieldDescriptionAndField.Controls.Add(fieldLabel);
            fieldDescriptionAndField.Controls.Add(fields_);

            FlowLayoutPanel tablesAndFieldsRow = new FlowLayoutPanel()
            {
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0, 0, 0, 0),
                Padding = new Padding(0, 0, 0, 0),
                AutoSize = true
            };
            tablesAndFieldsRow.Controls.Add(tablesColumn);
            tablesAndFieldsRow.Controls.Add(fieldDescriptionAndField);

            //When in REPLACE mode for a script we should not modify it at all.
            if (!csr_.getScriptMode().Equals("REPLACE", StringComparison.OrdinalIgnoreCase))
            {
                this.Controls.Add(tablesAndFieldsRow);
            }
            this.Controls.Add(previewLabel);
            // The preview gets its first text from the dataGridChanged call below, which ignores
            // both of its arguments.
            this.Controls.Add(scriptPreview_);

            //First time preview is set (for REPLACE mode the entire script)
            dataGridChanged(scriptPreview_, null);
        }

        void onSelectNoneButtonClicked(object sender, System.EventArgs e)
        {
            
            this.SuspendLayout();

            // Invalidate marks the grid for a repaint, so it redraws showing the flags set below.
            fields_.Invalidate();

            // Only the rows of the table selected in the list box change, and the other tables
            // keep their checks.
            List<TableField> selectedTableFields = dataSource_[((QvxTable)tables_.SelectedItem).TableName];

            //Deselect all the fields of the currently selected table
            foreach (TableField tableField in selectedTableFields)
            {
                tableField.checkbox = false;
            }

            // Setting the flags on the objects goes around the grid, so no CellValueChanged is
            // raised and the script has to be rebuilt here.
            dataGridChanged(null, null);

            this.ResumeLayout(true);
        }

        void onSelectAllButtonClicked(object sender, System.EventArgs e)
        {
            this.SuspendLayout();

            fields_.Invalidate();
           
            //Select all the fields of the currently selected table
            List<TableField> selectedTableFields = dataSource_[((QvxTable)tables_.SelectedItem).TableName];

            foreach (TableField tableField in selectedTableFields)
            {
                // Same path as Select None but checks every field, so with no aliases that table
                // goes back to SELECT *.
                tableField.checkbox = true;
            }

            dataGridChanged(null, null);
            this.ResumeLayout(true);
        }

        void selectedTableChanged(object sender, System.EventArgs e)
        {
            this.SuspendLayout();

            ListBox sendingTables = (ListBox)sender;
            QvxTable table = (QvxTable)sendingTables.SelectedItem;
            // Binding the grid to the stored list rather than a copy keeps checks and aliases
            // edited there when the user switches to another table and back.
            fields_.DataSource = dataSource_[table.TableName];

            this.ResumeLayout(true);
        }

        Dictionary<string, List<TableField>> getDataSource(List<QvxTable> tableList)
        {
            Dictionary<string, List<TableField>> dict = new Dictionary<string, List<TableField>>();
            foreach (QvxTable qvxTable in tableList)
            {
                List<TableField> tableFieldList = new List<TableField>();
                // Fields keep the order of the QvxTable. That order becomes the row order in the
                // grid and the column order in the generated selects.
                for (int i = 0; i < qvxTable.Fields.Length; i++)
                {
                    TableField tableFieldItem = new TableField();
                    tableFieldItem.alias = "";
                    tableFieldItem.checkbox = true;
                    tableFieldItem.name = qvxTable.Fields[i].FieldName;
                    tableFieldItem.type = qlikTypeToString(qvxTable.Fields[i].Type);
                    tableFieldList.Add(tableFieldItem);
                }
                // Add throws ArgumentException if two tables share a name.
                dict.Add(qvxTable.TableName, tableFieldList);
            }
            return dict;
        }

        /// <summary>
        /// Only used for the text of the Type column. QVX_TEXT and any type not listed both show as
        /// Text.
        /// </summary>
        string qlikTypeToString(QvxFieldType qvType)
        {
            switch (qvType)
            {
                case QvxFieldType.QVX_SIGNED_INTEGER:
                    return "Integer";
                case QvxFieldType.QVX_DOUBLE:
                    return "Number";
                case QvxFieldType.QVX_TEXT:
                    return "Text";
                default:
                    return "Text";
            }
        }

        /// <summary>
        /// Creates and configures the data view grid. Uses DataBinding to get values from the csv file to the table
        /// </summary>
        /// <returns></returns>
        DataGridView getDataGrid()
        {
            DataGridView dg = new DataGridView();
            dg.RowHeadersVisible = false;
            dg.AllowUserToDeleteRows = false;
            dg.AllowUserToResizeColumns = false;
            dg.AllowUserToAddRows = false;
            dg.AllowUserToResizeRows = false;
            dg.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            dg.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dg.MultiSelect = false;
            dg.BorderStyle = BorderStyle.None;
            dg.BackgroundColor = SystemColors.Control;
            dg.AutoSize = true;
            // Caps auto-sizing at 492 by 304 pixels, and any rows beyond that are reached with the
            // vertical scroll bar.
            dg.MaximumSize = new Size(492, 304);

            dg.DefaultCellStyle.SelectionBackColor = Color.White;
            dg.DefaultCellStyle.SelectionForeColor = Color.Black;
            // Each committed cell edit rebuilds the preview through dataGridChanged.
            dg.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(dataGridChanged);
            dg.ScrollBars = ScrollBars.Vertical;

            //Add checkbox row
            System.Windows.Forms.DataGridViewCheckBoxCell checkCellTemplate = new System.Windows.Forms.DataGridViewCheckBoxCell();
            // DataPropertyName binds each column to the TableField member of the same name:
            // checkbox, name, alias and type.
            System.Windows.Forms.DataGridViewCheckBoxColumn checkBoxColumn = new System.Windows.Forms.DataGridViewCheckBoxColumn()
            {
                CellTemplate = checkCellTemplate,
                DisplayIndex = 0,
                Name = "checkbox",
                HeaderText = "Incl.",
                DataPropertyName = "checkbox",
                Width = 50,
            };

            //Add name row
            System.Windows.Forms.DataGridViewCell nameCellTemplate = new System.Windows.Forms.DataGridViewTextBoxCell();            
            // Name is read-only, so the grid cannot change the source field name that the
            // generated select and tags refer to.
            System.Windows.Forms.DataGridViewTextBoxColumn nameColumn = new System.Windows.Forms.DataGridViewTextBoxColumn()
            {
                CellTemplate = nameCellTemplate,
                ReadOnly = true,
                DisplayIndex = 1,
                Name = "name",
                HeaderText = "Name",
                DataPropertyName = "name",
                Width = 195,
            };

            //Add alias row
            System.Windows.Forms.DataGridViewCell valueCellTemplate = new System.Windows.Forms.DataGridViewTextBoxCell();
            // A non-empty alias turns off SELECT * for that table and renames the field in the
            // select and in its tag statements.
            System.Windows.Forms.DataGridViewTextBoxColumn aliasColumn = new System.Windows.Forms.DataGridViewTextBoxColumn()
            {
                CellTemplate = valueCellTemplate,
                DisplayIndex = 2,
                Name = "alias",
                HeaderText = "Alias",
                DataPropertyName = "alias",
                Width = 195,
            };

            //Add Type row
            System.Windows.Forms.DataGridViewCell typeCellTemplate = new System.Windows.Forms.DataGridViewTextBoxCell();
            System.Windows.Forms.DataGridViewTextBoxColumn typeColumn = new System.Windows.Forms.DataGridViewTextBoxColumn()
            {
                CellTemplate = typeCellTemplate,
                DisplayIndex = 3,
                Name = "type",
                HeaderText = "Type",
                DataPropertyName = "type",
                Width = 50,
            };

            dg.Columns.Add(checkBoxColumn);
            dg.Columns.Add(nameColumn);
            dg.Columns.Add(aliasColumn);
            dg.Columns.Add(typeColumn);

            dg.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(dataGridChanged);
            // A checkbox cell's value is otherwise committed only when the cell loses focus, so
            // this handler makes a click show up in the preview at once.
            dg.CellMouseUp += new DataGridViewCellMouseEventHandler(cellClicked);


            return dg;
        }

        /// <summary>
        /// User has clicked a cell in the include or the type column of the data grid. Any pending edit is committed so that nothing is "lost".
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void cellClicked(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Column 0 is the include box, whose click is committed at once so the preview follows
            // it, and column 3 is Type; row -1 is the header row, which is skipped.
            if ((e.ColumnIndex == 0 || e.ColumnIndex == 3) && e.RowIndex != -1)
            {
                fields_.EndEdit();

            }
        }

        /// <summary>
        /// When something within the data grid changes the preview field and script is also updted.
        /// This bypasses all listeners updgrades to fields_.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void dataGridChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Both arguments are ignored, so init and the buttons can call this with nulls. The
            // whole script is rebuilt from every table's rows each time rather than patched.
            generatedScript_ = selectStatement_.createSelectStatement(dataSource_, csr_.getScript(), csr_.getScriptMode(), csr_.getTableDefs());
            scriptPreview_.Text = generatedScript_.Replace("\n", "\r\n"); //Windows craps itself if there isnt an carrige return.
        }
        

        TextBox createScriptPreviewField()
        {
            TextBox textbox = new TextBox();
            textbox.AutoSize = true;
            textbox.ReadOnly = true;
            textbox.Multiline = true;
            textbox.WordWrap = false;
            // A fixed-width font keeps script lines aligned, and with WordWrap off and both scroll
            // bars, long lines stay whole.
            textbox.Font = new Font("Courier New", 9);
            textbox.BackColor = tables_.BackColor;
            textbox.Width = 600;
            textbox.Height = 200;
            textbox.ScrollBars = ScrollBars.Both;
            return textbox;
        }

        /// <summary>
        /// Returns the script as last rebuilt. In REPLACE mode that is the reader's script
        /// unchanged, and it is empty text when the main table has no checked field.
        /// </summary>
        public string getSelectScript()
        {
            return generatedScript_;
        }

        public Dictionary<string, string> getSelectStatement()
        {
            // Builds a new map from table name to script on each call: the main table's SELECT,
            // plus a LOAD for each other table with at least one checked field. It is null when
            // the main table has no checked field.
            return selectStatement_.createStandAloneSelectStatement(dataSource_, csr_.getScript(), csr_.getScriptMode());
        }

        void cellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
        }

    }
}
