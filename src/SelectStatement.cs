using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace JalviTo
{
    /// <summary>
    /// Builds the script text for the service from the operation parameters and the dataset
    /// parameters. The first entry of a selection dictionary is the main table and later entries
    /// are side tables.
    /// </summary>
    class SelectStatement
    {

        Dictionary<string, string> parameters_;
        Dictionary<string, Dictionary<string, string>> datasetParameters_;

        public SelectStatement(Dictionary<string, string> parameters, Dictionary<string, Dictionary<string, string>> datasetParameters)
        {
            this.parameters_ = parameters;
            this.datasetParameters_ = datasetParameters;
        }

        /*
        *   this is a gasty function which basically emulated the functionality of the data.qvx service
        *   but is done using the build.qvx service and full script generation
        */
        public Dictionary<string, string> createStandAloneSelectStatement(Dictionary<string, List<TableField>> selectionInfo, string script, string scriptMode)
        {
            List<string> fields = new List<string>();
            bool selectAll = true;
            string colsOrAllStar = "";

            //Concatenate all column names and make sure that all fields are checked
            foreach (TableField tableField in selectionInfo.First().Value)
            {
                if (tableField.checkbox == false)
                {
                    selectAll = false;
                }
                else
                {
                    string fieldName = tableField.name;
                    if (tableField.alias != null && tableField.alias.Length > 0)
                    {
                        selectAll = false; //If the user renamed a field the select all statement must be replaced
                        fieldName = fieldName + " as " + tableField.alias;
                        fields.Add(fieldName);
                    }
                    else
                    {
                        fields.Add(tableField.name);
                    }
                }
            }

            if (selectAll)
            {
                colsOrAllStar = "*";
            }
            else
            {
                if (fields.Count == 0)
                {
                    // Nothing checked gives no valid statement, so null is returned.
                    return null; //Invalid select statement
                }
                else
                {
                    colsOrAllStar = String.Join(",", fields);
                }
            }

            string evalScript = String.Format("SELECT {0} {1}\r\n{2}\r\n{3}", colsOrAllStar, createParameterString(false), createDatasetString(false, selectionInfo),
                createSubSelectString(false, selectionInfo));

            List<string> cacheStrings = createLoadCacheStrings(selectionInfo);

            Dictionary<string, string> returnValue = new Dictionary<string, string>();
            returnValue.Add(selectionInfo.First().Key, evalScript);

            //Table names skip the first, which is already stored, and those that got no load script
            List<string> cachedTableNames = selectionInfo.Keys.Skip(1).Where(key => selectionInfo[key].Any(field => field.checkbox == true)).ToList();

            //Create the inline datasource load scripts
            for (int i = 0; i < cacheStrings.Count; i++)
            {   
                returnValue.Add(cachedTableNames[i], cacheStrings[i]);
            }

            return returnValue;
        }

        /*
        *   Create the full generated script which the user wants to load using the build.qvx service
        */
        public string createSelectStatement(Dictionary<string, List<TableField>> selectionInfo, string script, string scriptMode, List<CsvStreamReader.tableDef> tableDefs)
        {

            //In REPLACE mode the script is used as it is
            if (scriptMode.Equals("REPLACE", StringComparison.OrdinalIgnoreCase))
            {
                return script;
            }

            List<string> fields = new List<string>();
            bool selectAll = true;
            string colsOrAllStar = "";

            //Concatenate all column names and make sure that all fields are checked
            foreach (TableField tableField in selectionInfo.First().Value)
            {
                if (tableField.checkbox == false)
                {
                    selectAll = false;
                }
                else
                {
                    string fieldName = tableField.name;
                    if (tableField.alias != null && tableField.alias.Length > 0)
                    {
                        selectAll = false; //If the user renamed a field the select all statement must be replaced
                        // The brackets around the whole list close and reopen around " as ",
                        // giving for example [a] as [b].
                        fieldName = fieldName + "] as [" + tableField.alias;
                    }

                    fields.Add(fieldName);
                }
            }

            if (selectAll)
            {
                colsOrAllStar = "*";
            }
            else
            {
                if (fields.Count == 0)
                {
                    // An empty result stands for no valid script when every field of the main
                    // table is unchecked.
                    return ""; //Invalid select statement
                }
                else
                {
                    // For example a, b as c joins to [a],[b] as [c].
                    colsOrAllStar = String.Join("],[", fields);
                    colsOrAllStar = "[" + colsOrAllStar + "]";
                }
            }

            string scriptBeforeSelect = "";
            string scriptAfterSelect = "";
            if (scriptMode.Equals("PREPEND", StringComparison.OrdinalIgnoreCase))
            {
                // In PREPEND mode the user script runs first, so it can set up inline table
                // variables before the SELECT uses them.
                scriptBeforeSelect = script + "\r\n"; //The fields (coords etc) will need to be loaded before any transformations are made and then dropped
                scriptAfterSelect = getClearInlineVariablesScript();
            }

            string geoScript = String.Format("[{0}]:\r\nSQL SELECT {1} {2}\r\n{3}\r\n{4};\r\n", selectionInfo.First().Key, colsOrAllStar, createParameterString(false), createDatasetString(false, selectionInfo),
                createSubSelectString(false, selectionInfo));

            List<string> cacheStrings = createLoadCacheStrings(selectionInfo);
            string cacheScript = cacheStrings.Count > 0 ? "\r\n" + string.Join("\r\n", cacheStrings) : "";

            string tagOutput = createTaggings(selectionInfo, tableDefs);

            // The order is fixed: user script, main select, side table loads, clearing of
            // variables, then tags.
            string geoScriptWithPostOperations = String.Format("{0}{1}{2}{3}{4}", scriptBeforeSelect, geoScript, cacheScript, scriptAfterSelect, tagOutput);
            
            // Throws if parameters_ has no "operation" key.
            String comment1 = "/* Generated by GeoAnalytics for operation " + parameters_["operation"] + " ---------------------- */\n";
            String comment2 = "\n/* End GeoAnalytics operation " + parameters_["operation"] + " ----------------------------------- */\n";
            return comment1 + geoScriptWithPostOperations + comment2;
        }


        /// <summary>
        /// The operation becomes the FROM target and every other parameter becomes an argument. For
        /// example operation Op with a='1' gives FROM Op(a='1').
        /// </summary>
        string createParameterString(bool isEvalRequest)
        {

            List<string> paramList = new List<string>();
            string tabel = "";
            foreach (KeyValuePair<string, string> entry in parameters_)
            {
                if (entry.Key.Equals("operation", StringComparison.OrdinalIgnoreCase))
                {
                    tabel = entry.Value; //set the table name.
                    continue;
                }

                //If this condition its referring to a hidden dataset (the only allowed input or the hidden right dataset when doing stuff like aggWithin)
                if (this.datasetParameters_.ContainsKey(entry.Key) && datasetParameters_[entry.Key] != null && datasetParameters_[entry.Key]["dataset_type"].Equals("NONE") )
                {
                    continue;
                }
                
                paramList.Add(formatParameter(entry.Key, entry.Value));

            }

            return String.Format("FROM {0}({1})", tabel, String.Join(",", paramList));
        }

        /*
        *   Creates the DATASOURCE parameter which is able to convert inline table data into SQL selects.
        */
        string createDatasetString(bool isEvalRequest, Dictionary<string, List<TableField>> selectionInfo)
        {
            List<string> dataSourceList = new List<string>();

            //Build each dataset
            foreach (Dictionary<string, string> datasetDictionary in datasetParameters_.Values)
            {
                //Parameters that will/could be set per datasource
                string dataSetType = null;
                string name = null;
                string tableFields = null; //Only for inline feeds
                
                List<string> paramList = new List<string>();

                foreach (KeyValuePair<string, string> entry in datasetDictionary)
                {                   
                    if (entry.Key.Equals("name", StringComparison.OrdinalIgnoreCase))
                    {
                        name = entry.Value;
                    }
                    //Dataset_type has a special meaning since it creates a DATASOURCE parameter instead of paramList
                    else if (entry.Key.Equals("dataset_type", StringComparison.OrdinalIgnoreCase))
                    {
                        dataSetType = entry.Value;               
                    }
                    else if (entry.Key.Equals("tableFields", StringComparison.OrdinalIgnoreCase))
                    {
                        // Turns the comma list into a tab-separated header. For example "a, b"
                        // gives "a\tb".
                        tableFields = String.Join("\t", entry.Value.Split(',').Select(value => value.Trim()));
                        paramList.Add(formatParameter(entry.Key, entry.Value));

                    }
                    else
                    {
                        paramList.Add(formatParameter(entry.Key, entry.Value));
                    }


                }

                // Throws when a dataset has no dataset_type entry, because dataSetType is still
                // null.
                if (dataSetType.Equals("NONE"))
                {
                    continue;
                }
                else if(name != null && dataSetType != null)
                {
                    if (isEvalRequest)
                    {
                        if (dataSetType.Equals("inline", StringComparison.OrdinalIgnoreCase))
                        {
                            dataSourceList.Add(String.Format("DATASOURCE {0} {1} {2} {{{3}}}", name, dataSetType, String.Join(",", paramList), tableFields));
                        }
                        else
                        {
                            dataSourceList.Add(String.Format("DATASOURCE {0} {1} {2} ", name, dataSetType, String.Join(",", paramList)));
                        }
                    }
                    else
                    {
                        if (dataSetType.Equals("inline", StringComparison.OrdinalIgnoreCase))
                        {
                            dataSourceList.Add(String.Format("DATASOURCE {0} {1} {2} {{$({3})}}", name, dataSetType, String.Join(",", paramList), generateInlineTableName(name)));
                        }
                        else
                        {
                            dataSourceList.Add(String.Format("DATASOURCE {0} {1} {2}", name, dataSetType, String.Join(",", paramList)));
                        }
                    }
                }
            }

            string output = String.Join("\n", dataSourceList);
            return output;
        }

        /*
        *   Create the subselects that would normally be part of the script for the script.qvx request
        */
        string createSubSelectString(bool isEvalRequest, Dictionary<string, List<TableField>> selectionInfo)
        {
            List<string> subSelects = new List<string>();
            if (isEvalRequest)
            {
                //There will only be in inline dataset
                foreach (Dictionary<string, string> datasetDictionary in datasetParameters_.Values)
                {
                    if (datasetDictionary["dataset_type"].Equals("NONE"))
                    {
                        continue;
                    }

                    foreach (KeyValuePair<string, string> entry in datasetDictionary)
                    {
                        if (entry.Key.Equals("name", StringComparison.OrdinalIgnoreCase))
                        {
                            subSelects.Add(String.Format("SELECT {0} FROM {1}", "*", entry.Value));
                        }
                    }
                }
            }
            else
            {

                string selectString = null;
                foreach (KeyValuePair<string, List<TableField>> segment in selectionInfo)
                {
                    //The first table is the main select and gets no subselect
                    if (segment.Equals(selectionInfo.First()))
                    {
                        continue;
                    }

                    bool selectAll = true;
                    
                    List<string> fieldList = new List<string>();

                    foreach (TableField tableField in segment.Value)
                    {
                        if (tableField.checkbox == false)
                        {
                            selectAll = false;
                        }
                        else
                        {
                            string fieldName = tableField.name;
                            if (tableField.alias != null && tableField.alias.Length > 0)
                            {
                                selectAll = false; //If the user renamed a field the select all statement must be replaced
                                fieldName = fieldName + " AS " + tableField.alias;
                                fieldList.Add(fieldName);
                            }
                            else
                            {
                                fieldList.Add(tableField.name);
                            }
                        }
                    }
                    
                    if (selectAll)
                    {
                        selectString = "*";
                    }
                    else
                    {
                        selectString = String.Join(",", fieldList);
                    }

                    // If every field is unchecked the join is empty, so no subselect is made for
                    // that table.
                    if (selectString.Length > 0)
                    {
                        subSelects.Add(String.Format("SELECT {0} FROM {1}", selectString, segment.Key));
                    }

                }

            }

            return String.Join("\r\n", subSelects);
        }

        /*
        *   Sometimes you have to clear the inline table variables so that incremental load does not bump into them
        */
        string getClearInlineVariablesScript()
        {
            string subSelectSQL = "";
            foreach (Dictionary<string, string> datasetDictionary in datasetParameters_.Values)
            {

                foreach (KeyValuePair<string, string> entry in datasetDictionary)
                {
                    if (entry.Key.Equals("name", StringComparison.OrdinalIgnoreCase))
                    {
                        subSelectSQL += String.Format("\r\n[{0}] = '';", generateInlineTableName(entry.Value));
                    }
                }
            }
            return subSelectSQL;
        }

        string generateInlineTableName(string tableName)
        {
            // For example "Area 51" gives "AreaInlineTable". Names that differ only in spaces or
            // digits map to the same variable.
            string trimmedTableName = Regex.Replace(tableName, "[\\s\\d]+", ""); //space and digits is removed
            return trimmedTableName + "InlineTable";
        }

        /*
        *   When using the script.qvx service user tags its added to rows or columns in the GeoAnalytics data. Here we add those tags to our LOAD statement
        */
        string createTaggings(Dictionary<string, List<TableField>> selectionInfo, List<CsvStreamReader.tableDef> tableDefs)
        {
            List<string> taggingList = new List<string>();
            
            foreach (CsvStreamReader.tableDef tableDef in tableDefs)
            {
                string tableName = tableDef.tableName;
                if (selectionInfo.ContainsKey(tableName))
                {
                    
                    List<TableField> tableFields = selectionInfo[tableName];
                    foreach (string dasColumnTag in tableDef.columnTags)
                    {
                       string[] splitColumnTag = dasColumnTag.Split(':');
                       // Entries without exactly one colon are skipped.
                       if (splitColumnTag.Length == 2) //Must be param_name:tag
                       {
                            string fieldName = splitColumnTag[0];
                            string tagLabel = "$" + handleRelateAndAliases(splitColumnTag[1], tableFields); //Note: We prefix a $ to make a supported label. Padding with dollars is supported. Not using them because labels are historically entered without prefixes for old data services.
                            
                            
                            //Empty tags and tags that have been removed in table field selection will not be added to the tagging statement.
                            if (tagLabel.Length > 1)
                            {
                                TableField tableField = tableFields.Find(x => x.name == fieldName);
                                if (tableField != null && tableField.checkbox == true) //It can be the case that we have a different amount of tags then actual fields.
                                {
                                    //If the user has renamed a column then the tag also needs to be renamed
                                    if(tableField.alias != null && tableField.alias.Length > 0)
                                    {
                                        fieldName = tableField.alias;
                                    }
                                    
                                    taggingList.Add("tag field [" + fieldName + "] with '" + tagLabel + "'; ");
                                }
                            }
                            
                        }
                    }
                }
            }
            // Always starts with a line break, even when there are no tags.
            string arrayOfTaggings = "\r\n" + String.Join("\r\n", taggingList.ToArray());
            return arrayOfTaggings;
        }

        /*
        *   Giving the user an error if they try to relate a column that has been filtered out would make sense, but this is a more user friendly way to deal with it.
        */
        string handleRelateAndAliases(string tag, List<TableField> fields)
        {
            if(tag != null && tag.IndexOf("relates_") == 0)
            {
                // 8 is the length of "relates_".
                string fieldName = tag.Substring(8);
                TableField tableField = fields.Find(x => x.name == fieldName);
                if (tableField != null && tableField.checkbox == true)
                {
                    if(tableField.alias != null && tableField.alias.Length > 0)
                    {
                        return "relates_" + tableField.alias;
                    }

                    return tag; //Return the original tag without names
                }
                else
                {
                    return ""; //The field is unchecked or does not exist
                }
            }

            return tag; //Return original input
        }

        /*
        *   Create load scripts that LOADS the resulting table after the table has been transform using script.qvx.
        */
        List<string> createLoadCacheStrings(Dictionary<string, List<TableField>> selectionInfo)
        {
            List<string> loadStatements = new List<string>();

            //Skip the first entry since this is the main table
            for (int i = 1; i < selectionInfo.Keys.Count; i++)
            {
                bool atleastOneField = false;
                //Only add the caches if atleast one field has checkbox selected
                foreach (TableField tableField in selectionInfo[selectionInfo.Keys.ElementAt(i)])
                {
                    if (tableField.checkbox == true)
                    {
                        atleastOneField = true;
                    }
                }

                if (atleastOneField)
                {
                    loadStatements.Add(String.Format("[{0}]:\r\nSQL LOAD * FROM {0};", selectionInfo.Keys.ElementAt(i)));
                }
            }

            return loadStatements;
        }

        /*
        *   Generate the full SQL script in order load the table
        */
        public string createEvalStatement()
        {
            string evalScript = String.Format("SELECT {0}\r\n{1}\r\n{2}\r\n{3}\r\n", "*", createParameterString(true), createDatasetString(true, null),
              createSubSelectString(true, null));

            return evalScript;
        }

        string formatParameter(string key, string value)
        {
            string formattedParameter = "";
            // Single quotes would end the quoted value, so they are replaced with an HTML entity.
            value = value.Replace("'", "&#39;"); //Ampersand and hash works because of postParameters in GeoAnalytics
            if (value.Contains(','))
            {
                //Values that use multiple fields need to get a trim since "lat, long" is perfectly valid for input users
                formattedParameter = String.Format("{0}='{1}'", key, String.Join(",", value.Split(',').Select(v => v.Trim()))); //value= "lat, long" => 'lat,long' and not 'lat, long'
            }
            else
            {
                formattedParameter = String.Format("{0}='{1}'", key, value);
            }
            return formattedParameter;
        }

    }
}
