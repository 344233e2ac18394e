/*
 * Checks how profiles, float ranges, path macros and saved conditions are parsed or refused.
 * Profile writes an edited copy of the sample profile with its Hash element removed. The theories
 * pass such copies to TestSet.CreateFromProfile and expect either a specific error text or a
 * loaded test set.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Technolog;
using Xunit;

namespace Tests.Technolog
{
	public class RulesTests : IDisposable
	{
		public RulesTests() { Ui.Reset(); }
		public void Dispose() { Ui.Reset(); }

		/// <summary>
		/// The sample profile with one change and no hash (an unsigned profile).
		/// </summary>
		static string Profile(string from, string to)
		{
			string text = File.ReadAllText(Ui.Path("Profiles/Spt944.profile"));
			// Guards that the text to replace exists, so a theory cannot pass on an unchanged
			// profile.
			Assert.Contains(from, text);
			string path = Ui.Path("Profiles/Изменённый.profile");
			// an element's closing tag changes with it
			text = text.Replace(from, to).Replace(from.Replace("<", "</"), to.Replace("<", "</"));
			File.WriteAllText(path, Regex.Replace(text, "<Hash>.*</Hash>", ""));
			return path;
		}

		[Theory]
		[InlineData("Platform=\"Technolog\"", "Platform=\"Другая\"", "недопустимый идентификатор платформы в профиле")]
		[InlineData("TargetDevice=\"СПТ944\"", "TargetDevice=\"ХХХ\"", "целевой прибор ХХХ не поддерживается")]
		[InlineData("<Tests>", "<Tasks>", "нарушена структура профиля")]
		[InlineData("Technolog.Spt944.DigitalInputs", "Technolog.Spt944.Nothing", "Класс Technolog.Spt944.Nothing не найден")]
		[InlineData("<Param ID=\"nr_Gm1\" Value=\"0.95 .. 1.05\" />", "<Param ID=\"nr_Gm1\" Value=\"0.9 .. 1.05\" />", "количество знаков в дробных частях не совпадает")]
		public void BrokenProfileIsRefused(string from, string to, string message)
		{
			var ex = Assert.ThrowsAny<Exception>(() => TestSet.CreateFromProfile(Profile(from, to)));
			Assert.Contains(message, ex.Message);
		}

		[Fact]
		public void UnsignedProfileLoadsAndDisabledUnknownTestAndUnknownParamAreSkipped()
		{
			// The replacement disables the first test under an unknown class with an unknown
			// param, closes it, and opens a new enabled test named "x" that keeps the original
			// test's remaining attributes and body.
			string path = Profile("Class=\"Technolog.Spt944.DigitalInputs\" Name=\"Дискретные входы\" Description=\"Проверка дискретных входов\" Enabled=\"True\"",
				"Class=\"Technolog.Spt944.Nothing\" Name=\"Дискретные входы\" Description=\"Проверка дискретных входов\" Enabled=\"False\"><Param ID=\"x\" Value=\"1\" /></Test><Test Class=\"Technolog.Spt944.DigitalOutputs\" Name=\"x\" Enabled=\"True\"");
			// An unknown param in an enabled test has to be reported as a message rather than
			// thrown.
			File.WriteAllText(path, File.ReadAllText(path).Replace("<Param ID=\"sks_R\" Value=\"95.1\" />", "<Param ID=\"unknown\" Value=\"1\" />"));
			TestSet ts = TestSet.CreateFromProfile(path);
			// After the first nine tests, the disabled unknown test must be absent and "x" must
			// stand in its place.
			Assert.Equal(new[] { "Вычисления", "x", "Дискретные выходы", "Метрология" }, ts.AllTests.Skip(9).Select(t => t.Name));
			Assert.Contains(Ui.MessagesShown(), m => m.Contains("поле опции \"unknown\" не найдено"));
		}

		[Theory]
		[InlineData("0.50 .. 1.25", 1.25, true)]
		[InlineData("0.50 .. 1.25", 1.26, false)]
		[InlineData("-1 .. 1", -1.01, false)]
		public void FloatRangeChecksItsBounds(string range, double value, bool inside)
		{
			Assert.Equal(inside, FloatRange.FromString(range).Check(value));
		}

		[Theory]
		[InlineData("2 .. 1", "левая граница")]
		[InlineData("1", "некорректная входная строка")]
		public void FloatRangeRefusesBadText(string range, string message)
		{
			Assert.Contains(message, Assert.ThrowsAny<Exception>(() => FloatRange.FromString(range)).Message);
		}

		[Fact]
		public void PathsAndReportNamesExpandTheirMacros()
		{
			// Loads the settings so WORKPLACEID and ReportSeqNo have values to expand.
			Program.Settings = Settings.Load(Program.settingsFile);
			Assert.Equal("$(TECHNO)/Reports/a.fpx", RelativeFilename.MakeRelativePath(Program.exePath + "/Reports/a.fpx"));
			// Macro names match in any case: $(techno), $(Techno) and $(TECHNO) all expand to
			// exePath.
			Assert.Equal(Program.exePath + "/Reports/a.fpx", new RelativeFilename("$(techno)/Reports/a.fpx").ToString());
			Assert.Equal(Program.exePath + "/ТЕСТ001_1.fpx", Settings.ExpandFilenameTempate("$(Techno)/$(WORKPLACEID)_$(ReportSeqNo).fpx"));
			// An unknown macro is refused, and so is an unclosed "$(".
			Assert.Contains("неподдерживаемое макро", Assert.ThrowsAny<Exception>(() => RelativeFilename.InterpretRelativePath("$(HOME)/a")).Message);
			Assert.Contains("некорректный формат", Assert.ThrowsAny<Exception>(() => Settings.ExpandFilenameTempate("$(Techno")).Message);
		}

		[Fact]
		public void SavedConditionsAreReadBackIntoTheSettings()
		{
			Settings.SaveConditionsXML("$(Techno)/Conditions.xml", "21.5", "40", "99.1");
			// The values are saved first, then UseConditionsXML is switched on, so Load takes
			// temperature, humidity and pressure from the saved file as strings.
			File.WriteAllText(Program.settingsFile, File.ReadAllText(Program.settingsFile).Replace("<UseConditionsXML>false", "<UseConditionsXML>true"));
			Settings s = Settings.Load(Program.settingsFile);
			Assert.Equal(new[] { "21.5", "40", "99.1" }, new[] { s.Temperature, s.Humidity, s.Pressure });
		}
	}
}
