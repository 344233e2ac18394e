using System;
using System.Windows.Forms;

namespace Galsanor.WinUtils
{
    /// <summary>
    /// Песочные часы на время блока using.
    /// </summary>
    public class WaitCursor : IDisposable
    {
        readonly Cursor saved = Cursor.Current;

        public WaitCursor()
        {
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            Cursor.Current = saved;
        }
    }
}
