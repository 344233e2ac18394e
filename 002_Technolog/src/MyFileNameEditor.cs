/*
 * Lets a property grid pick a file through a modal open-file dialog and stores the choice as a
 * RelativeFilename. The filter string given to the constructor is applied to the dialog. The
 * current value's directory, with a leading macro expanded by
 * RelativeFilename.InterpretRelativePath, becomes the starting folder.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.IO;

namespace Technolog
{
    public class MyFileNameEditor : UITypeEditor
    {
        private OpenFileDialog ofd;
        private string sFilters;

        public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public MyFileNameEditor(string filtersString)
        {
            sFilters = filtersString;
        }

        public override object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // When the context, provider or editor service is missing, or the dialog is cancelled,
            // control falls through to the base editor with the value untouched.
            if (context != null && provider != null)
            {
                IWindowsFormsEditorService editorService = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
                if (editorService != null)
                {
                    using (ofd = new OpenFileDialog())
                    {
                        if (!String.IsNullOrEmpty(Convert.ToString(value)))
                        {
                            string initialDir = Path.GetDirectoryName(RelativeFilename.InterpretRelativePath(value.ToString()));
                            ofd.InitialDirectory = initialDir;
                        }
                        if (!String.IsNullOrEmpty(sFilters))
                        {
                            ofd.Filter = sFilters;
                        }
                        ofd.FileName = "";
                        if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            // A path under Program.exePath comes back with that prefix replaced by
                            // $(TECHNO).
                            return new RelativeFilename(ofd.FileName);
                        }
                    }
                }

            }
            return base.EditValue(context, provider, value);
        }
    }

}
