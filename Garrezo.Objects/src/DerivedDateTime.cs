using System;

namespace Garrezo.Objects {
    /// <summary>
    /// Defines public version of 
    /// structure used to 
    /// put date-times into a derived
    /// results table.
    /// </summary>
    public struct DerivedDateTime : IComparable<DerivedDateTime>, IEquatable<DerivedDateTime> {
        private DateTime _dateTimeValue;
        private bool _isDate;

        public DerivedDateTime(DateTime value, bool isDate) : this() {
            DateTimeValue = value;
            IsDate = isDate;
        }

        /// <summary>
        /// Gets or sets DateTime.
        /// </summary>
        public DateTime DateTimeValue {
            get {
                return _dateTimeValue;
            }
            set {
                _dateTimeValue = value;
            }
        }

        /// <summary>
        /// Gets or sets IsDate.
        /// </summary>
        public bool IsDate {
            get {
                return _isDate;
            }
            set {
                _isDate = value;
            }
        }

        /// <summary>
        /// Both the DateTime and IsDate must match for two values to be equal.
        /// </summary>
        public bool Equals(DerivedDateTime other) {
            if (DateTimeValue.Equals(other.DateTimeValue)) {
                if (IsDate.Equals(other.IsDate)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ordering is decided by DateTimeValue alone. Equal DateTimes return 0 even when IsDate
        /// differs, although Equals then returns false.
        /// </summary>
        public int CompareTo(DerivedDateTime other) {
            // See if we have equal dates
            if (DateTimeValue.Equals(other.DateTimeValue)) {
                // See if we have equal IsDate booleans
                if (IsDate.Equals(other.IsDate)) {
                    return 0;
                }
            }

            // Just compare the dates if we didn't find equal dates
            return DateTimeValue.CompareTo(other.DateTimeValue);
        }
    }
}
