// Stand-in for the QVX library (QvxLibrary.dll), which no registry serves: writes a table in the
// QVX file format, an XML header, a zero byte, then the rows, each value little-endian.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace QlikView.Qvx.QvxLibrary
{
    internal static class QvxFile
    {
        public static void Write(QvxDataTable dataTable, Stream stream)
        {
            QvxTable table = dataTable.Table;
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (XmlWriter xml = XmlWriter.Create(stream, settings))
            {
                xml.WriteStartDocument(true);
                xml.WriteStartElement("QvxTableHeader");
                xml.WriteElementString("MajorVersion", "1");
                xml.WriteElementString("MinorVersion", "0");
                xml.WriteElementString("TableName", table.TableName);
                xml.WriteElementString("UsesSeparatorByte", "0");
                xml.WriteElementString("BlockSize", "0");
                xml.WriteStartElement("Fields");
                foreach (QvxField field in table.Fields)
                {
                    bool text = field.Type == QvxFieldType.QVX_TEXT;
                    xml.WriteStartElement("QvxFieldHeader");
                    xml.WriteElementString("FieldName", field.FieldName);
                    xml.WriteElementString("Type", text ? "QVX_TEXT" : field.Type == QvxFieldType.QVX_SIGNED_INTEGER ? "QVX_SIGNED_INTEGER" : "QVX_IEEE_REAL");
                    xml.WriteElementString("Extent", text ? "QVX_COUNTED" : "QVX_FIX");
                    xml.WriteElementString("NullRepresentation", field.NullRepresentation.ToString());
                    xml.WriteElementString("BigEndian", "0");
                    xml.WriteElementString("CodePage", "65001");
                    xml.WriteElementString("ByteWidth", text ? "4" : "8");
                    xml.WriteElementString("FixPointDecimals", "0");
                    xml.WriteStartElement("FieldFormat");
                    xml.WriteElementString("Type", field.Format.ToString());
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
            stream.WriteByte(0);

            BinaryWriter data = new BinaryWriter(stream, Encoding.UTF8);
            foreach (QvxDataRow row in table.GetRows())
            {
                foreach (QvxField field in table.Fields)
                {
                    object value = convert(field, row[field]);
                    // QVX_NULL_FLAG_SUPPRESS_DATA: a flag byte, and no data after a null.
                    data.Write((byte)(value == null ? 1 : 0));
                    if (value is string)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes((string)value);
                        data.Write(bytes.Length);
                        data.Write(bytes);
                    }
                    else if (value is long)
                    {
                        data.Write((long)value);
                    }
                    else if (value is double)
                    {
                        data.Write((double)value);
                    }
                }
            }
            data.Flush();
        }

        /// <summary>
        /// Integer cells may come as text; text that is no integer counts as null.
        /// </summary>
        private static object convert(QvxField field, object value)
        {
            if (value == null) return null;
            switch (field.Type)
            {
                case QvxFieldType.QVX_SIGNED_INTEGER:
                    long number;
                    return long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? (object)number : null;
                case QvxFieldType.QVX_IEEE_REAL:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
