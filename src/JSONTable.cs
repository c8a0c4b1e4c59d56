using System;
using System.Collections.Generic;
using System.Globalization;
using QlikView.Qvx.QvxLibrary;
using System.Linq;

namespace JalviTo
{

    /// <summary>
    /// Holds one table returned by the analytics service and turns it into a QvxTable; tableData
    /// rows are indexed by the same positions as columnNames and columnTypes.
    /// </summary>
    public class JSONTable
    {
        QvxTable qlikTable_;
        public List<List<string>> tableData { get; set; }
        public List<string> columnNames { get; set; }
        public List<string> columnTypes { get; set; }
        public string tableName { get; set; }

        /// <summary>
        /// Rows are produced lazily, so getQvxTable must have set qlikTable_ before the loader
        /// enumerates GetRows.
        /// </summary>
        IEnumerable<QvxDataRow> getRows()
        {
            for (int r = 0; r < tableData.Count; r++)
            {
                QvxDataRow row = new QvxDataRow();

                // Every row must have at least columnNames.Count cells, or the indexer throws.
                for (int c = 0; c < columnNames.Count; c++)
                {
                    string rowData = tableData[r][c];
                    // Field c lines up with column c only because getFields keeps the order of
                    // columnNames.
                    QvxField field = qlikTable_.Fields[c];

                    if (field.Type == QvxFieldType.QVX_DOUBLE)
                    {
                        double value = 0;

                        //Date or numbers needs to  be formated as US style with "." representing decimal
                        // A failed parse leaves value at 0, so unparseable or empty numeric text
                        // loads as 0 instead of failing the load.
                        Double.TryParse(rowData, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                        row[field] = value; // this sets the fields in the proper order even if GeoAnalytics decided to order its columns different than colNames
                    }
                    else
                    {
                        // A null text cell is loaded as an empty string.
                        if (rowData == null)
                            rowData = "";

                        row[field] = rowData;
                    }

                }

                yield return row;
            }
        }

        /// <summary>
        /// Builds one QvxField per column, mapping the service type names through getColumnType.
        /// </summary>
        public QvxField[] getFields()
        {
            // ToDictionary throws on a duplicate column name, and IndexOf takes the first match,
            // so column names must be unique.
            Dictionary<string, string> columnNamesMap = columnNames.ToDictionary(x => x, x => columnTypes[columnNames.IndexOf(x)]);
            QvxField[] fields = new QvxField[columnNamesMap.Count];

            int i = 0;
            
            string columnName;
            QvxFieldType columnType;

            //Note: Column order is important. Otherwise QlikView LEFT JOIN fails if column order does not line up.
            foreach (KeyValuePair<string, string> entry in columnNamesMap)
            {
                columnName = entry.Key;
                columnType = getColumnType(entry.Value);
                fields[i] = new QvxField(columnName, columnType, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.UNKNOWN);
                i++;
            }

            return fields;

        }

        /*
        *   Simple mapping for detecting if column is string or numeric
        */
        QvxFieldType getColumnType(string typeString)
        {

            // The match is case-sensitive; any unknown or null type becomes text.
            switch (typeString)
            {
                case "INT":
                    return QvxFieldType.QVX_SIGNED_INTEGER;
                case "NUMBER":
                    return QvxFieldType.QVX_DOUBLE;
                default:
                    return QvxFieldType.QVX_TEXT;
            }
        }

        /*
        *   Parses the object properties into a Qlik Sense Table.
        */
        public QvxTable getQvxTable()
        {
            qlikTable_ = new QvxTable();
            qlikTable_.TableName = tableName;
            qlikTable_.GetRows = getRows;
            qlikTable_.Fields = getFields();
            return qlikTable_;
        }
    }
}
