/*
 * Plain data holder describing one segment, with its text, format, read-only flag, length, start
 * position and DateTimePart kind; it has no behaviour.
 */
using System;
using System.Windows;

namespace Garrezo.UI.Controls
{
    internal class DateTimeInfo {
        
        public string Content { get; set; }
        public string Format { get; set; }
        public bool IsReadOnly { get; set; }
        public int Length { get; set; }
        public int StartPosition { get; set; }
        public DateTimePart Type { get; set; }        
    }

   

}
