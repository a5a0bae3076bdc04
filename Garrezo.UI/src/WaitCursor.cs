using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace Garrezo.UI
{
    /// <summary>
    /// Sets the wait cursor on construction and clears it on Dispose, for use in a using block.
    /// Mouse.OverrideCursor is one shared value, so disposing a nested instance clears the cursor
    /// while an outer one is still alive.
    /// </summary>
    public class WaitCursor : IDisposable
    {
        #region IDisposable implementation
        public WaitCursor()
        {
            Show();
        }

        #endregion

        #region IWaitCursor Members

        public void Close()
        {
            // CurrentDispatcher belongs to the calling thread, so this must run on the UI thread
            // to affect the visible cursor; Invoke then runs synchronously.
            var disp = Dispatcher.CurrentDispatcher;
            disp?.Invoke(
                new Action(() => {
                    Mouse.OverrideCursor = null;
                }));
        }

        public void Show()
        {
            var disp = Dispatcher.CurrentDispatcher;
            disp?.Invoke(
                new Action(() => { 
                    Mouse.OverrideCursor = Cursors.Wait;
                }));
        }
        #endregion
        #region Disposable methods

        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }
    
        /// <summary>
        /// Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the 
        /// runtime from inside the finalizer and you should not reference 
        /// other objects. Only unmanaged resources can be disposed.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // If disposing equals true, dispose all managed 
            // and unmanaged resources.
            if (disposing)
            {
                // The class declares no finalizer, so the cursor is restored only by an explicit
                // Dispose or Close. Clearing it twice does no harm.
                Close();
            }
        }
        #endregion
    }
}
