/*
 * Loads a device test profile from XML, builds the configured test objects, checks the profile
 * hash, and merges in per-device local settings. Profile settings can be written back to XML as
 * well. CreateFromProfile reads the TargetDevice attribute and picks a concrete TestSet subclass.
 * That subclass's constructor then calls Load, which fills Profile-storage fields through
 * DeserializeParams, then Local-storage fields from the shared local settings file, and then
 * creates each Test by reflection. Save and SaveLocalSettings reverse this through
 * SerializeParams. GetSNKey and ComputeShortHash produce keyed check codes for serial-number
 * barcodes.
 */
using System;
using System.Collections.Generic;
using System.CodeDom;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using Galsanor.Comms.Connections;
using Technolog;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using System.Text;
using Technolog.Spt944;
using Technolog.Spt963;
using Technolog.Spt940;
using System.Media;
using System.Threading;

namespace Technolog
{
    /// <summary>
    /// Base class for one target device's profile. It owns the ordered list of Test instances and
    /// the public fields that the XML parameter reader and writer fill by reflection.
    /// </summary>
    public abstract class TestSet
    {
        /// <summary>
        /// Имя XML-узла локальных настроек профиля
        /// </summary>
        private const string LPP_XML_NODE = "ProfileParams";

        /// <summary>
        /// Имя профиля, для отображения при выборе
        /// </summary>
        [DisplayName("Название профиля")]
        public string Name { get; private set; }

        /// <summary>
        /// Описание профиля
        /// </summary>
        [DisplayName("Описание профиля")]
        public string Description { get; private set; }

        /// <summary>
        /// Целевой прибор (ЛГК710, ЛГК700, СПТ944 и т.п.)
        /// </summary>
        [DisplayName("Целевой прибор")]
        public abstract string TargetDeviceName { get;  }

        /// <summary>
        /// Строка описания подключения для отображения
        /// </summary>
        public abstract string ConnectionDisplayString { get; }

        /// <summary>
        /// Идентификатор модуля
        /// </summary>
        [Result(Description = "идентификатор модуля")]
        public string ModuleId { get; protected set; }

        /// <summary>
        /// Имя файла профиля
        /// </summary>
        public string ProfileFilename { get; private set; }

        /// <summary>
        /// Имя файла шаблона отчёта
        /// </summary>
        [Parameter(Name = "Файл шаблона отчёта", Editor = EditorKind.FileSelector, ExtraParams = "Шаблоны FastReport (*.frx) | *.frx")]
        public RelativeFilename ReportTemplateFile;

        /// <summary>
        /// Структура для хранения всех параметров тестов профиля из Tests
        /// </summary>
        private List< Test > _tests = new List<Test>();

        /// <summary>
        /// Код производителя
        /// </summary>
        [Result(Description = "Код производителя")]
        public string MfgCode;

        /// <summary>
        /// Серийный номер
        /// </summary>
        [Result(Description = "Серийный номер прибора")]
        public string SerialNumber;

        /// <summary>
        /// Результат теста
        /// </summary>
        [Result(Description = "Результат проверки")]
        public string Result;

        /// <summary>
        /// Строка статистики
        /// </summary>
        public string Stat1 { set { MainForm.Instance.setStat(1, value); } }
        /// <summary>
        /// Stat2 to Stat4 are write-only like Stat1. Each one pushes its text into a different
        /// numbered statistics slot on the main form.
        /// </summary>
        public string Stat2 { set { MainForm.Instance.setStat(2, value); } }
        public string Stat3 { set { MainForm.Instance.setStat(3, value); } }
        public string Stat4 { set { MainForm.Instance.setStat(4, value); } }

        /// <summary>
        /// Вызывается при изменении состояния выполнения теста
        /// </summary>
        public OnTestStateChangedDelegate OnTestStateChanged = null;

        /// <summary>
        /// Receives the test whose state changed and the state it entered.
        /// </summary>
        public delegate void OnTestStateChangedDelegate(Test Test, TestState NewState);

