/*
 * Starts the application: reads the command-line switches, sets the thread culture, hooks up crash
 * reporting, loads the settings and the starting profile, then runs MainForm. Switches are read in
 * order. /about and /fastreport open their window and end the run, and an unknown switch shows the
 * usage text and ends it as well. Init fills the shared statics Settings and CurrentTestSet before
 * MainForm is created. A legacy .xml profile hands the run to technolog.exe in the same folder and
 * exits this process. GetFields is a reflection helper that collects attributed fields and
 * properties together with their current values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using System.IO;
using CrashReporterDotNET;
using Galsanor.Comms.Connections;

namespace Technolog
{
    static class Program
    {
        #region Startup
        /// <summary>
        /// Paths are built from the folder of the running assembly, not the working directory, so
        /// settings.xml and profileParams.xml are found next to the executable whatever folder the
        /// program is started from.
        /// </summary>
        public static string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static string settingsFile = exePath + "\\settings.xml";
        public static string localProfileSettingsFile = exePath + "\\profileParams.xml";
        /// <summary>
        /// Set by the /adm switch and passed on again by SwitchToLegacy when the run moves to the
        /// legacy program.
        /// </summary>
        public static bool AdmMode = false;
        /// <summary>
        /// Set by /title=. The value keeps its original case because it is cut from the raw
        /// argument, not from the lower-cased copy.
        /// </summary>
        public static string CustomTitle;
        /// <summary>
        /// Currently opened test set of the program
        /// </summary>
        public static TestSet CurrentTestSet;
        public static Settings Settings;
        /// <summary>
        /// Invariant culture that Main applies to the UI thread, so numbers are written and parsed
        /// with a dot whatever the system locale.
        /// </summary>
        public static System.Globalization.CultureInfo CultureInfo = System.Globalization.CultureInfo.InvariantCulture;
        private const string EXE_DIR_MACRO = "$(TECHNO)";
        /// <summary>
        /// Init compares this with Path.GetExtension case-sensitively, so a file ending in
        /// ".PROFILE" falls into the unsupported-type branch.
        /// </summary>
        private static string TECHNOLOG_PROFILE_EXT = ".profile";
        
        /// <summary>
        /// Returns one TechField for each public instance field or property of obj's runtime type
        /// that carries a T attribute, with its value read at call time. Fields come before
        /// properties, members without the attribute are skipped, and an object with none yields an
        /// empty array.
        /// </summary>
        public static TechField[] GetFields<T>(object obj)
            where T : TechAttribute
        {
            List<TechField> result = new List<TechField>();
            Type type = obj.GetType();

            foreach (MemberInfo member in type.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>().Concat(type.GetProperties(BindingFlags.Public | BindingFlags.Instance)).ToArray())
            {
                if (member.MemberType == MemberTypes.Property || member.MemberType == MemberTypes.Field)
                {
                    // get custom attribute of the specified type if exists
                    T attribute = Attribute.GetCustomAttribute(member, typeof(T)) as T;
                    if (attribute != null)
                    {
                        // FieldInfo and PropertyInfo read values through different calls, so the
                        // member kind decides which one is used.
                        object value =
                            (member
                                is FieldInfo)
                                ? ((FieldInfo)member).GetValue(obj)
                                : ((PropertyInfo)member).GetValue(obj, null);
                        result.Add(new TechField()
                        {
                            MemberInfo = member,
                            TechAttr = attribute,
                            Value = value,
                        });
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
            {
            // Set by /profile= or /switchprofile=. If several are given, the last one wins, and
            // switchProfile follows that last one.
            string forcedProfile = null;
            bool switchProfile = false;
            foreach (string s in args)
            {
                // Matching uses a lower-cased copy, so switches are case-insensitive, but values
                // are cut from the original s.
                string arg = s.ToLower();
                // команда на показ окна "О программе"
                if (arg == "/about")
                {
                    // Shows only the about window and ends; any later arguments are never
                    // examined.
                    Application.Run(new AboutBox(true));
                    return;
                }
                else if (arg == "/adm")
                {
                    AdmMode = true;
                }
                else if (arg.StartsWith("/title="))
                {
                    int i = s.IndexOf('=');
                    CustomTitle = s.Substring(i + 1, s.Length - i - 1);
                }
                else if (arg == "/fastreport")
                {
                    // Loads the FastReportRU embedded resource as the designer locale, opens the
                    // report designer and ends without loading any settings.
                    FastReport.Utils.Res.LoadLocale(Assembly.GetExecutingAssembly().GetManifestResourceStream("FastReportRU"));
                    new FastReport.Report().Design();
                    return;
                }
                else if (arg.StartsWith("/profile=") || arg.StartsWith("/switchprofile="))
                {
                    int i = s.IndexOf('=');
                    // A relative path is resolved first. "/switchprofile=" also starts with
                    // "/switch", and that is what marks the profile to be saved as the default.
                    forcedProfile = RelativeFilename.InterpretRelativePath(s.Substring(i + 1, s.Length - i - 1));
                    switchProfile = arg.StartsWith("/switch");
                }
                else
                {
                    // Any other argument shows this usage text and ends the run without opening
                    // the main form.
                    MessageBox.Show(
                        "Опции командной строки:\r\n" +
                        "  /about - вывод информации о программе\r\n" +
                        "  /title=CustomTitle - вывод произвольной информации в строке заголовка\r\n" +
                        "  /fastreport - запуск редактора шаблонов\r\n" +
                        "  /profile=filename.profile - запустить с указанным профилем\r\n" +
                        "  /switchprofile=filename.profile - запустить с указанным профилем и сделать его профилем по умолчанию");
                    return;
                }
            }

            // all numeric beside numeric up/down control always will be stored and parsed with a dot
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo;
            System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo;

            // Under a debugger, exceptions go to the debugger instead of the crash reporter.
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                Application.ThreadException += ApplicationThreadException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // When called from here no message loop runs yet, so a legacy profile makes
            // SwitchToLegacy end the process with Environment.Exit(1).
            Init(forcedProfile, switchProfile);

            Application.Run(new MainForm());
        }

        /// <summary>
        /// Loads settings and the starting profile. Any exception replaces the settings with
        /// defaults and writes them back to disk; an unsupported extension is only reported.
        /// </summary>
        public static void Init(string forcedProfile, bool saveSettings)
            {
            try
            {
                Settings = Settings.Load(settingsFile);

                string initialProfile = forcedProfile;
                // With no forced profile, the one saved in the settings is used. An empty value
                // there loads nothing and leaves CurrentTestSet unchanged.
                if (String.IsNullOrEmpty(forcedProfile))
                {
                    initialProfile = Settings.Profile;
                }
                else
                {
                    // The profile is stored in relative form, and only when saveSettings is set:
                    // a later save of the settings must not make a one-run profile the default.
                    if (saveSettings)
                    {
                        Settings.Profile = RelativeFilename.MakeRelativePath(forcedProfile);
                        Settings.Save(settingsFile);
                    }
                }
                // The extension picks the branch: "a.profile" is loaded here, "a.xml" restarts the
                // run in technolog.exe, and anything else is only reported.
                if (!String.IsNullOrEmpty(initialProfile))
                    {
                    string ext = Path.GetExtension(initialProfile);
                    if (ext == TECHNOLOG_PROFILE_EXT)
                        {
                        LoadProfile(initialProfile);
                        }
                    else if (ext == ".xml")
                        {
                        SwitchToLegacy(initialProfile);
                        }
                    else
                        {
                        // Reported like a profile that fails to load: the settings stay.
                        MessageBox.Show(@"неподдерживаемый тип профиля: '" + initialProfile + "'", Application.ProductName,
                            MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "ошибка загрузки настроек программы: '" + ex.Message +
                    "', будут загружены значения по умолчанию", Application.ProductName, MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                // These defaults replace whatever was loaded, so a failure after Settings.Load,
                // for example while saving, also discards the loaded settings.
                Settings = new Settings();
                Settings.Save(settingsFile);
            }
        }

        /// <summary>
        /// Tries to load testset
        /// </summary>
        /// <param name="fileName">Profile file path</param>
        private static void LoadProfile(string fileName)
        {
            try
            {
                fileName = RelativeFilename.InterpretRelativePath(fileName);
                // A failed load is caught here and leaves CurrentTestSet null, so it never reaches
                // the catch in Init and never resets the settings.
                CurrentTestSet = TestSet.CreateFromProfile(fileName);
            }
            catch (Exception e)
            {
                MessageBox.Show(String.Format("ошибка загрузки профиля {0}: {1}", fileName, e.Message),
                    Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                CurrentTestSet = null;
            }
        }

        internal static void SwitchToLegacy(string oldProfileName)
        {
            // Passes /adm on and quotes the path, so a name with spaces stays one argument.
            string commandLine = AdmMode ? "/adm " : "";
            commandLine += "/profile=\"" + oldProfileName + "\"";

            System.Diagnostics.Process.Start(exePath + "\\technolog.exe", commandLine);

            // Inside Application.Run the message loop is ended normally; before it starts, the
            // process ends at once with exit code 1.
            if (Application.MessageLoop)
            {
                // WinForms app
                Application.Exit();
            }
            else
            {
                // Console app
                Environment.Exit(1);
            }
        }
        #endregion

        #region Перехват критических ошибок
        private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs uea)
        {
            // Reports the exception, then ends the process with exit code 0.
            ReportCrash((Exception)uea.ExceptionObject);
            Environment.Exit(0);
        }

        private static void ApplicationThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // Errors on the UI thread are reported and the application keeps running.
            ReportCrash(e.Exception);
        }
        #endregion

        /// <summary>
        /// автоматическая отправка отчета об ошибке
        /// </summary>
        /// <param name="exception"></param>
        internal static void ReportCrash(Exception exception)
        {
            // Reports are sent only in an interactive session; otherwise the exception is dropped
            // here.
            if (Environment.UserInteractive)
            {
                var reportCrash = new ReportCrash("crash-reports@support.example")
                {
                    DeveloperMessage = "-",
                    FromEmail = "your@email.here",
                    ToEmail = "crash-reports@support.example",
                };
                
                reportCrash.Send(exception);
            }
        }


    }
}
