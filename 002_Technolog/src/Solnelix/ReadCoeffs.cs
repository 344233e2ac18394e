/*
 * Lets the user view and edit calibration coefficients of one or several instruments through a
 * grid. InternalExecute connects, builds a BindingList with one CoeffsData record per device,
 * fills each record with ReadValues and then polls the first device until Exit clears runAllowed.
 * Grid edits raise ListChanged, and CoeffsList_ListChanged writes the changed value back to the
 * device. ReadValues raises listUpdating so that its own assignments are not written back.
 * connLock serializes all traffic on the shared link between the polling loop and the UI-side
 * reads and writes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Galsanor.Comms.Connections;
using System.ComponentModel;
using Galsanor.WinUtils;

namespace Technolog.Solnelix
{
    public class ReadCoeffs : Test
    {
        /// <summary>
        /// Guards the single link to the devices: the polling loop, ReadValues and the write-back
        /// handler take it around every request.
        /// </summary>
        private object connLock = new object();

        private enum TestMode
        {
            MultiDevice,
            SingleDevice
        }

        private VSLabel stConnect;
        private ReadCoeffsFrame cFrame;
        private VSUserControl stCoeffsTable;

        /// <summary>
        /// Set once in the constructor from Args[0]; decides between a device search and a direct
        /// connection.
        /// </summary>
        private TestMode mode;

        /// <summary>
        /// Keeps the polling loop in InternalExecute running; onExitClick clears it to end the
        /// test.
        /// </summary>
        private bool runAllowed;

        private NORTATRA410TestSet ts;

        /// <summary>
        /// Grid data source with one record per entry of devs; records are matched to devices by
        /// serial number.
        /// </summary>
        private BindingList<CoeffsData> coeffsList;

        private M410Id[] devs;

        /// <summary>
        /// True while ReadValues fills records, so the change events this raises are not written
        /// back to the devices.
        /// </summary>
        private bool listUpdating = false;

        /// <summary>
        /// Row of the grid. Only the properties with a backing field raise PropertyChanged, which
        /// BindingList turns into ItemChanged events. NT, SN, Qmax and Q are set silently and never
        /// trigger a write-back.
        /// </summary>
        public class CoeffsData : INotifyPropertyChanged
        {
            public byte NT { get; set; }
            public int SN { get; set; }
            
            public string Qmax { get; set; }
            public double Q { get; set; }
            private double z;
            public double Z { get => z; set { z = value; onPropertyChanged("Z"); } }

            private double kz;
            public double kZ { get => kz; set { kz = value; onPropertyChanged("kZ"); } }

            private double kn;
            public double kN { get => kn; set { kn = value; onPropertyChanged("kN"); } }

            private double kv;
            public double kV { get => kv; set { kv = value; onPropertyChanged("kV"); } }

            private double gk;
            public double gK { get => gk; set { gk = value; onPropertyChanged("gK"); } }

            private string zs2;
            public string ZS2 { get => zs2; set { zs2 = value; onPropertyChanged(nameof(ZS2)); } }

            private string calMode;
            public string CalMode { get => calMode; set { calMode = value; onPropertyChanged(nameof(CalMode)); } }


            public bool commError;

            private void onPropertyChanged(string propName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        private void onReadClick()
        {
            ReadValues();
            cFrame.RefreshTable();
        }

        private void onExitClick()
        {
            runAllowed = false;
        }

        /// <summary>
        /// Args must hold exactly one value naming a TestMode member. Enum.TryParse also accepts
        /// its numeric form, so "1" gives SingleDevice.
        /// </summary>
        public ReadCoeffs(TestSet Set, string Name, string Description, string[] Args)
            : base(Set, Name, Description, Args)
        {
            if (Args.Length != 1)
                throw new Exception("отсутствует необходимый аргумент");

            if (!Enum.TryParse<TestMode>(Args[0], out mode))
                throw new Exception("некорректный аргумент режима теста");
            
            stConnect = new VSLabel(this, 0, mode == TestMode.MultiDevice ? "Поиск приборов" : "Соединение", "");

            cFrame = new ReadCoeffsFrame(onReadClick, onExitClick);
            stCoeffsTable = new VSUserControl(this, 1, "", cFrame, UserControlHeightMode.Fixed);
        }

        /// <summary>
        /// Reads the same nine tags from each device in one request and copies them into that
        /// device's record.
        /// </summary>
        private void ReadValues()
        {
            // Order matters: the element at index i of the reply is assigned by position below, so
            // GV goes to Qmax, KV to kV and KN to kN.
            var tags = new SysTag[] { SysTag.GV, SysTag.Q, SysTag.Z, SysTag.KZ, SysTag.KV, SysTag.KN, SysTag.GK, SysTag.ZS2_Code, SysTag.CAL_MODE };
            var channels = new int[tags.Length];
            var ordinals = new int[tags.Length];

            for (int i = 0; i < tags.Length; i++)
            {
                channels[i] = 0;
                ordinals[i] = (ushort)tags[i];
            }

            // Taken on coeffsList because edit handling locks it too, so a write-back cannot run
            // while records are refreshed.
            lock (coeffsList)
            {
                listUpdating = true;
                // cleared even when a read fails, so later edits are written back again
                try
                {
                    foreach (var dev in devs)
                    {
                        // the keep-alive poll of the test thread uses the same link
                        object[] tvals;
                        lock (connLock)
                            tvals = ts.readTags(dev.nt, channels, ordinals);

                        // Single throws if no record, or more than one record, carries this serial
                        // number, so serial numbers must be unique among the devices.
                        var idRec = coeffsList.Single(x => x.SN == dev.serialNo);
                        idRec.Qmax = Convert.ToString(tvals[0]);
                        idRec.Q = Convert.ToDouble(tvals[1]);
                        idRec.Z = Convert.ToDouble(tvals[2]);
                        idRec.kZ = Convert.ToDouble(tvals[3]);
                        idRec.kV = Convert.ToDouble(tvals[4]);
                        idRec.kN = Convert.ToDouble(tvals[5]);
                        idRec.gK = Convert.ToDouble(tvals[6]);
                        // The reply element is unboxed as UInt32, so any other type there throws.
                        // It is shown as eight hex digits; for example, 0x1A2B becomes 00001A2B.
                        idRec.ZS2 = ((UInt32)tvals[7]).ToString("X8");
                        idRec.CalMode = Convert.ToString(tvals[8]);
                    }
                }
                finally
                {
                    listUpdating = false;
                }
            }
        }

        void keepaliveTimerProc(Object state)
        {

        }

        protected override void InternalExecute()
        {
            cFrame.SetEnabled(cFrame.exitButton, false);

            coeffsList = new BindingList<CoeffsData>();
            coeffsList.ListChanged += CoeffsList_ListChanged;

            ts = (NORTATRA410TestSet)OwnerSet;
            ts.OpenConnection(null);
            
            runAllowed = true;
            
            cFrame.SetEnabled(cFrame.exitButton, true);
            cFrame.SetEnabled(cFrame.grid, true);

            try
            {
                MainForm.Instance.ShowWaitCursor();
                try
                {
                    stConnect.Activate("...");

                    if (mode == TestMode.MultiDevice)
                        devs = ts.GetAttachedDevices(true);
                    else
                    {
                        ts.Connect(null);

                        // Single-device mode uses a fixed nt of 255 and takes the serial from the
                        // connection. An empty serial gives -1, and a non-numeric one makes
                        // Convert.ToInt32 throw.
                        devs = new M410Id[1] { new M410Id()
                        {
                            devType = BitConverter.ToUInt16(NORTATRA410TestSet.SOLNELIX_IDENT, 0),
                            nt = 255,
                            serialNo = string.IsNullOrEmpty(ts.SerialNumber) ? -1 : Convert.ToInt32(ts.SerialNumber)
                        } };
                    }

                    foreach (M410Id dev in devs)
                    {
                        var idRec = new CoeffsData()
                        {
                            NT = dev.nt,
                            SN = dev.serialNo
                        };
                        // coeffsList is bound to the grid, so additions are made on the frame's UI
                        // thread.
                        cFrame.Invoke((MethodInvoker)delegate()
                        {
                            coeffsList.Add(idRec);
                        });
                    }

                    // ReadValues also runs on the UI thread, because its property assignments
                    // raise change events on the grid-bound list.
                    cFrame.Invoke((MethodInvoker)delegate()
                    {
                        ReadValues();
                    });
                    cFrame.RefreshTable();
                }
                finally
                {
                    MainForm.Instance.HideWaitCursor();
                    cFrame.SetEnabled(cFrame.exitButton, true);
                }
                stConnect.Text = devs.Length != 0 ? "приборов: " + devs.Length : "приборы не обнаружены";

                if (devs.Length == 0)
                    throw new ETestFailure(stConnect.Text);

                // Attached only after the first read, so the grid shows filled records from the
                // start.
                cFrame.attachDataSource(coeffsList);

                // Wakes every 100 ms and reads Q from the first device once more than five seconds
                // have passed since the last poll. Ends when Exit clears runAllowed.
                var keepAlive = DateTime.Now;
                do
                {
                    Sleep(100);

                    if ((DateTime.Now - keepAlive).TotalSeconds > 5)
                    {
                        lock (connLock)
                            ts.readTag(devs[0].nt, SysTag.Q);

                        keepAlive = DateTime.Now;
                    }
                } while (runAllowed);
            }
            finally
            {
                cFrame.SetEnabled(cFrame.exitButton, false);
                cFrame.SetEnabled(cFrame.grid, false);
            }
        }

        /// <summary>
        /// Writes an edited coefficient back to its device. Only ItemChanged events are handled,
        /// and they are skipped when no connection is up or while ReadValues is filling the
        /// records.
        /// </summary>
        private void CoeffsList_ListChanged(object sender, ListChangedEventArgs e)
        {
            if (e.ListChangedType == ListChangedType.ItemChanged)
            {
                if (ts.conn == null || ts.conn.State != ConnectionState.Connected)
                    return;

                if (listUpdating)
                    return;

                lock (coeffsList)
                {
                    var rec = coeffsList[e.NewIndex];
                    var prop = e.PropertyDescriptor.Name;
                    var val = e.PropertyDescriptor.GetValue(rec);
                    SysTag stag;
                    bool log = true;

                    // The property name is lower-cased, so kZ matches "kz"; any property name not
                    // listed here throws.
                    switch (prop.ToLower())
                    {
                        case "z":
                            stag = SysTag.Z;
                            break;
                        case "kz":
                            stag = SysTag.KZ;
                            break;
                        case "kv":
                            stag = SysTag.KV;
                            break;
                        case "kn":
                            stag = SysTag.KN;
                            break;
                        case "gk":
                            stag = SysTag.GK;
                            break;
                        case "calmode":
                            stag = SysTag.CAL_MODE;
                            log = false;
                            break;
                        default:
                            throw new Exception("unsupported propname");
                    }

                    lock (connLock)
                    {
                        // Coefficient writes are recorded. The old value is read first, and the
                        // new one is written as a protected tag keyed by the serial number. Then
                        // an event is posted, along with a write record holding the old and new
                        // values and the record's Q. CalMode changes are written plainly, without
                        // this record.
                        if (log)
                        {
                            // For example, editing kZ from 1.0 to 1.02 reads 1.0 here, writes 1.02
                            // and records the pair 1.0 and 1.02.
                            float vold = Convert.ToSingle(ts.readTag(rec.NT, stag), CultureInfo.InvariantCulture);

                            ts.writeProtectedTag(rec.SN.ToString(), rec.NT, stag, val.ToString());

                            int evId = ts.postEvent("Coeffs", stag);
                            ts.postWriteTag(evId, rec.SN, null, null, null, null, rec.Q, null, vold, Convert.ToDouble(val, CultureInfo.InvariantCulture));
                        }
                        else
                            ts.writeTag(rec.NT, stag, val.ToString());
                    }
                }
            }
        }
    }
}
