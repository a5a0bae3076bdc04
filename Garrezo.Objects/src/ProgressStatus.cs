/*
 * Carries a progress report as three mutable values, each null until a caller sets it.
 */
using System;
using System.Windows;

namespace Garrezo.Objects
{
    public class ProgressStatus
    {
        String _StatusText = null;
        /// <summary>
        /// No range is enforced, so values outside 0 to 100 are stored exactly as given.
        /// </summary>
        System.Nullable<int> _Percentage = null;        
        System.Nullable<int> _Result = null;

        public ProgressStatus()
        {

        }

        public string StatusText { get => _StatusText; set => _StatusText = value; }
        public System.Nullable<int> Percentage { get => _Percentage; set => _Percentage = value; }
        public System.Nullable<int> Result { get => _Result; set => _Result = value; }
    }
}
