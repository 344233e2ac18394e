/*
 * Runs an interactive station step that finds connected converters, waits for their switches to be
 * set, and prints signed coefficient labels for operator-selected devices. InternalExecute runs
 * the sequence on the test thread: printer check, device search, S1 wait, tag writes, S2 wait,
 * then a print loop. PollDevices refreshes the shared devDataList rows and is always marshalled to
 * the frame's UI thread through Invoke. The frame calls PrintButtonClicked, ExitButtonClicked and
 * OnSerialChanged; they talk to the loop only through the runAllowed and printButtonClicked flags
 * and the selectedDevices array. createLabel builds each label from a row's polled values, the
 * licensee key file and the template file.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Linq;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Collections.Generic;
using Galsanor.Comms;
using Galsanor.Comms.Connections;
using Galsanor.Utils;
using Galsanor.WinUtils;
using Galsanor.Meters;
using Galsanor.Comms.Protocols;
using Galsanor.Comms.Protocols.M4;
using Technolog.Printing;
using Technolog.M4T;

namespace Technolog.Solnelix
{
    public class PrintCoeffs : Test
    {
        /// <summary>
        /// One table row per found device; PollDevices overwrites the coefficient, switch and
        /// commState fields on every poll, and rows are matched to devices by SN.
        /// </summary>
        public class CoeffsDataP
        {
            public byte NT {get;set;}
            public string Qmax {get;set;}
            public string kN {get;set;}
            public string kV {get;set;}
            public string kZ {get;set;}
            public string ZS2 {get;set;}
            public string CalMode {get;set;}
            public int SwS2 {get;set;}
            public int SwS1 {get;set;}
            public string commState {get;set;}
            /// <summary>
            /// Starts at -1, the same value a directly attached device gets when it reports no
            /// serial number.
            /// </summary>
            public int SN {get;set;} = -1;
        }

        [Parameter(Name = "файл шаблона этикетки", ExtraParams = "Текстовый файл (*.txt) | *.txt", Editor = EditorKind.FileSelector)]
        public RelativeFilename labelTemplateFile;

        [Parameter(Name = "код лицензиата")]
        public int licenseeCode;

        [Parameter(Name = "приватный ключ лицензиата", ExtraParams = "файл ключа(*.xml) | *.xml", Editor = EditorKind.FileSelector)]
        public RelativeFilename rsaPrivateKeyFile;

        /// <summary>
        /// Status rows and the embedded frame are created in the constructor in display order 0 to
        /// 3.
        /// </summary>
        VSLabel stSearchDevices;
        VSLabel stSwitches;
        VSUserControl stFrame;
        PrintCoeffsFrame pcFrame;
        VSLabel stConnectPrinter;
        NORTATRA410TestSet ts;
        M410Id[] devs;
        BindingList<CoeffsDataP> devDataList;
        G5xx labelPrinter;
        /// <summary>
        /// Written by the frame's button handlers and read by the print loop on the test thread;
        /// runAllowed keeps the loop alive, printButtonClicked requests one print run.
        /// </summary>
        bool runAllowed, printButtonClicked;
        /// <summary>
        /// Rows picked by OnSerialsEntered; the print loop prints exactly these.
        /// </summary>
        CoeffsDataP[] selectedDevices;

        public const string COMMS_OK_STR = "OK";

        public PrintCoeffs(TestSet Set, string Name, string Description, string[] Args) : base(Set, Name, Description, Args)
        {
            stConnectPrinter = new VSLabel(this, 0, "Соединение с принтером", "");
            stSearchDevices = new VSLabel(this, 1, "Поиск приборов", "");
            stSwitches = new VSLabel(this, 2, "Состояние ключей", "");
            pcFrame = new PrintCoeffsFrame(this);
            stFrame = new VSUserControl(this, 3, null, pcFrame, UserControlHeightMode.Fixed);
        }

        internal void ExitButtonClicked()
        {
            runAllowed = false;
        }

        internal void PrintButtonClicked()
        {
            printButtonClicked = true;
        }

        protected override void InternalExecute()
        {
            runAllowed = true;
            printButtonClicked = false;
            // Printing stays disabled until OnSerialsEntered finds a printer and a non-empty
            // selection.
            pcFrame.SetEnabled(pcFrame.buttonPrint, false);

            ts = (NORTATRA410TestSet)OwnerSet;

            // --- установка соединения с принтером этикеток
            labelPrinter = null;
            stConnectPrinter.Activate("...");
            string errStr = null;
            // Each later check replaces errStr, so when several settings fail only the last
            // message reaches the status row.
            if (string.IsNullOrEmpty(ts.printerAddr) || ts.printerPort == 0)
            {
                errStr = "не задан адрес/порт принтера";
            }
            if (string.IsNullOrEmpty(labelTemplateFile.RelativePath) || !File.Exists(labelTemplateFile.ToString()) )
            {
                errStr = "файл шаблона печати не задан или отсутствует";
            }
            if (string.IsNullOrEmpty(rsaPrivateKeyFile.RelativePath) || !File.Exists(rsaPrivateKeyFile.ToString()) )
            {
                errStr = "файл ключа защиты не задан или отсутствует";
            }
            if (string.IsNullOrEmpty(errStr))
            {
                labelPrinter = new G5xx(ts.printerAddr, ts.printerPort);
                try
                {
                    // The connection is opened and closed at once only to prove the printer
                    // answers; each print run reconnects. If this fails, labelPrinter stays
                    // non-null and the print loop still runs.
                    labelPrinter.Connect();
                    stConnectPrinter.Text = COMMS_OK_STR;
                    labelPrinter.Disconnect();
                }
                catch ( Exception ex)
                {
                    errStr = ex.Message;
                }
            }
            if (!string.IsNullOrEmpty(errStr))
            {
                // A printer problem only disables printing; the device search and switch steps
                // still run.
                stConnectPrinter.Text = errStr + " - функции печати недоступны";
                stConnectPrinter.Blinking = true;
                Sleep(3000);
                stConnectPrinter.Blinking = false;
            }

            // --- поиск приборов на линии
            stSearchDevices.Activate("...");
            devDataList = new BindingList<CoeffsDataP>();

            ts = (NORTATRA410TestSet)OwnerSet;
            ts.OpenConnection(null);
            runAllowed = true;
            pcFrame.SetEnabled(pcFrame, true);

            try
            {
                MainForm.Instance.ShowWaitCursor();
                try
                {
                    stSearchDevices.Activate("...");
                    devs = ts.GetAttachedDevices(true);
                    if (devs.Length==0)
                    {
                        byte[] rsp;
                        int rspStart;
                        string prErr;
                        // When no device answers the bus search, the line is probed for a single
                        // directly connected SOLNELIX; its network number is set to 255 and its
                        // serial number to -1 when none is reported.
                        Meter detected = Protocol.AutodetectSPT(ts.conn, BaudRate.Undefined, 500, true, false, false, null, null, out rsp, out rspStart, out prErr);
                        if ( detected == Meter.SOLNELIX)
                        {
                            ts.Connect(null);
                            devs = new M410Id[1] { new M410Id() { devType=BitConverter.ToUInt16(NORTATRA410TestSet.SOLNELIX_IDENT,0), nt = 255, serialNo = string.IsNullOrEmpty(ts.SerialNumber)?-1:Convert.ToInt32(ts.SerialNumber)} };
                        }
                    }
                    foreach( M410Id d in devs)
                    {
                        // Rows are added through Invoke because devDataList is bound to the
                        // frame's table, which belongs to the UI thread.
                        CoeffsDataP idRec = new CoeffsDataP() { NT = d.nt, SN = d.serialNo};
                        pcFrame.Invoke( (MethodInvoker)(()=>devDataList.Add(idRec)));
                    }

                    // First poll fills coefficients and switch states before the count is shown
                    // and before the S1 check reads SwS1.
                    pcFrame.Invoke((MethodInvoker)this.PollDevices);
                    pcFrame.RefreshTable();
                    stSearchDevices.Text = devs.Length != 0 ? "приборов: " + devs.Length.ToString() : "приборы не обнаружены";
                    if (devs.Length==0)
                    {
                        // With no devices the step fails here; the finally block below still
                        // disables the frame and releases the printer.
                        throw new ETestFailure(stSearchDevices.Text);
                    }
                    pcFrame.attachDataSource(devDataList);

                    // --- сообщение о выставлении S1
                    if (devDataList.Any(x => x.SwS1>0))
                    {
                        string msg = "переведите все ключи \"Защита\" (S1) в положение 0";
                        pcFrame.Invoke((MethodInvoker)(()=>
                            MessageBox.Show(msg,Application.ProductName,MessageBoxButtons.OK,MessageBoxIcon.Exclamation)));
                        stSwitches.Activate(msg);
                        stSwitches.Blinking = true;
                    }
                    // Repeats every 500 ms until every row reports SwS1 of 0; there is no timeout,
                    // so a row stuck above 0 keeps the step waiting.
                    do
                    {
                       pcFrame.Invoke((MethodInvoker)this.PollDevices);
                        pcFrame.RefreshTable();
                        Sleep(500);
                    } while (devDataList.Any( x=>x.SwS1>0) );
                }
                finally
                {
                    MainForm.Instance.HideWaitCursor();
                }

                // --- запись кодовых т. №№1,2 (001,050)
                var writeTags = new TagWriteData[]
                {
                    new TagWriteData() { channel=1, ordinal=1},
                    new TagWriteData() { channel=1, ordinal=2},
                };

                foreach( M410Id d in devs )
                {
                    // The first tag gets the device's own nt as text, for example nt 5 gives "5";
                    // the second always gets "050".
                    writeTags[0].value = Convert.ToString(d.nt);
                    writeTags[1].value = "050";
                    try
                    {
                        // A write failure is reported per device and the loop goes on to the next
                        // one.
                        ts.writeTags(d.nt, writeTags, Technolog.M4T.M4TestSet.WriteOptions.None);
                    }
                    catch (Exception ex)
                    {
                        string err = string.Format("ЛГК410 № {0}\r\n{1}", d.serialNo, ex.Message);
                        pcFrame.Invoke((MethodInvoker)(()=>MessageBox.Show(err, Application.ProductName,MessageBoxButtons.OK,MessageBoxIcon.Exclamation)));
                    }
                }

                // --- сообщение об установке ключа S2
                string msgClose = "Закрутите винты ключа S2 на всех преобразователях";
                stSwitches.Activate(msgClose);
                stSwitches.Blinking = true;
                // nStable counts consecutive polls in which every row has SwS2 of 0; maxStable of
                // 2 means two such polls in a row end the wait.
                int nStable = 0, maxStable = 2;
                do
                {
                    DateTime start = DateTime.Now;
                    pcFrame.Invoke((MethodInvoker)this.PollDevices);
                    pcFrame.RefreshTable();
                    int pollDuration_ms = (int)((DateTime.Now - start).TotalMilliseconds);
                    if (!devDataList.Any(x => x.SwS2 > 0))
                    {
                        nStable++;
                        stSwitches.Text = "Контроль...";
                        // интервал между опросами должен быть >= 5с
                        int sleepTime = 5000 - pollDuration_ms;
                        if (nStable < maxStable)
                            Sleep(sleepTime > 0 ? sleepTime : 0);
                    }
                    else
                    {
                        // Any row with SwS2 above 0 resets the count, so the two stable polls must
                        // be consecutive.
                        nStable = 0;
                        stSwitches.Text = msgClose;
                        Sleep(500);
                    }
                }
                while (nStable < maxStable);

                stSwitches.Text = COMMS_OK_STR;
                stSwitches.Blinking = false;

                if (labelPrinter != null)
                {
                    // Checks the print flag every 100 ms until ExitButtonClicked clears
                    // runAllowed.
                    do
                    {
                        Sleep(100);
                        if (printButtonClicked)
                        {
                            // Cleared before printing, so a click during a run starts one more run
                            // afterwards.
                            printButtonClicked = false;
                            using (new WaitCursor())
                            {
                                try
                                {
                                    labelPrinter.Connect();
                                    // A label that fails, such as on a licensee mismatch in
                                    // createLabel, stops the whole run; later devices are not
                                    // printed.
                                    foreach(var cdp in selectedDevices)
                                    {
                                        // --- создание этикетки
                                        string labelData = createLabel(cdp);

                                        // --- печать этикетки
                                        labelPrinter.SendBulk(labelData.Split(new char[] { '\r', '\n' }));
                                        Sleep(500);
                                    }
                                    labelPrinter.Disconnect();
                                }
                                catch ( Exception ex)
                                {
                                    // the printer is not held until the next print run
                                    labelPrinter.Disconnect();
                                    Test.MessageBoxInvoke(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                }
                            }
                        }
                    }
                    while (runAllowed);
                }
            }
            finally
            {
                // Runs on success, on ETestFailure and on any other exception, so the frame is
                // disabled and the printer connection released every time.
                pcFrame.SetEnabled(pcFrame, false);
                labelPrinter?.Disconnect();
                labelPrinter = null;
            }
        }

        /// <summary>
        /// Treats a 19-character string without commas as a scanned barcode and anything else as a
        /// comma-separated list of serial numbers.
        /// </summary>
        internal void OnSerialChanged(string text)
        {
            // --- штрих-код Datamatrix
            if (text.Length == 19 && !text.Contains(","))
            {
                string bcErrors;
                int nt, sn;
                string typeStr;
                string bcDetails;
                bool bcOK;
                bool? authentic;
                bcErrors = ts.CheckBarcode(text, out typeStr, out nt, out bcDetails, out sn, out bcOK, out authentic);
                // A barcode judged not authentic is rejected before its errors are shown.
                if (authentic == false)
                {
                    MessageBoxInvoke("поддельный штрих-код", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
                if (!string.IsNullOrEmpty(bcErrors))
                {
                    MessageBoxInvoke(bcErrors, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                // Selects only when the barcode parsed and was confirmed authentic; an authentic
                // value of null shows any errors but selects nothing.
                if (bcOK && authentic==true)
                {
                    OnSerialsEntered(new int[] { sn });
                }
                return;
            }

            // --- серийный номер
            string[] serials = text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<int> selectedSerials = new List<int>();
            foreach (string sns in serials)
            {
                int sni;
                bool ok = Int32.TryParse(sns, out sni);
                if (ok)
                {
                    selectedSerials.Add(sni);
                }
            }
            OnSerialsEntered(selectedSerials.ToArray());
        }

        /// <summary>
        /// Builds the printer command text for one row: it loads the licensee RSA key, signs the
        /// row's data, and fills the template placeholders. It runs once per printed label, so the
        /// key and template files are read again each time.
        /// </summary>
        string createLabel(CoeffsDataP cdp)
        {
            RSACryptoServiceProvider rsaKeys = new RSACryptoServiceProvider();

            // --- чтение закрытого ключа из файла
            string XMLPrivateKeyStr = File.ReadAllText(rsaPrivateKeyFile.ToString());
            rsaKeys.FromXmlString(XMLPrivateKeyStr);

            // --- проверка кода лицензиата
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // Wrapping in Root makes the key text a single-rooted document, so a Licensee element
            // next to the key elements in the file is found as a child of Root.
            doc.LoadXml("<Root>" + XMLPrivateKeyStr + "</Root>");
            XmlElement licenseeXML = doc.SelectSingleNode("//Root/Licensee") as XmlElement;
            if ( licenseeXML==null)
            {
                throw new Exception("в приватном ключе отсутствует код лицензиата");
            }
            // Convert.ToInt32 throws on non-numeric text; like the explicit throws, this reaches
            // the print loop's catch and is shown to the operator.
            if (Convert.ToInt32(licenseeXML.InnerText) != licenseeCode)
            {
                throw new Exception("код лицензиата в настройках теста не совпадает с кодом лицензиата в приватном ключе");
            }

            Dictionary<string, string> qrTags = new Dictionary<string, string>();
            string currentDateStr = DateTime.Now.ToString("dd.MM.yyyy");
            string qrData, delim = "|";

            // --- формирование данных, закодированных в QR-коде
            qrData = "410" + delim;
            qrData += licenseeCode.ToString() + delim;
            qrData += cdp.SN.ToString() + delim;
            qrData += currentDateStr + delim;
            qrData += cdp.kZ + delim;
            qrData += cdp.kV + delim;
            qrData += cdp.kN + delim;
            qrData += cdp.ZS2 + delim;
            byte[] qrDataBytes = Encoding.ASCII.GetBytes(qrData);
            // The signature covers the ASCII bytes of the field text only, hashed with SHA1, so a
            // reader can split off the Base64 part and verify the rest.
            byte[] signature = rsaKeys.SignData(qrDataBytes, new SHA1CryptoServiceProvider());
            string qr = qrData + Convert.ToBase64String(signature);
            string qrRot = Conversions.ROT_N(qr, 1);
            // Round-trip check: shifting back by -1 must restore the exact text, or no label is
            // produced.
            if (!Conversions.ROT_N(qrRot, -1).Equals(qr))
            {
                throw new Exception("internal error: ROT_N failed");
            }
            // Checks the new signature with the same key before it is printed.
            if (!rsaKeys.VerifyData(qrDataBytes, new SHA1CryptoServiceProvider(), signature))
            {
                throw new Exception("internal error: RSA verify failed");
            }
            qrTags.Add("SERIALNO", cdp.SN.ToString(NORTATRA410TestSet.SN_DISPLAY_FORMAT));
            qrTags.Add("DATE", currentDateStr);
            qrTags.Add("QRCODE", qrRot);
            // The length is taken from the shifted text that is embedded in the template.
            qrTags.Add("QRCODE_LEN", qrRot.Length.ToString());
            qrTags.Add("ZS2", cdp.ZS2);

            // Code page 1251 is used to read the template; each %KEY% marker, for example
            // %SERIALNO%, is replaced at every occurrence.
            string labelTemplate = File.ReadAllText(labelTemplateFile.ToString(), Encoding.GetEncoding(1251));
            foreach (var qre in qrTags)
            {
                  labelTemplate = labelTemplate.Replace("%" + qre.Key + "%", qre.Value);
            }

            return labelTemplate;
        }

        /// <summary>
        /// Runs on the UI thread so the row selection and the print button change together; the
        /// result is stored for the print loop.
        /// </summary>
        private void OnSerialsEntered(int[] serialNumbers)
        {
            pcFrame.Invoke((MethodInvoker)(() => {
                selectedDevices = pcFrame.SelectDevRows(serialNumbers);
                pcFrame.buttonPrint.Enabled = labelPrinter != null && selectedDevices?.Length != 0;
            }));
        }

        private void PollDevices()
        {
            // Response values come back in this order, so rsp[0] to rsp[7] below must stay aligned
            // with this list.
            SysTag[] tagIds = new SysTag[]
            {
                SysTag.GV, SysTag.KZ, SysTag.KV, SysTag.KN, SysTag.ZS2_Code, SysTag.CAL_MODE, SysTag.VRFY_SW, SysTag.PROT_SW
            };
            int[] ordinals = new int[tagIds.Length];
            int[] channels = new int[tagIds.Length];
            for (int i = 0; i < tagIds.Length; i++)
            {
                channels[i] = 0;
                // Each tag is read from channel 0 at the ordinal equal to its SysTag value.
                ordinals[i] = (ushort)tagIds[i];
            }
            // Locked because the test thread and the frame both use the same list.
            lock (devDataList)
            {
                foreach (M410Id d in devs)
                {
                    // Single requires exactly one row per serial number; a duplicate or missing
                    // serial throws outside the try and ends the poll.
                    CoeffsDataP cdp = devDataList.Single(x => x.SN == d.serialNo);
                    try
                    {
                        object[] rsp = ts.readTags(d.nt, channels, ordinals);
                        cdp.Qmax = Convert.ToString(rsp[0]);
                        cdp.kZ = rsp[1].ToString();
                        cdp.kV = rsp[2].ToString();
                        cdp.kN = rsp[3].ToString();
                        // Formatted as eight upper-case hex digits, for example 0x1A2B gives
                        // "00001A2B".
                        cdp.ZS2 = ((uint)rsp[4]).ToString("X8");
                        cdp.CalMode = Convert.ToString(rsp[5]);
                        cdp.SwS2 = Convert.ToInt32(rsp[6]);
                        cdp.SwS1 = Convert.ToInt32(rsp[7]);
                        cdp.commState = COMMS_OK_STR;
                    }
                    catch(Exception ex)
                    {
                        // On a read error only commState changes; the row keeps its previous
                        // values, so the switch waits still use them.
                        cdp.commState = ex.Message;
                    }
                }
            }
        }
    }
}
