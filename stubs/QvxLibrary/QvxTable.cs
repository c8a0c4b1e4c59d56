// Stand-in for the QVX library (QvxLibrary.dll), which no registry serves: tables, fields, rows
// and the connection base class, written from the connector's callers.
using System.Collections.Generic;

namespace QlikView.Qvx.QvxLibrary
{
    public class QvxField
    {
        public string FieldName { get; private set; }
        public QvxFieldType Type { get; private set; }
        public QvxNullRepresentation NullRepresentation { get; private set; }
        public FieldAttrType Format { get; private set; }

        public QvxField(string fieldName, QvxFieldType type, QvxNullRepresentation nullRepresentation, FieldAttrType format)
        {
            FieldName = fieldName;
            Type = type;
            NullRepresentation = nullRepresentation;
            Format = format;
        }
    }

    public class QvxTable
    {
        public delegate IEnumerable<QvxDataRow> GetRowsHandler();

        public string TableName { get; set; }
        public QvxField[] Fields { get; set; }
        public GetRowsHandler GetRows { get; set; }
    }

    /// <summary>
    /// One row: a value (a string, a double or null) for each field.
    /// </summary>
    public class QvxDataRow
    {
        private readonly Dictionary<QvxField, object> values_ = new Dictionary<QvxField, object>();

        public object this[QvxField field]
        {
            get { object value; return values_.TryGetValue(field, out value) ? value : null; }
            set { values_[field] = value; }
        }
    }

    public class QvxDataTable
    {
        public QvxTable Table { get; private set; }

        public QvxDataTable(QvxTable table)
        {
            Table = table;
        }
    }

    public abstract class QvxConnection
    {
        public Dictionary<string, string> MParameters { get; set; }
        public List<QvxTable> MTables { get; set; }

        public abstract void Init();

        public abstract QvxDataTable ExtractQuery(string query, List<QvxTable> tables);
    }
}
