using System;
using System.Windows.Input;

namespace Utilities {
    /// <summary>
    /// A WaitCursor is a "busy cursor" indicator. To use it, simply wrap it in a using() statement like this:
    /// 
    /// using ( new WaitCursor() )
    /// {
    ///     // Do slow work here...
    /// }
    /// </summary>
    public class WaitCursor : IDisposable {
        /// <summary>
        /// The cursor override that was active before this instance, so nested WaitCursors restore
        /// each other in reverse order.
        /// </summary>
        private Cursor _previousCursor;

        public WaitCursor() {
            _previousCursor = Mouse.OverrideCursor;

            Mouse.OverrideCursor = Cursors.Wait;
        }

        #region IDisposable Members

        public void Dispose() {
            // Restores the saved override rather than clearing it, which keeps an outer
            // WaitCursor's wait cursor showing.
            Mouse.OverrideCursor = _previousCursor;
        }

        #endregion
    }
}
