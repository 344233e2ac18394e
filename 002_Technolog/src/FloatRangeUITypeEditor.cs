/*
 * Lets a property grid edit a FloatRange in a drop-down that hosts a FloatRangeEditor control, and
 * takes back its Value once the drop-down closes.
 */
using System;
using System.Linq;
using System.Drawing.Design;
using System.ComponentModel;
using System.Windows.Forms.Design;
using Technolog;

namespace Technolog {
	public class FloatRangeUITypeEditor : UITypeEditor {
		public override UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context) {
			return UITypeEditorEditStyle.DropDown;
		}

		public override bool IsDropDownResizable {
			get {
				return false;
			}
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) {
			IWindowsFormsEditorService edSvc = null;

			if (provider != null) {
				edSvc = provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
			}

			// Without the editor service nothing is shown and the incoming value is returned
			// unchanged. A value that is not a FloatRange reaches the control as null.
			if (edSvc != null) {
				FloatRangeEditor fre = new FloatRangeEditor(value as FloatRange);
				edSvc.DropDownControl(fre);  // opens the control
				value = fre.Value;        // Takes the value from the control
			}
			return value;
		}
	}
}
