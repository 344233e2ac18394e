/*
 * Starts the Technolog program through the Ui helper with command-line options and checks what it
 * shows: the main window title and test boxes, the about box, the help message, and how profiles
 * are loaded. Profiles are copied from the shipped Spt944 profile, sometimes altered, and passed
 * to Program.Init directly to check which ones are refused and when the saved settings change.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Technolog;
using Xunit;

namespace Tests.Technolog
{
	public class StartTests : IDisposable
	{
		/// <summary>
		/// Reset runs before and after every test because the tests share static state such as
		/// Program.AdmMode, Program.CurrentTestSet and MainForm.Instance.
		/// </summary>
		public StartTests() { Ui.Reset(); }
		public void Dispose() { Ui.Reset(); }

		/// <summary>
		/// Writes Profiles/&lt;name&gt;.profile with the set name replaced by name, then applies
		/// change if given; for example, ProfileCopy("Копия") returns the path of Копия.profile.
		/// </summary>
		static string ProfileCopy(string name, Func<string, string> change = null)
		{
			string text = File.ReadAllText(Ui.Path("Profiles/Spt944.profile")).Replace("СПТ944 приёмо-сдаточные испытания", name);
			string path = Ui.Path("Profiles/" + name + ".profile");
			File.WriteAllText(path, change == null ? text : change(text));
			return path;
		}

		[Fact]
		public void StartShowsTheProfileAndItsTests()
		{
			Thread t = Ui.Main("/title=Стенд 2");
			Form main = Ui.WaitMain();
			// The title joins the /title value, the set name, its type in parentheses, and the
			// port and baud rate in brackets.
			Assert.Equal("Technolog - Стенд 2 - СПТ944 приёмо-сдаточные испытания (СПТ944) [/tmp/technolog/meter, 2400 бод]", Ui.On(main, () => main.Text));
			var boxes = Ui.Field<FlowLayoutPanel>(main, "testsPanel").Controls.Cast<Control>();
			Assert.Equal(new[] { "Прошивка", "Заводской номер", "База данных", "Диагностика", "Интерфейс", "Частота", "Форматирование FLASH", "Ключ защиты", "Штрихкод",
				"Вычисления", "Дискретные входы", "Дискретные выходы", "Метрология" }, boxes.Select(b => b.Text));
			Ui.Close(main);
			Assert.True(t.Join(10000));
		}

		[Fact]
		public void AboutOptionShowsTheAboutBox()
		{
			// With /about present, the about box appears and no main form is ever created.
			Thread t = Ui.Main("/about", "/bogus");
			Form about = Ui.WaitForm(f => f is AboutBox);
			Assert.Contains("Technolog", Ui.On(about, () => string.Join(" ", about.Controls.Cast<Control>().Select(c => c.Text))));
			Ui.Close(about);
			Assert.True(t.Join(10000));
			Assert.Null(MainForm.Instance);
		}

		[Fact]
		public void UnknownOptionShowsTheHelp()
		{
			Assert.True(Ui.Main("/bogus").Join(20000));
			Assert.Contains(Ui.MessagesShown(), m => m.StartsWith("Опции командной строки"));
			Assert.Null(MainForm.Instance);
		}

		[Fact]
		public void ProfileOptionIsForOneRunAndSwitchProfileKeepsIt()
		{
			string path = ProfileCopy("Копия");
			Thread t = Ui.Main("/profile=" + path);
			Form main = Ui.WaitMain();
			Assert.Contains("Копия", Ui.On(main, () => main.Text));
			Ui.Close(main);
			t.Join(10000);
			// The /profile option leaves the saved profile as it was.
			Assert.Equal("$(TECHNO)\\Profiles\\Spt944.profile", Settings.Load(Program.settingsFile).Profile);

			// With true, Init saves the profile with $(TECHNO) in place of the directory and
			// forward slashes.
			Program.Init(path, true);
			Assert.Equal("Копия", Program.CurrentTestSet.Name);
			Assert.Equal("$(TECHNO)/Profiles/Копия.profile", Settings.Load(Program.settingsFile).Profile);
		}

		[Fact]
		public void ProfileWithWrongHashIsRefusedUnlessAdm()
		{
			// Widening the range changes the text, so the hash no longer matches.
			string path = ProfileCopy("Подделка", s => s.Replace("0.95 .. 1.05", "0.50 .. 1.50"));
			Program.Init(path, false);
			Assert.Null(Program.CurrentTestSet);
			Assert.Contains(Ui.MessagesShown(), m => m.Contains("профиль повреждён"));

			Program.AdmMode = true;
			Program.Init(path, false);
			Assert.Equal("Подделка", Program.CurrentTestSet.Name);

			// a profile of an unknown type is refused, and the settings stay
			Program.Init(Path.ChangeExtension(path, ".txt"), false);
			Assert.Contains(Ui.MessagesShown(), m => m.StartsWith("неподдерживаемый тип профиля"));
			Assert.Equal("$(TECHNO)\\Profiles\\Spt944.profile", Settings.Load(Program.settingsFile).Profile);
		}
	}
}
