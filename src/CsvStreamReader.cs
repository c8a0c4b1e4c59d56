using System.Collections.Generic;
using System.IO;
using QlikView.Qvx.QvxLibrary;
using System.Linq;
using System;
using System.Text.RegularExpressions;

namespace JalviTo
{
    /// <summary>
    /// Parses one tab-separated response: a header line, a version line, table definitions, each
    /// table's column line and rows, then an optional length-prefixed block of warnings.
    /// </summary>
    public class CsvStreamReader
    {
        private static readonly char FIELD_SEPARATOR = '\t';
        private static readonly char RECORD_SEPARATOR = '\n';
        private static readonly char BACKSLASH = '\\';

        /// <summary>
        /// The wire form uses the two-character sequences \f and \r for tabs and newlines inside a
        /// value, so values never break the line and field splitting.
        /// </summary>
        private static readonly string FIELD_SEPARATOR_ESCAPE = "\\f";
        private static readonly string RECORD_SEPARATOR_ESCAPE = "\\r";
        private static readonly string DOUBLE_QUOTATION_MARK = "\"";

        /// <summary>
        /// Script text is embedded in a JSON string, so wire escapes become JSON escapes rather
        /// than raw control characters.
        /// </summary>
        private static readonly string SCRIPT_FIELD_SEPARATOR_ESCAPE = "\\t";
        private static readonly string SCRIPT_RECORD_SEPARATOR_ESCAPE = "\\n";
        private static readonly string BACKSLASH_ESCAPE = "\\\\";
        private static readonly string SCRIPT_DOUBLE_QUOTATION_MARK_ESCAPE = "\\\"";

        private StreamReader sr;
        private List<QvxTable> tables;
        private string version;
        private int numDataTables;
        private string script;
        private string scriptMode;
        private List<tableDef> tableDefs = null;

        /**
         * Struct like tableInfo object with what to expect from csv
         */
        public struct tableDef
        {
            public string tableName;
            public int numRows;
            public int defaultIncluded;
            public int numColumnsIncluded;
            public List<string> columnNames;
            public List<string> columnTags;
        }

        /**
         * Constructor that parsers csv stream to table objects
         */
        public CsvStreamReader(StreamReader sr)
        {
            // Everything is parsed eagerly here and the stream is closed on return; the reader
            // cannot be reused.
            this.sr = sr;
            this.tables = new List<QvxTable>();

            readHeader();
            // With zero tables the next line is taken to be the warnings length, not a table
            // definitions header.
            if (numDataTables > 0)
            {
                readTablesInfo();
                readTables();
            }
            readAndLogAdditionalInfo();
            sr.Close();
        }

        private string escapeScript(string str)
        {
            // The wire escapes are read in one pass, so an escaped backslash followed by f or r
            // stays a backslash; quotes are escaped after that so that the added backslashes are
            // not rewritten.
            return Regex.Replace(str, @"\\[\\fr]", match =>
                    match.Value == FIELD_SEPARATOR_ESCAPE ? SCRIPT_FIELD_SEPARATOR_ESCAPE :
                    match.Value == RECORD_SEPARATOR_ESCAPE ? SCRIPT_RECORD_SEPARATOR_ESCAPE : BACKSLASH_ESCAPE)
                .Replace(DOUBLE_QUOTATION_MARK, SCRIPT_DOUBLE_QUOTATION_MARK_ESCAPE);
        }

        private string escape(string str)
        {
            // The escapes are read in one pass, so an escaped backslash followed by f or r stays a
            // backslash and that letter instead of becoming a tab or a newline.
            return Regex.Replace(str, @"\\[\\fr]", match =>
                match.Value == FIELD_SEPARATOR_ESCAPE ? FIELD_SEPARATOR.ToString() :
                match.Value == RECORD_SEPARATOR_ESCAPE ? RECORD_SEPARATOR.ToString() : BACKSLASH.ToString());
        }

        /**
         * Reads the first two rows in from the input stream.
         * Checks if any error is thrown from qlikview.
         */
        private void readHeader()
        {
            string headerString = checkReadLine();
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "Header: " + headerString);

