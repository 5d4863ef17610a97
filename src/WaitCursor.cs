using System;
using System.Windows.Forms;

namespace Swiss
{
    /// <summary>
    /// Shows the wait cursor until it is disposed, then puts the previous cursor back.
    /// </summary>
    public class WaitCursor : IDisposable
    {
        private Cursor previousCursor;

        public WaitCursor()
        {
            previousCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            Cursor.Current = previousCursor;
        }
    }
}
