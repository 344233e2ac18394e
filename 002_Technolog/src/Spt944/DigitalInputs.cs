using Galsanor.Communication.Processors;
using Galsanor.Devices;
using Galsanor.Protocols.Enums;
using Galsanor.Protocols.Spe3.SlaveProtocol;
using Galsanor.Protocols.Spe3Ext;
using Galsanor.UserInterface.HexEditor;
using Galsanor.UserInterface.Dialogs;
using Galsanor.Utils;
using System;
using System.Windows.Forms;
using Galsanor.UserInterface;

namespace Technolog.Spt944
{
    class DigitalInputs : Test
    {
        /// <summary>
        /// Declares no parameters or results; any behaviour comes from the Test base class.
        /// </summary>
        public DigitalInputs(TestSet Set, String Name, String Description, String[] Args) :
            base(Set, Name, Description, Args)
        {

        }
    }
}
