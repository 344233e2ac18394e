using System;
using System.Linq;
using JulMar.Atapi;
using Microsoft.Win32;

namespace Galsanor.Comms.Win
{
    /// <summary>
    /// Модемы системы: линии TAPI и ключи их драйверов в реестре.
    /// </summary>
    public class ModemManager
    {
        /// <summary>
        /// Класс устройств "модем" в реестре Windows.
        /// </summary>
        const string modemClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E96D-E325-11CE-BFC1-08002BE10318}";

        public static ModemManager Instance { get; } = new ModemManager();

        readonly TapiManager tapi = new TapiManager("Galsanor.Comms");
        // Modem reads its registry key through Instance, so the modems are made after it.
        readonly Lazy<Modem[]> modems;

        ModemManager()
        {
            tapi.Initialize();
            modems = new Lazy<Modem[]>(() => tapi.Lines.Select(l => new Modem(l)).ToArray());
        }

        /// <summary>
        /// null, когда такого модема нет (отключен или не установлен).
        /// </summary>
        public Modem GetModemByName(string modemName)
        {
            return modems.Value.FirstOrDefault(m => m.Name == modemName);
        }

        /// <summary>
        /// Ключ драйвера модема (его FriendlyName - имя линии TAPI), открытый для записи, когда это
        /// позволено; logExistent - есть ли в нём значение Logging. null, когда ключа нет.
        /// </summary>
        internal RegistryKey findModemKey(string lineName, ref bool logExistent)
        {
            using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(modemClassKey))
            {
                if (cls == null)
                    return null;
                foreach (string sub in cls.GetSubKeyNames())
                {
                    RegistryKey key;
                    try
                    {
                        key = cls.OpenSubKey(sub, true);
                    }
                    catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException)
                    {
                        key = cls.OpenSubKey(sub);
                    }
                    if (key != null && Convert.ToString(key.GetValue("FriendlyName")) == lineName)
                    {
                        logExistent = key.GetValue("Logging") != null;
                        return key;
                    }
                    key?.Close();
                }
            }
            return null;
        }
    }
}
