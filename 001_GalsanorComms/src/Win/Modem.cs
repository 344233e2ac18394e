/*
 * Wraps a TAPI line as a modem and mirrors its settings held in the registry. The constructor
 * finds the modem's registry key through ModemManager.Instance.findModemKey by line name and reads
 * the attached port, the logging flag and the log path. Setting LoggingEnabled looks the key up
 * again and writes the flag back. Enabling logging also writes a log path under the Windows
 * folder. Name and PermanentId come straight from the line.
 */
using System;
using System.ComponentModel.Design;
using System.Drawing.Design;
using JulMar.Atapi;
using Microsoft.Win32;

namespace Galsanor.Comms.Win
{
    public class Modem
    {
        /// <summary>
        /// TAPI line of the modem
        /// </summary>
        private TapiLine line;

        /// <summary>
        /// TAPI line
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public TapiLine Line { get { return line; } }

        /// <summary>
        /// Modem attached serial port
        /// </summary>
        public readonly string Port;

        /// <summary>
        /// name of the modem
        /// </summary>
        public string Name { get { return line.Name; } }

        /// <summary>
        /// Log file path
        /// </summary>
        public string LogFile { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="line"></param>
        public Modem(TapiLine line)
        {
            // Name, PermanentId and the logging setter all dereference line, so a null line is
            // rejected up front.
            if (line == null) throw new ArgumentNullException("line");

            this.line = line;
            this.LogFile = null;

            // The value returned in logExistent is not checked here; only the setter acts on it.
            bool logExistent = false;
            RegistryKey regKey = ModemManager.Instance.findModemKey(line.Name, ref logExistent);
            if(regKey != null)
            {
                // Port is readonly and assigned only here. If the key is missing or a read throws,
                // Port stays null and ToString omits the port suffix.
                try
                {
                    // Attached Port
                    this.Port = Convert.ToString(regKey.GetValue("attachedTo"));

                    // Modem log enabled / disabled
                    byte[] logging = (byte[])regKey.GetValue("Logging", null);
                    // Logging is a byte array: only a non-empty array whose first byte is nonzero
                    // counts as enabled, so {1} gives true, while {0} or a missing value gives
                    // false.
                    this.loggingEnabled = (logging != null && logging.Length > 0 && logging[0] != 0) ? true : false;
                    this.LogFile = Convert.ToString(regKey.GetValue("LoggingPath"));
                }
                catch { }
                finally
                {
                    regKey.Close();
                }
            }
        }

        private bool loggingEnabled;

        /// <summary>
        /// Enable/disable the modem logging
        /// </summary>
        public bool LoggingEnabled
        {
            get { return loggingEnabled; }
            set
            {
                // An unchanged value returns before any registry access.
                if (value == this.loggingEnabled)
                    return;

                bool logExistent = true;
                RegistryKey regKey = ModemManager.Instance.findModemKey(this.line.Name, ref logExistent);
                // A missing key or a false logExistent leaves loggingEnabled at its old value.
                if ((regKey == null) || (logExistent == false))
                    return;

                try
                {
                    // logging enabled flag
                    regKey.SetValue("Logging", new byte[] { (value ? (byte)1 : (byte)0) });

                    // Disabling writes only the flag and leaves LoggingPath and LogFile as they
                    // were.
                    if (value == true)
                    {
                        // the log path
                        this.LogFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "ModemLogs", "ModemLog_" + this.line.Name + ".txt");
                        regKey.SetValue("LoggingPath", this.LogFile);
                    }

                    // Assigned only after the registry writes succeed, so a write that throws
                    // keeps the previous state.
                    this.loggingEnabled = value;
                }
                catch { }
                finally
                {
                    regKey.Close();
                }
            }
        }

        /// <summary>
        /// The Modem permanent ID
        /// </summary>
        public long PermanentId { get { return line.PermanentId; } }

        /// <summary>
        /// custom group
        /// </summary>
        private string group;

        /// <summary>
        /// the custom group
        /// </summary>
        public string Group
        {
            // A null, empty or whitespace-only group reads back as the empty string.
            get { return string.IsNullOrWhiteSpace(group) ? string.Empty : group; }
            set { group = value; }
        }

        /// <summary>
        /// ToString method
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string port = this.Port;
            // For example, "Modem A" with port "COM3" gives "Modem A (COM3)", and with no port
            // gives just "Modem A".
            return (this.Name + (string.IsNullOrEmpty(port) ? "" : " (" + port + ")"));
        }
    }
}
