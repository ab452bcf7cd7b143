/*
 * Converts between ADO XML rowset files and data in both directions. Reading parses each schema
 * AttributeType into a typed DataTable column, then fills one row per z:row element, converting
 * each attribute through ToColumnType and ToColumnValue. Writing walks an ADODB recordset,
 * declares every field as a string AttributeType, then writes one z:row per record. Both
 * directions share the namespace constants. Read failures are logged and return null; write
 * failures reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Xml;

namespace MqUtilsNET
{
    /// <summary>
    /// XML: reads and writes files in the ADO XML rowset format (s:Schema with s:AttributeType, rs:data with z:row elements).
    /// </summary>
    public static class XML
    {
        public enum Encoding { UTF8, Unicode }

        /// <summary>
        /// The XPath lookups match elements by these exact URIs, not by prefix, so a file bound to
        /// other URIs loads as an empty table rather than failing.
        /// </summary>
        public const string NS_SCHEMA = "uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882";
        public const string NS_DATATYPE = "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882";
        public const string NS_ROWSET = "urn:schemas-microsoft-com:rowset";
        public const string NS_ROW = "#RowsetSchema";

        public static DataSet XMLADOFileToDataSet(string path)
        {
            return XMLADOFileToDataSet(path, Encoding.UTF8);
        }

        /// <summary>Loads an ADO XML file into a DataSet of one table; null when the file can't be read</summary>
        public static DataSet XMLADOFileToDataSet(string path, Encoding encoding)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                System.Text.Encoding textEncoding = encoding == Encoding.Unicode ? System.Text.Encoding.Unicode : System.Text.Encoding.UTF8;
                // The reader detects byte order marks, so a file with a BOM is read by its mark
                // whatever encoding is passed.
                using (StreamReader reader = new StreamReader(path, textEncoding, true))
                {
                    doc.Load(reader);
                }
                XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("s", NS_SCHEMA);
                ns.AddNamespace("dt", NS_DATATYPE);
                ns.AddNamespace("rs", NS_ROWSET);
                ns.AddNamespace("z", NS_ROW);

                DataTable table = new DataTable("row");
                Dictionary<string, DataColumn> columns = new Dictionary<string, DataColumn>();
                // The dictionary is keyed by the plain name, which is what row attributes are
                // called, while the column takes rs:name when present; a field "Order Date" is
                // written as name "Order_x0020_Date" with rs:name "Order Date", so rows find it by
                // the encoded key and the column shows "Order Date".
                foreach (XmlElement attributeType in doc.SelectNodes("//s:ElementType/s:AttributeType", ns))
                {
                    // rs:name holds the column's name when it is not a valid XML name
                    string name = attributeType.GetAttribute("name", NS_ROWSET);
                    if (name == "")
                        name = attributeType.GetAttribute("name");
                    XmlElement dataType = (XmlElement)attributeType.SelectSingleNode("s:datatype", ns);
                    // An AttributeType without s:datatype, or whose datatype lacks dt:type (giving
                    // ""), becomes a string column.
                    string type = dataType == null ? "string" : dataType.GetAttribute("type", NS_DATATYPE);
                    // A repeated column name makes Columns.Add throw, and the catch turns the
                    // whole load into null.
                    columns[attributeType.GetAttribute("name")] = table.Columns.Add(name, ToColumnType(type));
                }

                // A first pass adds a string column for each row attribute the schema doesn't
                // declare, so the second pass finds a column for every attribute.
                XmlNodeList rows = doc.SelectNodes("//z:row", ns);
                foreach (XmlElement row in rows)
                {
                    foreach (XmlAttribute attribute in row.Attributes)
                    {
                        if (!columns.ContainsKey(attribute.LocalName))
                            columns[attribute.LocalName] = table.Columns.Add(attribute.LocalName, typeof(string));
                    }
                }
                foreach (XmlElement row in rows)
                {
                    DataRow dataRow = table.NewRow();
                    // An attribute missing from a row leaves that column DBNull, matching the
                    // writer, which leaves null values out.
                    foreach (XmlAttribute attribute in row.Attributes)
                    {
                        DataColumn column = columns[attribute.LocalName];
                        // A value that doesn't parse to its column type, such as "abc" in an i4
                        // column, throws, and the load returns null rather than a partial table.
                        dataRow[column] = ToColumnValue(attribute.Value, column.DataType);
                    }
                    table.Rows.Add(dataRow);
                }

                DataSet ds = new DataSet();
                ds.Tables.Add(table);
                return ds;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return null;
            }
        }

        /// <summary>Writes the recordset's fields and rows to an ADO XML file (all values as strings, null values left out)</summary>
        public static void RecordsetToADOXML(this ADODB.Recordset recordset, string path)
        {
            // UTF8Encoding(false) writes no byte order mark.
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                writer.WriteStartElement("xml");
                writer.WriteAttributeString("xmlns", "s", null, NS_SCHEMA);
                writer.WriteAttributeString("xmlns", "dt", null, NS_DATATYPE);
                writer.WriteAttributeString("xmlns", "rs", null, NS_ROWSET);
                writer.WriteAttributeString("xmlns", "z", null, NS_ROW);
                writer.WriteStartElement("s", "Schema", NS_SCHEMA);
                writer.WriteAttributeString("id", "RowsetSchema");
                writer.WriteStartElement("s", "ElementType", NS_SCHEMA);
                writer.WriteAttributeString("name", "row");
                writer.WriteAttributeString("content", "eltOnly");
                string[] names = new string[recordset.Fields.Count];
                for (int i = 0; i < names.Length; i++)
                {
                    ADODB.Field field = recordset.Fields[i];
                    // EncodeLocalName makes names that aren't valid XML names valid; rs:name keeps
                    // the original only when encoding changed it, and the reader prefers it.
                    names[i] = XmlConvert.EncodeLocalName(field.Name);
                    writer.WriteStartElement("s", "AttributeType", NS_SCHEMA);
                    writer.WriteAttributeString("name", names[i]);
                    if (names[i] != field.Name)
                        writer.WriteAttributeString("rs", "name", NS_ROWSET, field.Name);
                    writer.WriteAttributeString("rs", "number", NS_ROWSET, (i + 1).ToString());
                    writer.WriteStartElement("s", "datatype", NS_SCHEMA);
                    writer.WriteAttributeString("dt", "type", NS_DATATYPE, "string");
                    writer.WriteAttributeString("dt", "maxLength", NS_DATATYPE, field.DefinedSize.ToString());
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteStartElement("s", "extends", NS_SCHEMA);
                writer.WriteAttributeString("type", "rs:rowbase");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("rs", "data", NS_ROWSET);
                // MoveFirst raises an error on an empty recordset, and RecordCount can be -1 when
                // the provider can't count, so !EOF still admits a recordset with rows. The loop
                // leaves the caller's recordset at EOF.
                if (recordset.RecordCount > 0 || !recordset.EOF)
                {
                    for (recordset.MoveFirst(); !recordset.EOF; recordset.MoveNext())
                    {
                        writer.WriteStartElement("z", "row", NS_ROW);
                        for (int i = 0; i < names.Length; i++)
                        {
                            object value = recordset.Fields[i].Value;
                            if (value != null && value != DBNull.Value)
                                writer.WriteAttributeString(names[i], Convert.ToString(value, CultureInfo.InvariantCulture));
                        }
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        private static Type ToColumnType(string adoType)
        {
            switch (adoType)
            {
                // ADO type names map to CLR types: ui4 goes to long because its range exceeds int.
                // Unknown names, including "string", fall to string.
                case "int": case "i4": case "i2": case "i1": case "ui1": case "ui2": return typeof(int);
                case "i8": case "ui4": case "ui8": return typeof(long);
                case "boolean": return typeof(bool);
                case "dateTime": case "dateTime.tz": case "date": return typeof(DateTime);
                case "number": case "fixed.14.4": return typeof(decimal);
                case "float": case "r8": case "r4": return typeof(double);
                default: return typeof(string);
            }
        }

        private static object ToColumnValue(string value, Type type)
        {
            if (type == typeof(string))
                return value;
            if (type == typeof(bool))
                return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (type == typeof(DateTime))
                return DateTime.Parse(value, CultureInfo.InvariantCulture);
            // ChangeType covers the int, long, decimal and double columns; an empty attribute
            // throws FormatException here.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
