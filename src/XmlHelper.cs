/*
 * Streams the report through a single XmlWriter, so the order of calls is the structure. CreateXml
 * opens the root, each Create call opens a child of whatever element is innermost, and each Close
 * call ends the innermost element whatever its name. Callers nest section, table, row and col in
 * that order, set a table's cols and a row's key right after opening it, and finish with CloseXml.
 */
using System;
using System.Xml;

namespace Provider.Util
{
    /// <summary>
    /// Writes the report: one root element holding sections, tables, rows and typed columns.
    /// </summary>
    internal class XmlHelper
    {
        /// <summary>
        /// Null until CreateXml succeeds; CloseXml is the only method that checks for that.
        /// </summary>
        private XmlWriter writer;

        public void CreateXml(string path)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // Throws when the folder does not exist, which leaves writer null.
            writer = XmlWriter.Create(path, settings);
            writer.WriteStartDocument();
            writer.WriteStartElement("report");
        }

        /// <summary>
        /// Ends every open element and closes the file. It does nothing when CreateXml failed.
        /// </summary>
        public void CloseXml()
        {
            if (writer == null)
                return;

            writer.WriteEndDocument();
            writer.Close();
        }

        public void CreateSection(string name)
        {
            writer.WriteStartElement("section");
            writer.WriteAttributeString("name", name);
        }

        public void CreateTable(string name)
        {
            writer.WriteStartElement("table");
            writer.WriteAttributeString("name", name);
        }

        public void InsertCols(Int32 count)
        {
            // Must come straight after CreateTable, because XmlWriter accepts an attribute only
            // while the start tag is still open.
            writer.WriteAttributeString("cols", count.ToString());
        }

        public void CreateRow()
        {
            writer.WriteStartElement("row");
        }

        public void CreateRow(string key)
        {
            CreateRow();
            writer.WriteAttributeString("key", key);
        }

        public void InsertSTR(string name, string value)
        {
            InsertCol(name, "STR", value);
        }

        public void InsertASC(string name, string value)
        {
            InsertCol(name, "ASC", value);
        }

        public void InsertDEC(string name, Int32 value)
        {
            InsertCol(name, "DEC", value.ToString());
        }

        private void InsertCol(string name, string type, string value)
        {
            writer.WriteStartElement("col");
            writer.WriteAttributeString("name", name);
            writer.WriteAttributeString("type", type);
            // A null value writes no text, so the column reads back as an empty string.
            writer.WriteString(value);
            writer.WriteEndElement();
        }

        public void CloseRow()
        {
            writer.WriteEndElement();
        }

        public void CloseTable()
        {
            writer.WriteEndElement();
        }

        public void CloseSection()
        {
            writer.WriteEndElement();
        }
    }
}
