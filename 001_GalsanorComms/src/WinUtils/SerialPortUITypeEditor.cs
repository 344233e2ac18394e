/*
 * PropertyGrid editor that shows a port name as a drop-down list of the serial ports the system
 * currently reports. The chosen name replaces the edited value.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO.Ports;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Galsanor.WinUtils
{
    /// <summary>
    /// Выпадающий список последовательных портов системы для PropertyGrid.
    /// </summary>
    public class SerialPortUITypeEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            var edSvc = provider?.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
            // Without the editor service, for example a null provider, the value is returned
            // unchanged.
            if (edSvc == null) return value;
            ListBox lb = new ListBox() { BorderStyle = BorderStyle.None };
            lb.Items.AddRange(SerialPort.GetPortNames());
            // A value not among the listed ports leaves nothing selected.
            lb.SelectedItem = value;
            lb.Click += (s, e) => edSvc.CloseDropDown();
            edSvc.DropDownControl(lb);
            // DropDownControl returns once the drop-down closes. Closing it without a selection
            // keeps the old value through ??.
            return lb.SelectedItem ?? value;
        }
    }
}