        /// <summary>
        /// Вызывается перед проверкой данного целевого устройства (сначала выполняется данный обработчик, потом Test.OnBeforeTest всех 
        /// выбранных тестов
        /// </summary>
        public abstract void OnBeforeAnyTest();

        /// <summary>
        /// Вызывается после проверки данного целевого устройства
        /// </summary>
        public abstract void OnAfterTestSequence();

        /// <summary>
        /// Действие на шаге становится активным или перестаёт быть таковым (выделяется/не выделяется на компоненте TestStepsControl)
        /// </summary>
        public OnStepActiveDelegate OnStepActive = null;

        /// <summary>
        /// isActive is true when the step becomes highlighted and false when it stops being
        /// highlighted.
        /// </summary>
        public delegate void OnStepActiveDelegate(Test test, VisualStep step, bool isActive);

        /// <summary>
        /// Меняется метка шага (фактически, её текст)
        /// </summary>
        public OnStepLabelChangedDelegate OnStepLabelChanged = null;

        /// <summary>
        /// Carries the new caption text for the given step of the given test.
        /// </summary>
        public delegate void OnStepLabelChangedDelegate(Test test, VisualStep step, string newCaption);

        /// <summary>
        /// Форма-владелец для DoModal-диалогов, которые могут быть вызваны в тестах
        /// </summary>
        public Form OwnerForm = null;

        /// <summary>
        /// маркер для получения комадны об отмене теста - запрошено оператором и т.п.
        /// </summary>
        internal CancellationToken CancelToken;

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="ProfileFilename">Имя файла с описанием профиля</param>
        public TestSet(string ProfileFilename)
        {
            // The filename is stored before Load runs, so subclasses and tests built during
            // loading can already read ProfileFilename.
            this.ProfileFilename = ProfileFilename;
            Load(this.ProfileFilename);
        }

