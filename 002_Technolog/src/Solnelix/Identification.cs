#region Using directives

using System;
using System.Windows.Forms;
using Galsanor;
using System.ComponentModel;

#endregion

namespace Technolog.Solnelix {
    /// <summary>
    /// Идентификация
    /// </summary>
    public class Identification : Test {

        #region Выходные параметры
        /// <summary>
        /// Сетевой адрес
        /// </summary>
        [Result(Description = "сетевой адрес прибора")]
        public byte NT { get; set; }

        /// <summary>
        /// Номер
        /// </summary>
        [Result(Description = "заводской номер прибора")]
        public int SN { get; set; }

        /// <summary>
        /// Диаметр
        /// </summary>
        [Result(Description = "диаметр")]
        public int DN { get; set; }

        /// <summary>
        /// Текущий расход
        /// </summary>
        [Result(Description = "текущий расход")]
        public double Q { get; set; }

        /// <summary>
        /// Максимальный расход
        /// </summary>
        [Result(Description = "максимальный расход")]
        public string Qmax { get; set; }

        /// <summary>
        /// Версия по
        /// </summary>
        [Result(Description = "версия встроенного ПО")]
        public string FW_Version { get; set; }

        /// <summary>
        /// Контрольная сумма по
        /// </summary>
        [Result(Description = "контрольная сумма встроенного ПО")]
        public string FW_Checksum { get; set; }

        /// <summary>
        /// Состояние закрытия
        /// </summary>
        [Result(Description = "состояние ключа S2")]
        public uint S2 { get; set; }

        /// <summary>
        /// Код проверки
        /// </summary>
        [Result(Description = "код ZS2")]
        public string ZS2 { get; set; }
        #endregion

        #region Метки
        VSLabel stDiscovery;
        #endregion

        #region Фреймы
        IdentificationFrame cFrame;
        #endregion

        #region VSUserControl
        VSUserControl stIdentTable;
        #endregion

        #region Внутренние данные
        /// <summary>
        /// Список для идентификации
        /// </summary>
        BindingList<IdentData> identList = new BindingList<IdentData>();

        /// <summary>
        /// Активность
        /// </summary>
        string[] actStrings = new string[] { "###", " ##", "  #", "   ", "#  ", "## " };

        /// <summary>
        /// Тестовое оборудование
        /// </summary>
        NORTATRA410TestSet ts;
        #endregion

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="Set">TestSet</param>
        /// <param name="Name">Имя теста</param>
        /// <param name="Description">Описание теста</param>
        /// <param name="Args">Аргументы теста</param>
        public Identification(TestSet Set, string Name, string Description, string[] Args)
            : base(Set, Name, Description, Args) {
            stDiscovery = new VSLabel(this, 0, "Поиск приборов", "");

            // The frame calls back into this test for its search and exit buttons.
            cFrame = new IdentificationFrame(onSearchClick, onExitClick);
            // The table sits below the discovery label, and its height follows its visible rows.
            stIdentTable = new VSUserControl(this, 1, "", cFrame, UserControlHeightMode.MatchVisible);
        }

        /// <summary>
        /// Опрос
        /// </summary>
        private void Inquire() {
            MainForm.Instance.ShowWaitCursor();
            try {
                lock(identList) {
                    // The list is bound to the table, so it is changed only through the frame's
                    // thread; the lock keeps the search handler from clearing it while rows are
                    // being added.
                    cFrame.Invoke(new MethodInvoker(() => { identList.Clear(); }));
                    stDiscovery.Activate("...");
                    
                    M410Id[] ids = ts.GetAttachedDevices(true);
                    // With no devices, the label text also becomes the failure message of the
                    // test.
                    stDiscovery.Text = ids.Length != 0 ? "приборов: " + ids.Length.ToString() : "приборы не обнаружены";
                    if(ids.Length == 0)
                        throw new ETestFailure(stDiscovery.Text);

                    // These tags are read in this order, so values[0] is the version, values[1] the
                    // maximum flow, values[2] the S2 state, values[3] the ZS2 code and values[4]
                    // the checksum.
                    // Reordering this array shifts every index used below.
                    SysTag[] sysTags = new SysTag[] { SysTag.SYSVER, SysTag.GV, SysTag.VRFY_SW, SysTag.ZS2_Code, SysTag.FW_CSUM };
                    // Each tag is read in channel 0, and the three arrays stay index-aligned.
                    int[] channels = new int[sysTags.Length];
                    int[] ordinals = new int[sysTags.Length];
                    for(int i = 0; i < sysTags.Length; i++) {
                        channels[i] = 0;
                        ordinals[i] = (ushort)sysTags[i];
                    }

                    foreach(M410Id id in ids) {
                        object[] values = ts.readTags(id.nt, channels, ordinals);
                        int dn;
                        int arhdn;
                        string soft, subsoft, version;
                        // Diameter and firmware version are both taken from the version tag. A
                        // diameter of 0 is shown as an empty cell and is later recorded as 0.
                        NORTATRA410TestSet.splitVerTag(Convert.ToString(values[0]), out dn, out arhdn, out soft, out subsoft, out version);
                        // The casts to uint need the read to return boxed uint values, or an
                        // InvalidCastException stops the whole search.
                        var idRec = new IdentData() {
                            NT = id.nt,
                            SN = id.serialNo,
                            DN = dn != 0 ? dn : (int?)null,
                            FW_Version = soft,
                            Qmax = Convert.ToString(values[1]),
                            S2 = (uint)values[2],
                            ZS2 = ((uint)values[3]).ToString("X8"),
                            FW_Checksum = ((uint)values[4]).ToString("X4")
                        };
                        // Rows are added one device at a time, so the table fills in while the
                        // search runs.
                        cFrame.Invoke(new MethodInvoker(() => { identList.Add(idRec); }));
                    }
                }
                cFrame.RefreshTable();
            } finally {
                // The wait cursor is removed and the buttons are re-enabled even when the search
                // fails.
                MainForm.Instance.HideWaitCursor();
                cFrame.SetEnabled(cFrame.searchButton, true);
                cFrame.SetEnabled(cFrame.exitButton, true);
            }
        }