            // Fields are version, table count, script and script mode. The script stays raw here
            // and is unescaped only on request; a missing line or one with fewer than four fields
            // fails as a missing header value.
            string[] headerValues = (checkReadLine() ?? "").Split(FIELD_SEPARATOR);
            try
            {
                this.version = escape(headerValues[0]);
                this.numDataTables = Int32.Parse(escape(headerValues[1]));
                this.script = headerValues[2];
                this.scriptMode = escape(headerValues[3]);
            }
            catch (Exception ex)
            {
                throw new QvxPleaseSendReplyException(QvxResult.QVX_LOAD_FAILED, "Missing header value." + ex.Message);
            }
        }

        /**
         * Reads the tables info.
         * Note that this contains the table definitions.
         */
        private void readTablesInfo()
        {

            // Read header.
            string headerString = checkReadLine();

            this.tableDefs = new List<tableDef>();
            for (int i = 0; i < numDataTables; i++)
            {
                // One line per table: name, row count, default-included flag, included column
                // count and, optionally, a fifth semicolon-separated tag list.
                string tableInfo = checkReadLine();
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "tabledata?:" + tableInfo);
                string[] tableInfoSplit = tableInfo.Split(FIELD_SEPARATOR);
                tableDef tableDefObj = new tableDef
                {
                    tableName = tableInfoSplit[0],
                    numRows = Int32.Parse(tableInfoSplit[1]),
                    defaultIncluded = Int32.Parse(tableInfoSplit[2]),
                    numColumnsIncluded = Int32.Parse(tableInfoSplit[3]),
                    columnNames = new List<string> { },
                    columnTags = new List<string> { }
                };
                // We also check if tags has been sent.
                if (tableInfoSplit.Length == 5)
                {
                    string tableTags = tableInfoSplit[4];
                    // An empty fifth field leaves the tag list empty rather than holding one blank
                    // tag.
                    if (tableTags.Length > 0)
                    {
                        string[] tableTagsSplit = tableTags.Split(';');
                        tableDefObj.columnTags.AddRange(tableTagsSplit);
                    }
                }
                tableDefs.Add(tableDefObj);
            }
        }

        /**
         * Reads tables and create table object from them.
         * Look at CsvTable to see how they are parsed.
         */
        private void readTables()
        {
            for (int i = 0; i < tableDefs.Count; i++)
            {
                List<string> columnNames = new List<string>();
                List<string> columnTypes = new List<string>();
                List<List<string>> tableData = new List<List<string>>();

                // Read column names and column types
                foreach (string columnInfo in checkReadLine().Split(FIELD_SEPARATOR))
                {
                    // Each column is given as name:type, e.g. "pop:INT" becomes name "pop" and
                    // type "INT"; an entry without a colon throws.
                    string[] columnInfoSplit = columnInfo.Split(':');
                    columnNames.Add(columnInfoSplit[0]);
                    columnTypes.Add(columnInfoSplit[1]);
                }

                // Read table data
                // Stop when hitting expected number of rows or end of string data
                for (int j = 0; j < tableDefs[i].numRows; j++)
                {
                    string rowDataString;
                    // ReadLine returns null at end of stream.
                    if ((rowDataString = checkReadLine()) == null)
                    {
                        break;
                    }

                    List<string> rowData = rowDataString.Split(FIELD_SEPARATOR).ToList();
                    rowData = rowData.ConvertAll(cell => escape(cell));
                    tableData.Add(rowData);
                }
                // Column names are recorded only now, so tableDataToJson sees them only after this
                // runs.
                tableDefs[i].columnNames.AddRange(columnNames);
                // Create QVX-readable table
                tables.Add(new CsvTable(tableData, columnNames, columnTypes, tableDefs[i].tableName).getQvxTable());
            }
        }

        public List<QvxTable> getTables()
        {
            return tables;
        }

        /**
         * Reads a row in from input stream.
         * Checks if there is any error message
         */
        private string checkReadLine() // throws IOException, QvxPleaseSendReplyException
        {
            // A line reading exactly "ERROR" means the next line is a server error message, which
            // becomes the reply failure.
            string strReadLine = sr.ReadLine();

            // Check for error message
            if (strReadLine == "ERROR")
            {
                string errorMessage = sr.ReadLine();
                throw new QvxPleaseSendReplyException(QvxResult.QVX_EXCEPTION, errorMessage);
            }

            return strReadLine;
        }

        /**
         * Reads and logs any additional info that was passed from GA.
         */
        private void readAndLogAdditionalInfo()
        {
            // A missing or empty line means no warnings; otherwise it gives the warning length in
            // characters.
            string lenString = checkReadLine();
            if (lenString == null || lenString == "")
            {
                return;
            }
            int len = Int32.Parse(lenString);
            char[] chars = new char[len];
            int charCountTot = 0;
            // Caps the number of reads so a stream that stops returning data cannot loop forever;
            // unread characters stay '\0'.
            int numLoopsLeft = 1000;

            while (charCountTot < len && numLoopsLeft > 0)
            {
                charCountTot += sr.ReadBlock(chars, charCountTot, len - charCountTot);
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "Read" + charCountTot + " of " + len);
                numLoopsLeft--;
            }

            string additionalStr = new string(chars);
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "Connector Data Loading Warnings!\n" + additionalStr);
        }

        /**
         * Returns the table Defs for the loaded tables in a JSON string that we can then pass to script.
         * This means that we now know what tables we have loaded, and in what order for sure.
         * It allows us to use the field data from one table in the other tables.
         */
        private string tableDataToJson()
        {
            string tableData = "[";
            if (tableDefs != null)
            {
                foreach (tableDef tableDef in tableDefs)
                {
                    // Set the table name
                    tableData += "{\"tableName\":\"" + tableDef.tableName + "\", \"tableFields\":[";
                    // Commas are placed by comparing with the last name by value, so a repeated
                    // name equal to the last drops separators. Last() throws if a table has no
                    // columns.
                    string last = tableDef.columnNames.Last();
                    foreach (string fieldName in tableDef.columnNames)
                    {
                        tableData += "\"" + fieldName + "\"";
                        if (!fieldName.Equals(last))
                        {
                            tableData += ",";
                        }
                    }
                    // We don't have tags the first time this is called, but they are in the later requests.
                    if (tableDef.columnTags.Count > 0)
                    {
                        tableData += "], \"tags\":[";
                        for (int t = 0; t < tableDef.columnTags.Count; t++)
                        {
                            tableData += "\"" + tableDef.columnTags[t] + "\"";
                            if (t < tableDef.columnTags.Count - 1)
                            {
                                tableData += ",";
                            }
                        }
                    }
                    // Closes the tags array when tags were written, otherwise the fields array.
                    tableData += "]"; // End tableFields
                    tableData += "}"; // End table object.
                    // Struct Equals compares fields, so a definition equal to the final one also
                    // ends the comma placement.
                    if (!tableDef.Equals(tableDefs.Last()))
                    {
                        tableData += ",";
                    }
                }
            }
            tableData += "]"; // End tableObj array.
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "TableData:" + tableData);
            return tableData;
        }


        /**
         * Prepares a JSON string for Qlik Sense. 
         * It contains the needed variables for the data load editor and then send that back to Qlik Sense.
         */
        public string getJsonObjectForQlikSense()
        {
            string tableData = tableDataToJson();
            // Names, fields and tags are concatenated without JSON escaping; only the script is
            // escaped.
            string jsonStr =
                "{ " +
                "\"tableData\": " + tableData + ", " +
                "\"script\": \"" + escapeScript(script) + "\", " +
                "\"scriptMode\": \"" + scriptMode + "\" " +
                "}";
            return jsonStr;
        }

        public int getNumDataTables()
        {
            return numDataTables;
        }

        public string getScript()
        {
            return escape(script);
        }

        public string getScriptMode()
        {
            return scriptMode;
        }

        public List<tableDef> getTableDefs()
        {
            return tableDefs;
        }
    }
}
