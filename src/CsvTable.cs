/*
 * Turns rows of string cells, plus column names and type codes, into a QvxTable. getQvxTable
 * builds the field list and hands over getRows as a lazy row source. getRows reads
 * qlikTable_.Fields only when enumerated, so it works only after getQvxTable has set that field.
 * Cell c of each row is matched to field c.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QlikView.Qvx.QvxLibrary;

namespace JalviTo
{
    public class CsvTable
    {
        private string tableName;
        private List<string> columnNames;
        private List<string> columnTypes;
        private List<List<string>> tableData;
        private QvxTable qlikTable_;
        /// <summary>
        /// en-US parsing fixes '.' as the decimal point and ',' as the thousands separator,
        /// whatever the machine culture.
        /// </summary>
        private CultureInfo NUMBER_CULTURE = CultureInfo.CreateSpecificCulture("en-US");

        public CsvTable(List<List<string>> tableData, List<string> columnNames, List<string> columnTypes, string tableName)
        {
            this.tableData = tableData;
            this.columnNames = columnNames;
            this.columnTypes = columnTypes;
            this.tableName = tableName;
        }

        /// <summary>
        /// Each row is built only when the consumer enumerates it. A cell of "\0" becomes null.
        /// NUMBER fields are parsed, so "1,234.5" gives 1234.5 and text that fails to parse gives
        /// 0. Every other field, INT included, receives the cell string.
        /// </summary>
        private IEnumerable<QvxDataRow> getRows()
        {
            for (int r = 0; r < tableData.Count; r++)
            {
                QvxDataRow row = new QvxDataRow();
                for (int c = 0; c < columnNames.Count; c++)
                {
                    // A row with fewer cells than there are columns throws here.
                    string rowData = tableData[r][c];
                    QvxField field = qlikTable_.Fields[c];

                    // Set null value if rowData = null.
                    if (rowData == "\0")
                    {
                        row[field] = null;
                        continue;
                    }
                    if (field.Type == QvxFieldType.QVX_IEEE_REAL)
                    {
                        double val = 0;
                        double.TryParse(rowData, NumberStyles.Any, NUMBER_CULTURE, out val);
                        row[field] = val;
                        continue;
                    }
                    if (rowData == null)
                    {
                        rowData = "";
                    }
                    row[field] = rowData;
                }
                yield return row; 

            }
        }

        // We store the fields in order corresponding the the row data.
        public QvxField[] getFields()
        {     
            // ToDictionary throws if two columns share a name. IndexOf finds each type by the
            // first position of its name.
            Dictionary<string, string> columnInfo = columnNames.ToDictionary(x => x, x => columnTypes[columnNames.IndexOf(x)]);
            QvxField[] fields = new QvxField[columnInfo.Count];

            int fieldCount = 0;
            foreach (var entry in columnInfo)
            {
                string fieldName = entry.Key;
                QvxFieldType fieldType = getColumnType(entry.Value);
                // Text fields get ASCII attributes, INT fields INTEGER and NUMBER fields UNKNOWN.
                // All of them suppress data for nulls.
                if (fieldType == QvxFieldType.QVX_TEXT)
                {
                    fields[fieldCount] = new QvxField(fieldName, fieldType, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.ASCII);
                } else if (fieldType == QvxFieldType.QVX_SIGNED_INTEGER)
                {
                    fields[fieldCount] = new QvxField(fieldName, fieldType, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.INTEGER);
                } else
                {
                    fields[fieldCount] = new QvxField(fieldName, fieldType, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.UNKNOWN);
                }
        
                fieldCount++;
            }
            return fields;
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "INT" and "NUMBER" are recognised, and anything
        /// else, such as "int" or "DATE", becomes text.
        /// </summary>
        private QvxFieldType getColumnType(string typeString)
        {
            switch (typeString)
            {
                case "INT": return QvxFieldType.QVX_SIGNED_INTEGER;
                case "NUMBER": return QvxFieldType.QVX_IEEE_REAL;
                default: return QvxFieldType.QVX_TEXT;
            }
        }

        // Turn into a QVX-readable table
        public QvxTable getQvxTable()
        {
            qlikTable_ = new QvxTable();
            qlikTable_.TableName = tableName;
            // This assigns a delegate without calling it, so setting Fields on the next line is
            // still in time for the first enumeration.
            qlikTable_.GetRows = getRows;
            qlikTable_.Fields = getFields();
            return qlikTable_;
        }
    }
}