        /// <summary>
        /// Запись, которая хранит информацию об одном приборе в таблице
        /// </summary>
        public class IdentData {
            /// <summary>
            /// Сетевой адрес
            /// </summary>
            public byte NT { get; set; }

            /// <summary>
            /// Номер
            /// </summary>
            public int SN { get; set; }

            /// <summary>
            /// Диаметр
            /// </summary>
            public int? DN { get; set; }

            /// <summary>
            /// Текущий расход
            /// </summary>
            public double Q { get; set; }

            /// <summary>
            /// Максимальный расход
            /// </summary>
            public string Qmax { get; set; }

            /// <summary>
            /// Версия по
            /// </summary>
            public string FW_Version { get; set; }

            /// <summary>
            /// Контрольная сумма по
            /// </summary>
            public string FW_Checksum { get; set; }

            /// <summary>
            /// Состояние ключа S2
            /// </summary>
            public uint S2 { get; set; }

            /// <summary>
            /// Код ZS2
            /// </summary>
            public string ZS2 { get; set; }

            /// <summary>
            /// Активность
            /// </summary>
            public string Activity { get; set; }

            /// <summary>
            /// Счетчик активности
            /// </summary>
            public int act_ctr;

            public bool commError;
        }

        #region Обработчики событий элементов управления
        private void onSearchClick() {
            cFrame.SetEnabled(cFrame.searchButton, false);
            cFrame.SetEnabled(cFrame.exitButton, false);

            // Clearing under the same lock keeps this from interleaving with the additions made in
            // Inquire.
            lock(identList) {
                identList.Clear();
                // The search runs anew under the same lock, so the test never sees the list
                // half filled; Inquire enables both buttons again when it ends.
                Inquire();
            }
        }

        private void onExitClick() {

        }
        #endregion

        /// <summary>
        /// Выполнение
        /// </summary>
        protected override void InternalExecute() {
            cFrame.SetEnabled(cFrame.searchButton, false);
            cFrame.SetEnabled(cFrame.exitButton, false);
            identList.Clear();
            // The table is bound before the search so that rows added by Inquire show up at once.
            cFrame.attachDataSource(identList);

            ts = (NORTATRA410TestSet)OwnerSet;
            // The connection must be open before Inquire, which uses ts for every read.
            ts.OpenConnection(null);
            try {
                Inquire();
                lock(identList) {
                    foreach(IdentData elem in identList) {
                        try {
                            // Current flow is polled once per device after identification. A
                            // failing device is marked "!" and does not stop the others.
                            double q = Convert.ToDouble(ts.readTag(elem.NT, SysTag.Q));
                            // Rounding keeps five significant digits, so 12.345678 becomes 12.346.
                            elem.Q = Galsanor.Utils.Round.RoundToSignificantDigits(q, 5);
                            // The counter cycles through the six activity strings, so a count of 7
                            // shows " ##".
                            elem.Activity = actStrings[elem.act_ctr++ % actStrings.Length];
                            elem.commError = false;
                        } catch(Exception) {
                            elem.commError = true;
                            elem.Activity = "!";
                        }
                    }
                }
                cFrame.RefreshTable();
                Sleep(500);
                // This check runs after the table refresh and pause, so an empty table is still
                // shown before the test fails. It waits for a search the operator has started.
                lock(identList)
                    if(identList.Count == 0)
                        throw new Exception("приборы не обнаружены");
            } finally {
                cFrame.SetEnabled(cFrame.searchButton, false);
                cFrame.SetEnabled(cFrame.exitButton, false);
                // Only the first device's values become the test results. They are copied even
                // when an exception is leaving the method, as long as at least one row exists.
                if(identList.Count > 0) {
                    var elem = identList[0];
                    NT = elem.NT;
                    SN = elem.SN;
                    // A missing diameter is recorded as 0.
                    DN = elem.DN.HasValue ? elem.DN.Value : 0;
                    Q = elem.Q;
                    Qmax = elem.Qmax;
                    FW_Version = elem.FW_Version;
                    FW_Checksum = elem.FW_Checksum;
                    S2 = elem.S2;
                    ZS2 = elem.ZS2;
                }
            }
        }
    }
}
