/*
 * Parses the bytes of a QVX table into its header element and rows of values, so tests can check
 * what the connector wrote. The XML header runs up to the first zero byte and the rows follow it.
 * Each field's Type in the header decides how that field's value is read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace JalviTo.Tests
{
    /// <summary>
    /// Reads a .qvx file back: its XML header and its rows, each value as the file holds it.
    /// </summary>
    class QvxFileReader
    {
        public XElement Header;
        public List<object[]> Rows = new List<object[]>();

        public QvxFileReader(byte[] bytes)
        {
            int end = System.Array.IndexOf(bytes, (byte)0);
            Header = XDocument.Parse(Encoding.UTF8.GetString(bytes, 0, end)).Root;
            string[] types = Header.Descendants("QvxFieldHeader").Select(f => (string)f.Element("Type")).ToArray();
            BinaryReader reader = new BinaryReader(new MemoryStream(bytes, end + 1, bytes.Length - end - 1));
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                object[] row = new object[types.Length];
                for (int i = 0; i < types.Length; i++)
                {
                    // A leading flag byte of 1 leaves the value null, and no further bytes are
                    // read for it.
                    if (reader.ReadByte() == 1) continue;
                    // Text is a 32-bit byte count followed by that many UTF-8 bytes; the other
                    // types are fixed eight-byte values.
                    if (types[i] == "QVX_TEXT") row[i] = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                    else if (types[i] == "QVX_SIGNED_INTEGER") row[i] = reader.ReadInt64();
                    else row[i] = reader.ReadDouble();
                }
                Rows.Add(row);
            }
        }

        public string TableName { get { return (string)Header.Element("TableName"); } }

        public string[] FieldNames { get { return Header.Descendants("FieldName").Select(f => (string)f).ToArray(); } }
    }
}
