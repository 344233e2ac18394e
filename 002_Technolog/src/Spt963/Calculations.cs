/*
 * Checks a device's accumulated totals against fixed SKS6 stand measures and against its own
 * hourly archive. InternalExecute sets the stand measures, resets the device, sets its clock,
 * starts counting and waits about seven minutes. It then checks how far the device clock moved and
 * reads three copies of the 10:00 hourly record, which must be identical. The spt963vars table
 * drives the rest: each tag is read, its range and result fields are found by name through
 * reflection, and the value is shown in the Spt6ResultsFrame grid and compared with the archive
 * field that the header maps to its channel and ordinal. The steps must run in this order because
 * each relies on the device state left by the one before.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Galsanor.Comms.Protocols.SPBus;
using System.Linq;
using System.Reflection;

using Galsanor;
using Technolog.SP6T;

namespace Technolog.Spt963
{
	/// <summary>
	/// Parameter fields are set from outside and result fields receive the formatted totals;
	/// InternalExecute finds both by field name, so renaming a field breaks the lookup.
	/// </summary>
	class Calculations : Test
	{
		/// <summary>
		/// Sent to the stand with Set_R and shown in the step text in ohms.
		/// </summary>
		[Parameter(Description = "СКС6 мера R", Editor = EditorKind.SKS6_R)]
		public double sks_R;

		/// <summary>
		/// Applied to current channels 0, 1 and 2 alike; channel 3 takes sks_I3 instead.
		/// </summary>
		[Parameter(Description = "СКС6 мера I0..I2", Editor = EditorKind.SKS6_I)]
		public double sks_I02;

		[Parameter(Description = "СКС6 мера I3", Editor = EditorKind.SKS6_I)]
		public double sks_I3;

		/// <summary>
		/// Applied to both frequency channels, 0 and 1.
		/// </summary>
		[Parameter(Description = "СКС6 меры F0, F1", Editor = EditorKind.SKS6_F)]
		public double sks_F;


		#region Ranges & Results

		/// <summary>
		/// Each mVar names its range field by string, so one range serves every channel in its
		/// description, e.g. nr_Mt17 checks both Mт1 and Mт7.
		/// </summary>
		[Parameter(Description = "Диапазон Mт1,7")]
		public FloatRange nr_Mt17;

		[Parameter(Description = "Диапазон Mт2,8")]
		public FloatRange nr_Mt28;

		[Parameter(Description = "Диапазон Mт3,9,13")]
		public FloatRange nr_Mt313;

		[Parameter(Description = "Диапазон Mт4,10,14")]
		public FloatRange nr_Mt414;

		[Parameter(Description = "Диапазон Mт5,11,15")]
		public FloatRange nr_Mt515;

		[Parameter(Description = "Диапазон Mт6,12,16")]
		public FloatRange nr_Mt616;

		/// <summary>
		/// Receives the text written to grid column 3; the field name comes from the mVar name with
		/// Cyrillic т and п replaced by Latin t and p.
		/// </summary>
		[Result(Description = "Измеренное значение Mт1")]
		public String Mt1;

		[Result(Description = "Измеренное значение Mт2")]
		public String Mt2;

		[Result(Description = "Измеренное значение Mт3")]
		public String Mt3;

		[Result(Description = "Измеренное значение Mт4")]
		public String Mt4;

		[Result(Description = "Измеренное значение Mт5")]
		public String Mt5;

		[Result(Description = "Измеренное значение Mт6")]
		public String Mt6;

		[Result(Description = "Измеренное значение Mт7")]
		public String Mt7;

		[Result(Description = "Измеренное значение Mт8")]
		public String Mt8;

		[Result(Description = "Измеренное значение Mт9")]
		public String Mt9;

		[Result(Description = "Измеренное значение Mт10")]
		public String Mt10;

		[Result(Description = "Измеренное значение Mт11")]
		public String Mt11;

		[Result(Description = "Измеренное значение Mт12")]
		public String Mt12;

		[Result(Description = "Измеренное значение Mт13")]
		public String Mt13;

		[Result(Description = "Измеренное значение Mт14")]
		public String Mt14;

		[Result(Description = "Измеренное значение Mт15")]
		public String Mt15;

		[Result(Description = "Измеренное значение Mт16")]
		public String Mt16;

		[Result(Description = "Измеренное значение Wт1")]
		public String Wt1;

		[Result(Description = "Измеренное значение Wт2")]
		public String Wt2;

		[Result(Description = "Измеренное значение Wт3")]
		public String Wt3;

		[Result(Description = "Измеренное значение Wт4")]
		public String Wt4;

		[Result(Description = "Измеренное значение Wт5")]
		public String Wt5;

		[Result(Description = "Измеренное значение Wт6")]
		public String Wt6;

		[Result(Description = "Измеренное значение Wт7")]
		public String Wt7;

		[Result(Description = "Измеренное значение Wт8")]
		public String Wt8;

		[Result(Description = "Измеренное значение Wт9")]
		public String Wt9;

		[Result(Description = "Измеренное значение Wт10")]
		public String Wt10;

		[Result(Description = "Измеренное значение Wт11")]
		public String Wt11;

		[Result(Description = "Измеренное значение Wт12")]
		public String Wt12;

		[Result(Description = "Измеренное значение Wт13")]
		public String Wt13;

		[Result(Description = "Измеренное значение Wт14")]
		public String Wt14;

		[Result(Description = "Измеренное значение Wт15")]
		public String Wt15;

		[Result(Description = "Измеренное значение Wт16")]
		public String Wt16;
		
		[Parameter(Description = "Диапазон Wт1,7")]
		public FloatRange nr_Wt17;

		[Parameter(Description = "Диапазон Wт2,8")]
		public FloatRange nr_Wt28;

		[Parameter(Description = "Диапазон Wт3,9,13")]
		public FloatRange nr_Wt313;

		[Parameter(Description = "Диапазон Wт4,10,14")]
		public FloatRange nr_Wt414;

		[Parameter(Description = "Диапазон Wт5,11,15")]
		public FloatRange nr_Wt515;

		[Parameter(Description = "Диапазон Wт6,12,16")]
		public FloatRange nr_Wt616;

		[Result(Description = "Измеренное значение Vт3")]
		public String Vt3;

		[Result(Description = "Измеренное значение Vт4")]
		public String Vt4;

		[Result(Description = "Измеренное значение Vт5")]
		public String Vt5;

		[Result(Description = "Измеренное значение Vт6")]
		public String Vt6;

		[Result(Description = "Измеренное значение Vт7")]
		public String Vt7;

		[Result(Description = "Измеренное значение Vт8")]
		public String Vt8;

		[Result(Description = "Измеренное значение Vт9")]
		public String Vt9;

		[Result(Description = "Измеренное значение Vт10")]
		public String Vt10;

		[Result(Description = "Измеренное значение Vт11")]
		public String Vt11;

		[Result(Description = "Измеренное значение Vт12")]
		public String Vt12;

		[Result(Description = "Измеренное значение Vт13")]
		public String Vt13;

		[Result(Description = "Измеренное значение Vт14")]
		public String Vt14;

		[Result(Description = "Измеренное значение Vт15")]
		public String Vt15;

		[Result(Description = "Измеренное значение Vт16")]
		public String Vt16;

		[Parameter(Description = "Диапазон Vт3,9,13")]
		public FloatRange nr_Vt313;

		[Parameter(Description = "Диапазон Vт4,10,14")]
		public FloatRange nr_Vt414;

		[Parameter(Description = "Диапазон Vт5,11,15")]
		public FloatRange nr_Vt515;

		[Parameter(Description = "Диапазон Vт6,12,16")]
		public FloatRange nr_Vt616;

		[Result(Description = "Измеренное значение dMп1")]
		public String dMp1;

		[Result(Description = "Измеренное значение dMп2")]
		public String dMp2;

		[Result(Description = "Измеренное значение dMп3")]
		public String dMp3;

		[Result(Description = "Измеренное значение dMп4")]
		public String dMp4;

		[Result(Description = "Измеренное значение dMп5")]
		public String dMp5;

		[Result(Description = "Измеренное значение dMп6")]
		public String dMp6;

		[Result(Description = "Измеренное значение dMп7")]
		public String dMp7;

		[Result(Description = "Измеренное значение dMп8")]
		public String dMp8;

		[Parameter(Description = "Диапазон dMп1,7")]
		public FloatRange nr_dMp17;

		[Parameter(Description = "Диапазон dMп2,8")]
		public FloatRange nr_dMp28;

		[Parameter(Description = "Диапазон dMп3")]
		public FloatRange nr_dMp3;

		[Parameter(Description = "Диапазон dMп4")]
		public FloatRange nr_dMp4;

		[Parameter(Description = "Диапазон dMп5")]
		public FloatRange nr_dMp5;

		[Parameter(Description = "Диапазон dMп6")]
		public FloatRange nr_dMp6;

		[Result(Description = "Измеренное значение dWп1")]
		public String dWp1;

		[Result(Description = "Измеренное значение dWп2")]
		public String dWp2;

		[Result(Description = "Измеренное значение dWп3")]
		public String dWp3;

		[Result(Description = "Измеренное значение dWп4")]
		public String dWp4;

		[Result(Description = "Измеренное значение dWп5")]
		public String dWp5;

		[Result(Description = "Измеренное значение dWп6")]
		public String dWp6;

		[Result(Description = "Измеренное значение dWп7")]
		public String dWp7;

		[Result(Description = "Измеренное значение dWп8")]
		public String dWp8;

		[Parameter(Description = "Диапазон dWп1,7")]
		public FloatRange nr_dWp17;

		[Parameter(Description = "Диапазон dWп2,8")]
		public FloatRange nr_dWp28;

		[Parameter(Description = "Диапазон dWп3")]
		public FloatRange nr_dWp3;

		[Parameter(Description = "Диапазон dWп4")]
		public FloatRange nr_dWp4;

		[Parameter(Description = "Диапазон dWп5")]
		public FloatRange nr_dWp5;

		[Parameter(Description = "Диапазон dWп6")]
		public FloatRange nr_dWp6;




		#endregion

		/// <summary>
		/// Visual steps at positions 0 to 3, made active in turn as the run advances.
		/// </summary>
		VSLabel stSks;
		VSProgressBar stWait;
		VSLabel stRead;
		VSUserControl stResults;

		/// <summary>
		/// Grid rows in order; each mVar's rowIndex equals its position here.
		/// </summary>
		mVar[] devVars;
		//Все архивы в этом тесте перезерутся при сбросе прибора в этом же тесте - не мудрим

		Technolog.SP6T.Spt6ResultsFrame MyFrame;
		/// <summary>
		/// Taken from OwnerSet at the start of every run; all device and stand calls go through it.
		/// </summary>
		Technolog.SP6T.SPBusTestSet ts;

		/// <summary>
		/// 60 checked totals, each with the device tag, the display name that also yields the
		/// result field name, the range field name, and the base archive ordinal: 210 for Mт, 220
		/// for Vт, 215 for Wт, 400 for dMп and 405 for dWп.
		/// </summary>
		mVar[] spt963vars = {
			               //т1  7
			               new mVar("160т01", "Mт1","nr_Mt17",210),
			               new mVar("160т07", "Mт7","nr_Mt17",210),
			               //т 2 8
			               new mVar("160т02", "Mт2","nr_Mt28",210),
			               new mVar("160т08", "Mт8","nr_Mt28",210),
			               //т 3 9 13
						   new mVar("160т03", "Mт3","nr_Mt313",210),
						   new mVar("160т09", "Mт9","nr_Mt313",210),
						   new mVar("160т13", "Mт13","nr_Mt313",210),
			               //т 4 10 14
						   new mVar("160т04", "Mт4","nr_Mt414",210),
						   new mVar("160т10", "Mт10","nr_Mt414",210),
						   new mVar("160т14", "Mт14","nr_Mt414",210),
			               //т 5 11 15
						   new mVar("160т05", "Mт5","nr_Mt515",210),
						   new mVar("160т11", "Mт11","nr_Mt515",210),
						   new mVar("160т15", "Mт15","nr_Mt515",210),
			               //т 6 12 16
						   new mVar("160т06", "Mт6","nr_Mt616",210),
						   new mVar("160т12", "Mт12","nr_Mt616",210),
						   new mVar("160т16", "Mт16","nr_Mt616",210),
			               //V3 9 13
						   new mVar("163т03", "Vт3","nr_Vt313",220),
						   new mVar("163т09", "Vт9","nr_Vt313",220),
						   new mVar("163т13", "Vт13","nr_Vt313",220),
			               //V4 10 14
						   new mVar("163т04", "Vт4","nr_Vt414",220),
						   new mVar("163т10", "Vт10","nr_Vt414",220),
						   new mVar("163т14", "Vт14","nr_Vt414",220),
			               //V5 11 15
						   new mVar("163т05", "Vт5","nr_Vt515",220),
						   new mVar("163т11", "Vт11","nr_Vt515",220),
						   new mVar("163т15", "Vт15","nr_Vt515",220),
			               //V6 12 16
						   new mVar("163т06", "Vт6","nr_Vt616",220),
						   new mVar("163т12", "Vт12","nr_Vt616",220),
						   new mVar("163т16", "Vт16","nr_Vt616",220),

			               new mVar("360п1", "dMп1","nr_dMp17",400),
			               new mVar("360п2", "dMп2","nr_dMp28",400),
			               new mVar("360п3", "dMп3","nr_dMp3",400),
			               new mVar("360п4", "dMп4","nr_dMp4",400),
			               new mVar("360п5", "dMп5","nr_dMp5",400),
			               new mVar("360п6", "dMп6","nr_dMp6",400),
			               new mVar("360п7", "dMп7","nr_dMp17",400),
			               new mVar("360п8", "dMп8","nr_dMp28",400),

			               //Wт1,7
			               new mVar("161т01", "Wт1","nr_Wt17",215),
			               new mVar("161т07", "Wт7","nr_Wt17",215),
			               //Wт 2 8
			               new mVar("161т02", "Wт2","nr_Wt28",215),
			               new mVar("161т08", "Wт8","nr_Wt28",215),
			               //Wт 3 9 13
						   new mVar("161т03", "Wт3","nr_Wt313",215),
						   new mVar("161т09", "Wт9","nr_Wt313",215),
						   new mVar("161т13", "Wт13","nr_Wt313",215),
			               //Wт 4 10 14
						   new mVar("161т04", "Wт4","nr_Wt414",215),
						   new mVar("161т10", "Wт10","nr_Wt414",215),
						   new mVar("161т14", "Wт14","nr_Wt414",215),
			               //Wт 5 11 15
						   new mVar("161т05", "Wт5","nr_Wt515",215),
						   new mVar("161т11", "Wт11","nr_Wt515",215),
						   new mVar("161т15", "Wт15","nr_Wt515",215),
			               //Wт 6 12 16
						   new mVar("161т06", "Wт6","nr_Wt616",215),
						   new mVar("161т12", "Wт12","nr_Wt616",215),
						   new mVar("161т16", "Wт16","nr_Wt616",215),

			               new mVar("361п1", "dWп1","nr_dWp17",405),
			               new mVar("361п2", "dWп2","nr_dWp28",405),
			               new mVar("361п3", "dWп3","nr_dWp3",405),
			               new mVar("361п4", "dWп4","nr_dWp4",405),
			               new mVar("361п5", "dWп5","nr_dWp5",405),
			               new mVar("361п6", "dWп6","nr_dWp6",405),
			               new mVar("361п7", "dWп7","nr_dWp17",405),
			               new mVar("361п8", "dWп8","nr_dWp28",405),
		               };

		/// <summary>
		/// One checked total. range, rowIndex and value are filled during InternalExecute.
		/// </summary>
		internal class mVar
		{
			/// <summary>
			/// Passed to ReadTags and to SplitTagName, whose channel part selects archive
			/// descriptors.
			/// </summary>
			internal string tag;
			internal string name;
			internal string rangeVarName;
			/// <summary>
			/// Record copy k (k from 0 to 2) is matched against the descriptor with ordinal
			/// hourArchiveOrdinal + k.
			/// </summary>
			internal int hourArchiveOrdinal;

			/// <summary>
			/// Copied from the named range field on each run; stays null when that field is unset.
			/// </summary>
			internal FloatRange range;
			/// <summary>
			/// Set to the entry's index in devVars, so rows follow table order.
			/// </summary>
			internal int rowIndex;
			/// <summary>
			/// Keeps its earlier value when the tag text fails to parse.
			/// </summary>
			internal double value;

			public mVar(string tag, string name, string rangeVarName, int hourArchiveOrdinal)
			{
				this.tag = tag;
				this.name = name;
				this.rangeVarName = rangeVarName;
				this.hourArchiveOrdinal = hourArchiveOrdinal;
			}
		}

		/// <summary>
		/// Builds the four visual steps at fixed positions 0 to 3 and the grid they show.
		/// </summary>
		public Calculations(TestSet Set, string Name, string Description, string[] Args)
			: base(Set, Name, Description, Args)
		{
			stSks = new VSLabel(this, 0, "Установка мер стенда СКС6", "");
			stWait = new VSProgressBar(this, 1, "Ожидание результатов измерений");
			// Must come before the frame below, which takes devVars.Length as its row count.
			devVars = spt963vars;
			stRead = new VSLabel(this, 2, "Чтение результатов", "");
			this.MyFrame = new Spt6ResultsFrame(devVars.Length);
			
			stResults = new VSUserControl(this, 3, "Результаты измерений", MyFrame, UserControlHeightMode.Fixed);
		}

		/// <summary>
		/// Runs in a fixed order: stand setup, reset, clock set, counting window, clock check,
		/// archive comparison, then reading and checking the totals. Any ETestFailure ends the run
		/// where it is raised; out-of-range totals are collected and reported only after every row
		/// is shown.
		/// </summary>
		protected override void InternalExecute()
		{
			// The owner must be an SPBusTestSet, since its stand, tag and archive methods are used
			// throughout.
			ts = OwnerSet as Technolog.SP6T.SPBusTestSet;

			// Range and result fields are found by name through reflection.
			var fields = GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);

			// Clears the grid from any previous run before new values are written.
			MyFrame.ResetVisuals();
			ts.Connect();
			ts.SwitchDbMode(Spt6DbMode.Verify, DBModeSwitchOptions.None);

			stSks.Active = true;
			stSks.Text = "...";
			// The stand is opened before any measure is set, and the FN mode switch follows the
			// measures.
			ts.OpenSks();
			ts.sks6.Set_R(sks_R);
			ts.sks6.Set_I(0, sks_I02); 
			ts.sks6.Set_I(1, sks_I02); 
			ts.sks6.Set_I(2, sks_I02); 
			ts.sks6.Set_I(3, sks_I3);  
			ts.sks6.Set_F(0, sks_F);   
			ts.sks6.Set_F(1, sks_F);   
			ts.sks6.SwitchFNMode(Sks.FNMode.F);

			String PrevSksText = "I0-2=" + sks_I02.ToString() + " мА; I3=" + sks_I3.ToString() + " мА; R=" + sks_R.ToString() + " Ом; F=" + sks_F.ToString() + " Гц";
			stSks.Text = PrevSksText + "    пауза 15 с...";
			// Fifteen one-second sleeps give the 15 second pause shown in the step text.
			for (int i = 0; i < 15; i++) Sleep(1 * 1000);
			stSks.Text = PrevSksText;

			// Writes 1 to 026н01 and, two seconds later, expects it to read back 0; any other text
			// fails the test.
			ts.WriteTag("026н01", "1");
			Sleep(2 * 1000);
			if (ts.ReadTag("026н01") != "0") throw new ETestFailure("ошибка сброса прибора");

			// 09:53:00 plus the roughly seven minutes of counting checked below reaches 10:00, the
			// hour firstHourDateTime asks for when the records are read.
			ts.WriteTag("020", "01-01-07"); //Установка начала записи почасовых в 10:00 01.01.2007
			ts.WriteTag("021", "09-53-00"); //Установка начала записи почасовых в 10:00 01.01.2007

			// Two stamps taken together: the local one times the wait loop, the device one
			// measures how far the device clock moves.
			DateTime t1 = ts.GetDeviceTime();
			DateTime deviceTimeSynchonized = DateTime.Now;


			// The wait is timed from the local stamp taken just before this write; a read back
			// other than 1 means counting did not start.
			ts.WriteTag("026н00", "1");
			if (ts.ReadTag("026н00") != "1") throw new ETestFailure("ошибка запуска счета прибора");


			stWait.Active = true;
			int elapsedSeconds;
			do
			{
				Sleep(500);
				elapsedSeconds = (int)(DateTime.Now - deviceTimeSynchonized).TotalSeconds;
				// Integer arithmetic: at 215 s, 21500 / 430 gives 50.
				stWait.Progress = (elapsedSeconds * 100) / 430;
			}
			while (elapsedSeconds <= 430);
			stWait.Progress = 100;

			// 431 s is about 7.18 minutes, inside the accepted 7 to 7.3 minute window with about
			// 0.12 minutes to spare.
			double dt = (ts.GetDeviceTime() - t1).TotalMinutes;
			if (dt < 7 || dt > 7.3) throw new ETestFailure("некорректные показания часов прибора");


			// Nothing here writes 026н00 back to 0, so the device must have cleared it by the end
			// of the window, before the totals are read.
			if (ts.ReadTag("026н00") != "0") throw new ETestFailure("ошибка: 026н00 не равно 0");

			stRead.Active = true;
			stRead.Text = "...";
			// Gives, per field position, the channel, ordinal and name used to index the records
			// below.
			ArchiveDescriptorElement[] adIndexes = ts.ReadRecordsHeader(65530);

			DateTime firstHourDateTime = new DateTime(2007, 1, 1, 10, 0, 0);
			List<string[]> HRArchives = new List<string[]>();
			// Reads records at 65530, 65532 and 65534, each asked for firstHourDateTime; every one
			// must come back dated exactly that hour.
			for (int i = 0; i < 3; i++)
			{
				DateTime realDateTime;
				string[] HRArchive = ts.ReadRecord(65530 + i * 2, firstHourDateTime, out realDateTime);
				HRArchives.Add(HRArchive);

				if (realDateTime != firstHourDateTime) throw new ETestFailure("некорректная датировка архивной записи");
			}
			// The three copies must agree field by field; a difference is reported against the
			// header name of that field.
			for (int i = 0; i < HRArchives[0].Length; i++)
			{
				// Any exception here, including an index past the end of a shorter second or third
				// copy, is rethrown as ETestFailure naming the header entry at the same position,
				// which takes header and record fields to line up one to one.
				try
				{
					if (HRArchives[0][i] != HRArchives[1][i] || HRArchives[0][i] != HRArchives[2][i]) throw new Exception("архивы не идентичны");
				}
				catch(Exception E)
				{
					throw new ETestFailure("тэг '" + adIndexes[i].name + "': ошибка: " + E.Message);
				}
			}
			// Range failures are only flagged, so every row gets its value and mark before the
			// test fails.
			bool hadFail = false;
			String[] tagNames = new string[devVars.Length];
			for (int i = 0; i < devVars.Length; i++)
			{
				mVar mv = devVars[i];
				MyFrame.SetCell(0, i, mv.tag);
				MyFrame.SetCell(1, i, mv.name);
				// A missing name gives null and the internal error below.
				var rangeField = fields.SingleOrDefault(x => x.Name == mv.rangeVarName);
				if (rangeField == null) throw new Exception("внутренняя ошибка: отсутствует переменная-диапазон " + mv.rangeVarName);
				// Read on each run, so parameter changes between runs take effect.
				mv.range = (FloatRange)rangeField.GetValue(this);
				if (mv.range != null) MyFrame.SetCell(2, i, mv.range.ToString());
				mv.rowIndex = i;
				tagNames[i] = mv.tag;
			}
			// One batch read; tagValues[i] belongs to devVars[i], in the order tagNames was built
			// above.
			String[] tagValues = ts.ReadTags(tagNames);
			for (int i = 0; i < devVars.Length; i++)
			{
				mVar mv = devVars[i];
				bool rangeFail = false;
				string tagValueText = tagValues[i];
				try
				{
					// Invariant culture makes the dot the decimal separator whatever the machine's
					// culture.
					mv.value = Convert.ToDouble(tagValueText, CultureInfo.InvariantCulture);
					// E.g. dWп7 becomes dWp7 and Mт13 becomes Mt13, matching the result field
					// names.
					String latName = mv.name.Replace('т', 't').Replace('п', 'p');
					var resultField = fields.SingleOrDefault(x => x.Name == latName);
					if (resultField == null) throw new Exception("внутренняя ошибка: отсутствует переменная-результат " + latName);
					rangeFail = !mv.range.Check(mv.value);
					// FractionalDigits sets the decimals shown: with 2 the format is 0.00 and
					// 12.3456 shows as 12.35; no culture is passed, so the current culture's
					// separator is used.
					string valueText = mv.value.ToString("0." + new string('0', mv.range.FractionalDigits));
					MyFrame.SetCell(3, mv.rowIndex, valueText);
					resultField.SetValue(this, valueText);
				}
				catch (FormatException) //Если в Tag Number - слово ERROR
				{
					// An unparsable total counts as out of range; no value cell or result field is
					// written for it, and the archive check below still uses mv.value.
					rangeFail = true;
				}
				if (rangeFail)
				{
					MyFrame.SetCell(4, mv.rowIndex, "!");
					hadFail = true;
				}
				// Redrawn after each row so results appear while the archive checks run.
				MyFrame.RefreshGrid();

				int ch, ord, idx;
				// Only ch takes part in the descriptor search below.
				ts.SplitTagName(mv.tag, out ch, out ord, out idx);
				bool archiveMatched = false;
				// Scans header positions for the first descriptor on this channel whose ordinal is
				// the base plus 0, 1 or 2, and reads that record copy at the same position. With
				// base 210, a match on ordinal 211 reads the second record. The copies were
				// already found identical, so the copy chosen does not change the text compared.
				// If nothing matches, the total gets no archive check.
				for (int j = 0; j < adIndexes.Length && !archiveMatched; j++)
				{
					ArchiveDescriptorElement ade = adIndexes[j];
					if (ade.channel == ch)
					{
						for (int k = 0; k < 3; k++)
						{
							// A mismatch ends the test at once, unlike range failures; the message
							// marks ordinals below 300 with т and the rest with п, e.g. ordinal
							// 400 on channel 2 prints as 400п2.
							if (ade.ordinal == mv.hourArchiveOrdinal + k)
							{
								// The values are compared as exact doubles. The archive text must
								// parse to the same value as the total, with no tolerance.
								if (Convert.ToDouble(HRArchives[k][j], CultureInfo.InvariantCulture) != mv.value)
								throw new ETestFailure(
									"Архивное значение не совпадает с тотальным:\r\n" +
									mv.tag + "(" + mv.value.ToString() + ") !=" +
									ade.ordinal + (ade.ordinal < 300 ? "т" : "п") + ade.channel + "(" + HRArchives[k][j] + ")");
								// Stops both loops at the first match, so each total is compared
								// with one archive field only.
								archiveMatched = true;
								break;
							}
						}
					}
				}
			}
			// Raised only after every row has been marked and checked against the archive.
			if (hadFail)
			{
				stRead.Text = "выход измерений за границы диапазона";
				throw new ETestFailure("выход измерений за границы диапазона");
			}
			stRead.Text = "OK";
		}
	}
}
