// Stand-in for the FastReport .NET report library (a commercial report designer and renderer),
// which no package registry here serves. Design shows a plain window in place of the designer;
// Prepare and SavePrepared write the template's name and the data given to the report into the
// prepared file, as XML.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace FastReport
{
    public class Report
    {
        private string template;
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        private readonly Dictionary<string, DataTable> data = new Dictionary<string, DataTable>();
        private XmlDocument prepared;

        public void Design()
        {
            using (Form f = new Form() { Text = "FastReport (" + Utils.Res.LocaleName + ")", Width = 640, Height = 480 })
                Application.Run(f);
        }

        /// <summary>Loads a report template (.frx).</summary>
        public void Load(string fileName)
        {
            new XmlDocument().Load(fileName);
            template = fileName;
        }

        public void SetParameterValue(string complexName, object value)
        {
            parameters[complexName] = value;
        }

        public void RegisterData(DataTable table, string name)
        {
            data[name] = table;
        }

        public bool Prepare()
        {
            prepared = new XmlDocument();
            XmlElement root = (XmlElement)prepared.AppendChild(prepared.CreateElement("PreparedReport"));
            root.SetAttribute("Template", Path.GetFileName(template));
            foreach (var p in parameters)
            {
                XmlElement el = (XmlElement)root.AppendChild(prepared.CreateElement("Parameter"));
                el.SetAttribute("Name", p.Key);
                el.SetAttribute("Value", Convert.ToString(p.Value));
            }
            foreach (var d in data)
            {
                XmlElement el = (XmlElement)root.AppendChild(prepared.CreateElement("Data"));
                el.SetAttribute("Name", d.Key);
                foreach (DataRow row in d.Value.Rows)
                {
                    XmlElement r = (XmlElement)el.AppendChild(prepared.CreateElement("Row"));
                    foreach (DataColumn c in d.Value.Columns)
                        r.SetAttribute(c.ColumnName, Convert.ToString(row[c]));
                }
            }
            return true;
        }

        /// <summary>Saves the prepared report (.fpx).</summary>
        public void SavePrepared(string fileName)
        {
            prepared.Save(fileName);
        }
    }
}

namespace FastReport.Utils
{
    public static class Res
    {
        /// <summary>Name of the loaded locale (its root element's Name attribute).</summary>
        public static string LocaleName = "English";

        public static void LoadLocale(Stream stream)
        {
            var doc = new System.Xml.XmlDocument();
            doc.Load(stream);
            LocaleName = doc.DocumentElement.GetAttribute("Name");
        }
    }
}
