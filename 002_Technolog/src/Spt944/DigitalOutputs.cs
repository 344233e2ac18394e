/*
 * A Test with no fields or logic of its own; its constructor forwards every argument.
 */
using Galsanor.Utils;
using System;
using System.Windows.Forms;

namespace Technolog.Spt944
{
    class DigitalOutputs : Test
    {
        public DigitalOutputs(TestSet Set, String Name, String Description, String[] Args) :
            base(Set, Name, Description, Args)
        {

        }
    }
}
