/*
 * SettingsObject limits the grid to properties marked with ParameterAttribute and wraps each in a
 * SettingDescriptor, which shows the attribute's name and reads and writes the copy. The Operator
 * property gets a drop-down of OperatorsList. ok_Click adds a new operator name to that list, then
 * puts the copy in Program.Settings and saves it to Program.settingsFile.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Technolog
{
	/// <summary>
	/// Диалог настроек программы: правится копия Program.Settings, по OK она сохраняется.
	/// </summary>
	public class SettingsForm : Form
	{
		private Settings edited;
		private PropertyGrid grid = new PropertyGrid() { Dock = DockStyle.Fill, ToolbarVisible = false, PropertySort = PropertySort.NoSort };

		public SettingsForm()
		{
			Text = "Настройки";
			Width = 560;
			Height = 520;
			StartPosition = FormStartPosition.CenterParent;

			// a copy, so that Cancel leaves the settings as they were
			XmlSerializer xs = new XmlSerializer(typeof(Settings));
			using (StringWriter sw = new StringWriter())
			{
				// The copy comes from an XML round trip. Members the XmlSerializer does not write,
				// such as non-public fields or [XmlIgnore] members, keep the values the Settings
				// constructor gives them rather than those of Program.Settings.
				xs.Serialize(sw, Program.Settings);
				edited = (Settings)xs.Deserialize(new StringReader(sw.ToString()));
			}
			grid.SelectedObject = new SettingsObject(edited);

			FlowLayoutPanel buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
			Button cancel = new Button() { Text = "Отмена", DialogResult = DialogResult.Cancel };
			// OK has no DialogResult of its own. ok_Click sets it last, so the form closes only
			// once Save has returned.
			Button ok = new Button() { Text = "OK" };
			Button conditions = new Button() { Text = "Сохранить условия поверки", AutoSize = true };
			ok.Click += ok_Click;
			// Saves the conditions from the edited copy at once, even if the dialog is then
			// cancelled.
			conditions.Click += (s, e) => Settings.SaveConditionsXML(edited.ConditionsXML, edited.Temperature, edited.Humidity, edited.Pressure);
			buttons.Controls.AddRange(new Control[] { cancel, ok, conditions });
			Controls.Add(grid);
			Controls.Add(buttons);
			AcceptButton = ok;
			CancelButton = cancel;
		}

		private void ok_Click(object sender, EventArgs e)
		{
			// a new operator name joins the list offered next time
			if (!String.IsNullOrWhiteSpace(edited.Operator) && !edited.OperatorsList.Contains(edited.Operator))
				edited.OperatorsList.Add(edited.Operator);
			Program.Settings = edited;
			edited.Save(Program.settingsFile);
			DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// Свойства настроек с атрибутом [Parameter], под его именем; оператор выбирается из списка.
		/// </summary>
		private class SettingsObject : CustomTypeDescriptor
		{
			private readonly Settings settings;

			public SettingsObject(Settings settings)
			{
				this.settings = settings;
			}

			public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
			{
				// The grid's attribute filter is ignored, and the same list is always returned.
				return GetProperties();
			}

			public override PropertyDescriptorCollection GetProperties()
			{
				// Properties appear in TypeDescriptor order, since PropertySort is NoSort. Each
				// descriptor reads and writes the settings object, not the component the grid
				// passes in.
				return new PropertyDescriptorCollection(TypeDescriptor.GetProperties(settings).Cast<PropertyDescriptor>()
					.Where(pd => pd.Attributes[typeof(ParameterAttribute)] != null)
					.Select(pd => new SettingDescriptor(pd, settings))
					.ToArray());
			}

			public override object GetPropertyOwner(PropertyDescriptor pd)
			{
				return this;
			}
		}

		/// <summary>
		/// A property of the edited settings under the name of its [Parameter].
		/// </summary>
		private class SettingDescriptor : PropertyDescriptor
		{
			private readonly PropertyDescriptor pd;
			private readonly Settings settings;

			public SettingDescriptor(PropertyDescriptor pd, Settings settings) : base(pd)
			{
				this.pd = pd;
				this.settings = settings;
			}

			public override string DisplayName { get { return ((ParameterAttribute)pd.Attributes[typeof(ParameterAttribute)]).Name; } }
			/// <summary>
			/// A new OperatorConverter is built on each call, so the drop-down follows the current
			/// OperatorsList.
			/// </summary>
			public override TypeConverter Converter { get { return Name == "Operator" ? new OperatorConverter(settings) : pd.Converter; } }
			public override Type ComponentType { get { return typeof(Settings); } }
			public override Type PropertyType { get { return pd.PropertyType; } }
			public override bool IsReadOnly { get { return false; } }
			public override object GetValue(object component) { return pd.GetValue(settings); }
			public override void SetValue(object component, object value) { pd.SetValue(settings, value); }
			public override bool CanResetValue(object component) { return false; }
			public override void ResetValue(object component) { }
			public override bool ShouldSerializeValue(object component) { return false; }
		}

		private class OperatorConverter : StringConverter
		{
			private readonly Settings settings;
			public OperatorConverter(Settings settings) { this.settings = settings; }
			public override bool GetStandardValuesSupported(ITypeDescriptorContext context) { return true; }
			public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
			{
				// GetStandardValuesExclusive is not overridden, so the list is not exclusive and a
				// name missing from it can still be typed.
				return new StandardValuesCollection(settings.OperatorsList);
			}
		}
	}
}
