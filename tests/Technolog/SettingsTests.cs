/*
 * Checks that edits made in the settings dialog and in the main form's parameter grid are saved:
 * the dialog writes to the settings file, and the grid writes local parameters and, only under
 * /adm, the profile. Values are changed through the grids' PropertyDescriptors on the UI thread,
 * and each test then reloads from disk to see what was kept.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Galsanor.Comms.Connections;
using Technolog;
using Technolog.M4T;
using Xunit;

namespace Tests.Technolog
{
	public class SettingsTests : IDisposable
	{
		public SettingsTests() { Ui.Reset(); }
		public void Dispose() { Ui.Reset(); }

		[Fact]
		public void SettingsDialogSavesWhatIsChanged()
		{
			Program.Settings = Settings.Load(Program.settingsFile);
			SettingsForm form = Ui.Show(() => new SettingsForm());
			Ui.On(form, () =>
			{
				PropertyDescriptor op = Ui.Shown(Ui.Field<PropertyGrid>(form, "grid"))["Operator"];
				Assert.Equal("Оператор", op.DisplayName);
				// The operator list offered in the grid comes from the settings.
				Assert.Equal(new[] { "Иванов И.И.", "Петров П.П." }, op.Converter.GetStandardValues(null).Cast<string>());
				op.SetValue(null, "Сидоров С.С.");
				// The OK button is the only button with Text "OK" inside the form's single
				// FlowLayoutPanel.
				form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
			});
			Ui.Close(form);
			Settings saved = Settings.Load(Program.settingsFile);
			Assert.Equal("Сидоров С.С.", saved.Operator);
			// A newly entered operator is also added to the saved operators list.
			Assert.Contains("Сидоров С.С.", saved.OperatorsList);
		}

		[Fact]
		public void ParameterGridSavesLocalParamsAndTheProfileOnlyUnderAdm()
		{
			string path = Ui.Path("Profiles/Грид.profile");
			// Works on a copy so the sample profile itself is never changed.
			File.Copy(Ui.Path("Profiles/Spt944.profile"), path, true);
			Thread t = Ui.Main("/profile=" + path);
			Form main = Ui.WaitMain();
			PropertyGrid grid = Ui.Field<PropertyGrid>(main, "paramGrid");
			Ui.On(main, () =>
			{
				PropertyDescriptorCollection props = Ui.Shown(grid);
				// Without /adm, the grid has to show only these parameters, compared in sorted
				// order.
				Assert.Equal(new[] { "deviceBaudRate", "devicePort", "devicePort941", "loaderPort", "sksPort", "snKeysFile" }, props.Cast<PropertyDescriptor>().Select(p => p.Name).OrderBy(n => n));
				props["deviceBaudRate"].SetValue(null, props["deviceBaudRate"].Converter.ConvertFromString("9600"));
				// The change handler is invoked by name, so the form reacts as it does to an edit
				// in the grid, and the title then ends with the new rate.
				Ui.Call(main, "paramGrid_PropertyValueChanged", grid, null);
				Assert.EndsWith("9600 бод]", main.Text);
			});
			Ui.Close(main);
			t.Join(10000);
			// Reloading the profile shows the baud rate was kept even without /adm.
			Assert.Equal(BaudRate.b9600, ((M4TestSet)TestSet.CreateFromProfile(path)).deviceBaudRate);

			t = Ui.Main("/adm", "/profile=" + path);
			main = Ui.WaitMain();
			grid = Ui.Field<PropertyGrid>(main, "paramGrid");
			Ui.On(main, () =>
			{
				ComboBox objects = Ui.Field<ComboBox>(main, "cbParamsObject");
				// Selecting the test in the combo box switches the grid to that test's parameters.
				objects.SelectedIndex = objects.FindStringExact("Тест: Вычисления");
				Ui.Shown(grid)["nr_Gm1"].SetValue(null, FloatRange.FromString("0.90 .. 1.10"));
				Ui.Call(main, "paramGrid_PropertyValueChanged", grid, null);
			});
			Ui.Close(main);
			t.Join(10000);
			// AdmMode is cleared before the profile is reloaded below.
			Program.AdmMode = false;
			// Reads nr_Gm1 through its ParameterAttribute field; the range has to come back with
			// both bounds at two decimals.
			Assert.Equal("0.90 .. 1.10", Program.GetFields<ParameterAttribute>(TestSet.CreateFromProfile(path).AllTests.Single(x => x.Name == "Вычисления")).Single(f => f.MemberInfo.Name == "nr_Gm1").Value.ToString());
		}
	}
}
