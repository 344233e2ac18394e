using Galsanor.Utils;
using System;
using System.Windows.Forms;

namespace Technolog.Spt944
{
    class DigitalOutputs : Test
    {
        /// <summary>
        /// Declares no parameters or results; any behaviour comes from the Test base class.
        /// </summary>
        public DigitalOutputs(TestSet Set, String Name, String Description, String[] Args) :
            base(Set, Name, Description, Args)
        {

        }
    }
}
