// Stand-in for the FastReport .NET report library (a commercial report designer and renderer),
// which no package registry here serves. Design shows a plain window in place of the designer.
using System.IO;
using System.Windows.Forms;

namespace FastReport
{
    public class Report
    {
        public void Design()
        {
            using (Form f = new Form() { Text = "FastReport (" + Utils.Res.LocaleName + ")", Width = 640, Height = 480 })
                Application.Run(f);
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
