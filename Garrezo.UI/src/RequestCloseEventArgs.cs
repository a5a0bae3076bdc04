/*
 * Event data for a close request, carrying a nullable dialog result.
 */
using System;

namespace Garrezo.UI
{
    public class RequestCloseEventArgs : EventArgs
    {
        public Nullable<bool> DialogResult { get; set; }
    }
}