        /// <summary>
        /// Чтение загрузка профиля из файла ProfileFilename
        /// </summary>
        /// <param name="filename">Имя файла с описанием профиля</param>
        void Load(string filename)
        {
            // Collects every Test subclass in this assembly, so that the Class attribute in the
            // profile can be mapped to a type without a hard-coded list.
            Type[] TestClassList = Assembly.GetExecutingAssembly().GetTypes().Where(x => x.IsSubclassOf(typeof(Test))).ToArray();

            XmlDocument XmlDoc = new XmlDocument();
            // A null resolver stops the XML loader from fetching external DTDs or entities named
            // in the file.
            XmlDoc.XmlResolver = null;
            XmlDoc.Load(filename);

            XmlElement XmlProfileEl = XmlDoc.SelectSingleNode("Profile") as XmlElement;

            if (XmlProfileEl == null) throw new Exception("нарушена структура профиля");

            // A profile is accepted only if it was written by this application and for the device
            // this subclass handles, so a file meant for a different device type fails here.
            if (XmlProfileEl.Attributes["Platform"].Value != Application.ProductName) throw new Exception("недопустимый идентификатор платформы в профиле");
            if (XmlProfileEl.Attributes["TargetDevice"].Value != this.TargetDeviceName) throw new Exception("неподдерживаемое целевое устройство профиля");

            // The name and description come from required attributes and can only be set here,
            // during construction.
            this.Name = XmlProfileEl.Attributes["Name"].Value;
            this.Description = XmlProfileEl.Attributes["Description"].Value;

            // чтение секции Tests

            XmlElement XmlTestsEl = XmlProfileEl.SelectSingleNode("Tests") as XmlElement;
            // A profile without a Tests section is rejected, even when it contains no tests.
            if (XmlTestsEl == null) throw new Exception("нарушена структура профиля");

            // проверка секции Hash (если есть)

            XmlElement XmlHashEl = XmlProfileEl.SelectSingleNode("Hash") as XmlElement;
            // The hash check runs only when a Hash element is present, so a profile without one
            // loads unchecked.
            if (XmlHashEl != null)
            {
                // secured profile

                string CurrentHash = computeMd5(XmlTestsEl);

                // The hash covers only the Tests element, so changes to the profile-level Param
                // elements do not cause a mismatch.
                if (XmlHashEl.InnerText != CurrentHash)
                {
                    // refused outside /adm; Application.Exit has no effect before the message loop starts
                    if (!Program.AdmMode) throw new Exception("профиль повреждён");
                    // In admin mode a mismatched hash only shows a warning, and loading continues
                    // with the file as it is.
                    MessageBox.Show("профиль повреждён", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            // чтение профильных настроек целевого прибора

            DeserializeParams(XmlProfileEl, "Param", this, ParameterStorageType.Profile);

            // Настройки прибора, считываемые локально

            LoadLocalSettings();
 
            // чтение и декодирование настроек тестов

            foreach (XmlNode TestNode in XmlTestsEl.GetElementsByTagName("Test"))
            {
                // Enabled is parsed with Convert.ToBoolean, which accepts "True" or "False" in any
                // letter case. That matches what Save writes with bool.ToString.
                XmlElement TestEl = TestNode as XmlElement;
                Boolean boolTestEnabled = Convert.ToBoolean(TestEl.Attributes["Enabled"].Value);
                string testClassName = TestEl.Attributes["Class"].Value;

                // Создание экземпляра класса, указанного в атрибуте Class

                Type CurrentTestClass = TestClassList.SingleOrDefault(x => x.FullName.Equals(testClassName, StringComparison.OrdinalIgnoreCase));

                // A class that cannot be found is skipped when the test is disabled and raises an
                // error when it is enabled. Skipped tests are not added to the list, so a later
                // Save drops them from the file.
                if (CurrentTestClass != null)
                {
                    // Name is a required attribute, while Description falls back to an empty
                    // string through GetAttribute.
                    string testInstanceName = TestEl.Attributes["Name"].Value;
                    string testInstanceDesciption = TestEl.GetAttribute("Description");
                    List<string> testArgs = new List<string>();

                    // Arguments are collected in the order the attributes appear in the element,
                    // not sorted by the number after "Arg". Save writes Arg0, Arg1 and so on in
                    // sequence, so a saved file loads back in the same order.
                    foreach (XmlAttribute xa in TestEl.SelectNodes("@*"))
                    {
                        if (xa.Name.StartsWith("Arg"))
                        {
                                testArgs.Add(xa.Value);
                        }
                    }

                    // Every Test subclass must have a constructor taking (TestSet, string name,
                    // string description, string[] args). Otherwise CreateInstance throws.
                    Test CurrentTest = (Test)Activator.CreateInstance(CurrentTestClass, new object[] { this, testInstanceName, testInstanceDesciption, testArgs.ToArray() }); 

                    // The test's Param elements are applied after construction, so they override
                    // any defaults the constructor set.
                    DeserializeParams(TestEl, "Param", CurrentTest, ParameterStorageType.Profile);

                    CurrentTest.Enabled = boolTestEnabled;
                    // The list keeps file order, and that order is what AllTests, EnabledTests and
                    // Save use.
                    _tests.Add(CurrentTest);
                }
                else if (boolTestEnabled)
                    throw new Exception(string.Format("Класс {0} не найден в списке тестов класса {1}", testClassName, GetType().FullName));
            }

        }

        /// <summary>
        /// Десериализация параметров из XML-элемента
        /// </summary>
        /// <param name="xe">Элемент - родитель считываемых элементов</param>
        /// <param name="eltName">Имя считываемых элементов</param>
        /// <param name="obj">Объект назначения (его поля должны быть отмечены атрибутом ParameterAttribute)</param>
        /// <param name="storageType">Какие параметры считывать (Profile или Local)</param>
        public static void DeserializeParams(System.Xml.XmlElement xe, string eltName, Object obj, ParameterStorageType storageType)
        {
            // Only public instance fields can receive values; properties are never matched by an
            // ID.
            FieldInfo[] objFields = obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);

            // Only direct child elements with the given name are read. Each one maps its ID
            // attribute to a field name, with case-sensitive matching.
            foreach (var eltItem in xe.SelectNodes(eltName))
            {
                XmlElement el = eltItem as XmlElement;
                if (el == null) continue;
                // ID is required. Value may be absent, in which case null is passed on to the
                // conversion below.
                string elId = el.Attributes["ID"].Value;
                object elValue = el.Attributes["Value"]?.Value;

                // An ID with no matching field only shows a warning naming the file and element,
                // and the remaining parameters are still read.
                FieldInfo fi = objFields.SingleOrDefault(x => x.Name == elId);
                if (fi == null)
                {
                    string Caption = xe.OwnerDocument.BaseURI + ", элемент '" + xe.Name + "'";
                    if (xe.Attributes["Name"] != null) Caption += ", Name='" + xe.Attributes["Name"].Value + "'";

                    MessageBox.Show(Caption + "\r\n\r\n" + string.Format("поле опции \"{0}\" не найдено в объекте \"{1}\"", elId, obj.GetType().FullName), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    continue;
                }

                ParameterAttribute pa = Attribute.GetCustomAttribute(fi, typeof(ParameterAttribute)) as ParameterAttribute;
                // A matched field that lacks ParameterAttribute is an error, not a warning. This
                // blocks arbitrary public fields, such as the [Result] fields, from being set by
                // the profile.
                if (pa == null) throw new Exception(string.Format("атрибут 'ParameterAttribute' опции \"{0}\" не обнаружен в объекте \"{1}\"", elId, obj.GetType().FullName));

                // Parameters of the other storage type are skipped quietly. That lets the profile
                // and local settings share one element layout while each fills only its own
                // fields.
                if (pa.StorageType != storageType) continue;

                // BaudRate is stored as its integer value. For example, "9600" becomes
                // (BaudRate)9600, matching what SerializeParams writes.
                if (fi.FieldType == typeof(BaudRate))
                {
                    // принудительно-явное представление для перечислений Galsanor.Comms.Connections.BaudRate
                    elValue = (BaudRate)Convert.ToInt32(elValue);
                }
                else if (fi.FieldType == typeof(FloatRange))
                {
                    // FloatRange and RelativeFilename have their own text parsers, which turn the
                    // stored string back into the object that SerializeParams turned into text.
                    elValue = FloatRange.FromString(elValue.ToString());
                }
                else if (fi.FieldType == typeof(RelativeFilename))
                {
                    // если параметр - имя файла
                    elValue = new RelativeFilename(elValue.ToString());
                }
                else
                {
                    // Parsing uses the invariant culture, so "0.5" reads as one half whatever the
                    // operator's regional settings are.
                    elValue = Convert.ChangeType(elValue, fi.FieldType, System.Globalization.CultureInfo.InvariantCulture);
                }

                // If the same ID appears twice, the later element wins because it is assigned
                // last.
                fi.SetValue(obj, elValue);
            }
        }


        /// <summary>
        /// Программно изменить порядок следования асинхронных тестов (используется при создании "динамического" профиля)
        /// </summary>
        /// <param name="test">Перемещаемый тест</param>
        /// <param name="destination">Тест, после которого размещается перемещаемый</param>
        internal void MoveTest(Test test, Test destination)
        {
            // The moved test is removed first, so the destination's index is read from the
            // shortened list. If the destination is not in the list, IndexOf returns -1 and the
            // test is inserted at position 0.
            _tests.Remove(test);
            _tests.Insert(_tests.IndexOf(destination) + 1, test);
        }


        /// <summary>
        /// Проверяет требование отмены работы, вызванное таймаутом или действиями оператора. Если запрос на отмену получен, 
        /// бросает исключение OperationCanceledException.
        /// </summary>
        internal void CheckCancel()
        {
            // Long-running test code calls this between steps. The token is set by the code that
            // starts the sequence, and if it was never assigned, the default token never signals
            // cancellation.
            CancelToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Все тесты профиля
        /// </summary>
        [Browsable(false)]
        public Test[] AllTests { get { return _tests.ToArray(); } }

        /// <summary>
        /// Включённые тесты профиля
        /// </summary>
        [Browsable(false)]
        public Test[] EnabledTests { get { return _tests.Where(x => x.Enabled).ToArray(); } }

        /// <summary>
        /// Сериализация параметров в XML-элемент
        /// </summary>
        private static void SerializeParams(System.Xml.XmlElement xe, string eltName, object obj, ParameterStorageType storageType)
        {
            // Writes one element for each public field whose ParameterAttribute matches the
            // storage type. Fields without the attribute are ignored, not treated as errors.
            FieldInfo[] objFields = obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);

            foreach (FieldInfo fi in objFields)
            {

                ParameterAttribute pa = Attribute.GetCustomAttribute(fi, typeof(ParameterAttribute)) as ParameterAttribute;
                if (pa != null && pa.StorageType == storageType)
                {
                    // The element is created through the target's owner document, which is
                    // required before it can be appended to that tree.
                    System.Xml.XmlElement el = xe.OwnerDocument.CreateElement(eltName);
                    // The field name becomes the ID, which is exactly what DeserializeParams
                    // matches on when reading back.
                    el.SetAttribute("ID", fi.Name);

                    object val = fi.GetValue(obj);

                    // BaudRate is written as its number, for example "9600", so that
                    // Convert.ToInt32 can read it back.
                    if (fi.FieldType == typeof(BaudRate))
                    {
                        // принудительно-явное представление для перечислений Galsanor.Comms.Connections.BaudRate
                        val = ((int)val).ToString();
                    }
                    else if (fi.FieldType == typeof(FloatRange) && val == null)
                    {
                        // A null FloatRange writes no element at all, so the field keeps its
                        // default on the next load.
                        continue;
                    }

                    // For a filename, only the relative part is written, so the profile stays
                    // valid if the application folder moves.
                    if (fi.FieldType == typeof(RelativeFilename) && val != null)
                    {
                        // если параметр - имя файла, сохранять только короткую (относительную его часть)
                        val = ((RelativeFilename)val).RelativePath;
                    }

                    // Any other null value is written as an empty Value attribute.
                    el.SetAttribute("Value", val != null ? val.ToString() : "");

                    xe.AppendChild(el);
                }
            }
        }

        /// <summary>
        /// Чтение локальных настроек прибора из файла локальных настроек
        /// </summary>
        void LoadLocalSettings()
        {
            // Reads the machine's local settings file, whose root element holds one child section
            // per device name.
            XmlDocument XmlDoc = new XmlDocument();
            XmlDoc.XmlResolver = null;
            // On first run the file is created with an empty root, so SaveLocalSettings can always
            // load it later.
            if (File.Exists(Program.localProfileSettingsFile))
            {
                XmlDoc.Load(Program.localProfileSettingsFile);
            }
            else
            {
                XmlDoc.AppendChild(XmlDoc.CreateElement(LPP_XML_NODE));
                XmlDoc.Save(Program.localProfileSettingsFile);
            }

            XmlElement XmlLocalPPSectionEl = XmlDoc.SelectSingleNode(LPP_XML_NODE) as XmlElement;
            // A device with no section yet keeps the values it already has, and nothing is read.
            XmlElement LocalPPEl = XmlLocalPPSectionEl.SelectSingleNode(TargetDeviceName) as XmlElement;
            if (LocalPPEl == null) return;

            // Only Local-storage fields are assigned here, and only on the TestSet itself; tests
            // have no local settings.
            DeserializeParams(LocalPPEl, "Param", this, ParameterStorageType.Local);
        }

        /// <summary>
        /// Сохранение локальных настроек прибора в файл локальных настроек
        /// </summary>
		public void SaveLocalSettings()
		{
            // Loads the local settings file, which this class creates during construction if it is
            // missing.
            XmlDocument XmlDoc = new XmlDocument();
            XmlDoc.XmlResolver = null;
            // The load expects the file to exist already; a TestSet constructed in this process
            // will have created it.
            XmlDoc.Load(Program.localProfileSettingsFile);

            XmlElement XmlLocalPPSectionEl = XmlDoc.SelectSingleNode(LPP_XML_NODE) as XmlElement;

            // Only this device's section is rebuilt, and other devices' sections are left
            // unchanged.
            XmlElement LocalPPEl = XmlLocalPPSectionEl.SelectSingleNode(TargetDeviceName) as XmlElement;
            if (LocalPPEl == null)
            {
                LocalPPEl = XmlDoc.CreateElement(TargetDeviceName);
                XmlLocalPPSectionEl.AppendChild(LocalPPEl);
            }
            else
            {
                // RemoveAll clears the existing section's children and attributes, so parameters
                // that were removed or are now null do not stay behind.
                LocalPPEl.RemoveAll();
            }

            SerializeParams(LocalPPEl, "Param", this, ParameterStorageType.Local);

            // The whole document is rewritten in place, with the same root and the other sections
            // intact.
            XmlDoc.Save(Program.localProfileSettingsFile);
        }

        /// <summary>
        /// Фабричный метод создания инстанции Tests для данного Device из профиля
        /// </summary>
        /// <param name="profileXmlFilename">Имя XML-файла с описанием профиля</param>
        /// <returns>Сконфигурированный экземпляр класса TestSet</returns>
        public static TestSet CreateFromProfile(string profileXmlFilename)
        {
            // The file is parsed here only to read the device name. The chosen subclass's
            // constructor parses it again through Load.
            XmlDocument XmlDoc = new XmlDocument();
            XmlDoc.XmlResolver = null;
            XmlDoc.Load(profileXmlFilename);

            // The attribute is located by absolute path, so a file whose root is not Profile fails
            // with the structure error.
            XmlAttribute XmlTargetDeviceAttr = XmlDoc.SelectSingleNode("/Profile/@TargetDevice") as XmlAttribute;
            if (XmlTargetDeviceAttr == null) throw new Exception("нарушена структура профиля");

            string TargetDeviceName = XmlTargetDeviceAttr.Value;

            // Device names are compared exactly as written in the file, with no change of case or
            // trimming.
            switch (TargetDeviceName)
            {
                // Each branch passes the filename to a subclass constructor, and Load then checks
                // again that the file's device matches that subclass.
                case "ЛГК410": return new Solnelix.NORTATRA410TestSet(profileXmlFilename);
                case "СПТ944": return new Spt944.Spt944TestSet(profileXmlFilename);
                case "СПТ963": return new Spt963.Spt963TestSet(profileXmlFilename);
                case "СПТ940": return new Spt940.Spt940TestSet(profileXmlFilename);
                case "СПГ740": return new Spg740.Spg740TestSet(profileXmlFilename);
                case "АПС81": return new APS81.APS81TestSet(profileXmlFilename);
                case "СПЕ543": return new Spe543.Spe543TestSet(profileXmlFilename);
                case "СПГ761.3": return new Spg761_3.Spg761_3TestSet(profileXmlFilename);
                default: throw new Exception(string.Format("целевой прибор {0} не поддерживается", TargetDeviceName));
            }
        }

        /// <summary>
        /// Вычисление хэша для параметров записанных в XML-элемент
        /// </summary>
        /// <param name="xe">Ссылка на XML-элемент</param>        
        /// <returns>Хэш содержимого элемента в виде шестнадцатеричной строки</returns>
        private string computeMd5(XmlElement xe)
        {
            // The hash covers the element's serialized XML, including its tag and attributes, so
            // any change to test classes, names, arguments, enabled flags or test parameters
            // changes it.
            string elementString = xe.OuterXml;

            // The length is used to pass the whole character array to the encoder.
            int elementLength = elementString.Length;

            // Characters are encoded with code page 1251, so writing the file and checking it must
            // both use that same encoding.
            Byte[] bytes = Encoding.GetEncoding(1251).GetBytes(elementString.ToArray(), 0, elementLength);

            using (MD5 md5 = MD5.Create())
            {
                Byte[] hashBytes = md5.ComputeHash(bytes);
                // The 16 hash bytes become 32 uppercase hex characters with the BitConverter
                // dashes removed, which is the text stored in the Hash element.
                String hashString = BitConverter.ToString(hashBytes).Replace("-", "");
                return hashString;
            }
        }

        /// <summary>
        /// Сохранение текущего профиля в XML-файл
        /// </summary>
        /// <param name="profileXmlFilename">Имя XML-файла профиля</param>
        public void Save(string profileXmlFilename)
		{
			// Builds the whole profile as a new document rather than editing the loaded one. Tests
			// are written in the current list order, including any MoveTest changes.
			XmlDocument XmlDoc = new XmlDocument();

			XmlElement xmlProfileEl = XmlDoc.CreateElement("Profile");
			XmlDoc.AppendChild(xmlProfileEl);

			// These attributes are the same ones Load checks, so a saved file passes the platform
			// and device checks when it is reloaded.
			xmlProfileEl.SetAttribute("Platform", Application.ProductName);
			xmlProfileEl.SetAttribute("TargetDevice", TargetDeviceName);
			xmlProfileEl.SetAttribute("Name", Name);
			xmlProfileEl.SetAttribute("Description", Description);

			// запись параметров профиля
			SerializeParams(xmlProfileEl, "Param", this, ParameterStorageType.Profile);

			// запись элемента Tests
			XmlElement XmlTestsEl = XmlDoc.CreateElement("Tests");
			// Tests is appended before its children are filled in, which is harmless because the
			// hash is computed only once the section is complete.
			xmlProfileEl.AppendChild(XmlTestsEl);

            // Every test is written, including disabled ones, each with its Enabled flag.
            foreach (Test si in _tests)
			{
				XmlElement XmlTestEl = XmlDoc.CreateElement("Test");
				// The full type name is written, which is what Load matches against, ignoring
				// letter case.
				string testClassName = si.GetType().FullName;

				XmlTestEl.SetAttribute("Class", testClassName);
				XmlTestEl.SetAttribute("Name", si.Name);
				XmlTestEl.SetAttribute("Description", si.Description);
				XmlTestEl.SetAttribute("Enabled", si.Enabled.ToString());
				// Arguments are written as Arg0, Arg1 and so on, in array order.
				if (si.Args != null)
				{
					for (int i = 0; i < si.Args.Length; i++)
					{
						// Convert.ToString on a null argument produces an empty string, so the
						// attribute is still written.
						XmlTestEl.SetAttribute("Arg" + i, Convert.ToString(si.Args[i]));
					}
				}

				// Only Profile-storage parameters of each test are written; local ones stay out of
				// the profile file.
				SerializeParams(XmlTestEl, "Param", si, ParameterStorageType.Profile);

				XmlTestsEl.AppendChild(XmlTestEl);
			}

            // запись элемента "Hash" - хэш всех параметров профиля (кроме локальных)
            XmlElement XmlHashEl = XmlDoc.CreateElement("Hash");
            // The hash is computed over the in-memory Tests element. The indentation added when
            // writing is dropped again on load because whitespace is not preserved by default, so
            // the text rehashed by Load matches.
            XmlHashEl.InnerText = computeMd5(XmlTestsEl);
            xmlProfileEl.AppendChild(XmlHashEl);

            // запись XML-файла профиля
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                Encoding = Encoding.UTF8,
                ConformanceLevel = ConformanceLevel.Document,
                OmitXmlDeclaration = false,
                CloseOutput = true,
                Indent = true,
                IndentChars = "  ",
                NewLineHandling = NewLineHandling.Replace,
            };

            // File.CreateText overwrites any existing file. CloseOutput lets the XML writer close
            // the stream, and the outer using then disposes it again, which does no harm.
            using (StreamWriter sw = File.CreateText(profileXmlFilename))
            {
                using (System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(sw, settings))
                {
                    // WriteContentTo writes the root and its content, and the settings add an XML
                    // declaration and two-space indentation.
                    XmlDoc.WriteContentTo(xw);
                    xw.Close();
                }
            }

        }

        /// <summary>
        /// Plays the standard Windows exclamation sound, so tests can signal the operator.
        /// </summary>
        public void PlayAlertSound()
        {
            SystemSounds.Exclamation.Play();
        }



        /// <summary>
        /// Reads the serial-number key for one manufacturer from an XML key file. The path may be
        /// relative and is resolved first.
        /// </summary>
        internal static byte[] GetSNKey(string filename, int mfgCode)
        {
            if (String.IsNullOrEmpty(filename)) throw new Exception("не задано имя файла содержащего ключи серийных номеров");

            XmlDocument XmlDoc = new XmlDocument();
            XmlDoc.XmlResolver = null;
            XmlDoc.Load(RelativeFilename.InterpretRelativePath(filename));

            // Keys are found by building the element name from the code. For example, code 5 looks
            // up Keys/Mfg5 and reads its SNKey attribute as Base64 bytes.
            XmlElement XmlKeysEl = XmlDoc.SelectSingleNode("Keys/Mfg" + mfgCode.ToString()) as XmlElement;
            if (XmlKeysEl == null) throw new Exception("не найден ключ производителя с кодом " + mfgCode.ToString());
            // An element without SNKey falls through to a general loading error, and text that is
            // not valid Base64 throws a format error.
            if (XmlKeysEl.HasAttribute("SNKey")) return Convert.FromBase64String(XmlKeysEl.GetAttribute("SNKey"));

            throw new Exception("ошибка загрузки ключа");

        }



        /// <summary>
        /// Проверка хэша в шитхкоде
        /// </summary>
        /// <param name="barcodeOpenPart">Открытая часть шиткода - до 15 символов</param>
        /// <param name="keyBytes">Ключ для вычисления HMAC256 - 32 байта</param>
        /// <returns>Проверочный код</returns>
        internal static ushort ComputeShortHash(string barcodeOpenPart, byte[] keyBytes)
        {
            // Any failure, such as a null key or non-ASCII text, is rethrown with a message prefix
            // that keeps only the original text.
            try
            {
                // ASCII encoding turns any non-ASCII character into '?', so such characters all
                // hash the same way.
                byte[] data = System.Text.Encoding.ASCII.GetBytes(barcodeOpenPart);

                // HMAC-SHA256 accepts a key of any length; the expected key for barcodes is 32
                // bytes.
                HMACSHA256 hm = new HMACSHA256(keyBytes);
                byte[] hash = hm.ComputeHash(data);
                hm.Dispose();

                UInt16 res = 0;
                // The 32-byte HMAC is folded into 16 bits by XOR-ing its 16 two-byte words in
                // BitConverter's byte order. For example, if only the words 0x1234 and 0x00FF were
                // nonzero, the result would be 0x12CB.
                for (Int32 i = 0; i < (hash.Length / 2); i++)
                {
                    res = (UInt16)(res ^ BitConverter.ToUInt16(hash, i * 2));
                }

                return res;
            }
            catch (Exception ex)
            {
                // Only the message of the inner exception is kept in the new one.
                throw new Exception("Ошибка вычисления проверочного кода: " + ex.Message);
            }
        }

	}
}
