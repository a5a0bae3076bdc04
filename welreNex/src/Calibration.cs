/*
 * Holds one calibration record (a reference value, an nAValue, slope and offset, an error text,
 * several flags and a group number) as a bindable object. Every property setter stores the value
 * and then raises PropertyChanged with its own name, even when the new value equals the old one.
 * Clone produces a shallow copy of the whole record.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace welreNex
{
    public class Calibration : INotifyPropertyChanged, ICloneable
    {
        /// <summary>
        /// New records start enabled, in the loaded range and dated at construction time; the other
        /// fields keep their type defaults (false, 0, null) until set.
        /// </summary>
        private bool _enabled = true;
        private CalibrationType _calibrationType;
        private double _referenceValue;
        private double _naValue;
        private DateTime _date = DateTime.Now;
        private bool _isInLoadedRange = true;
        private bool _isValidNa;
        private bool _isInPresentation;
        private double _slope;
        private double _offset;
        private string _error;
        private int _groupNumber; // Group Calibration에서 사용

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                OnPropertyChanged();
            }
        }
        public DateTime Date
        {
            get => _date;
            set
            {
                _date = value;
                OnPropertyChanged();
            }
        }
        public CalibrationType CalibrationType
        {
            get => _calibrationType;
            set
            {
                _calibrationType = value;
                OnPropertyChanged();
            }
        }
        public double ReferenceValue
        {
            get => _referenceValue;
            set
            {
                _referenceValue = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Backed by _naValue; the property name keeps its lowercase first letter, and that exact
        /// spelling is what PropertyChanged reports and what bindings must use.
        /// </summary>
        public double nAValue
        {
            get => _naValue;
            set
            {
                _naValue = value;
                OnPropertyChanged();
            }
        }
        public bool IsInLoadedRange
        {
            get => _isInLoadedRange;
            set
            {
                _isInLoadedRange = value;
                OnPropertyChanged();
            }
        }
        public double Slope 
        { 
            get=> _slope;
            set
            {
                _slope = value;
                OnPropertyChanged();
            }
        }
        public double Offset 
        { 
            get=> _offset;
            set
            {
                _offset = value;
                OnPropertyChanged();
            }
        }
        public string Error 
        {
            get => _error;
            set
            {
                _error = value;
                OnPropertyChanged();
            }
        }

        public bool IsValidNa
        {
            get => _isValidNa;
            set
            {
                _isValidNa = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A calibration for presentation.
        /// It is true only last measuring during the seleted calibrations.
        /// </summary>
        public bool IsInPresentation
        {
            get => _isInPresentation;
            set
            {
                _isInPresentation = value;
                OnPropertyChanged();
            }
        }

        public int GroupNumber 
        { 
            get => _groupNumber;
            set
            {
                _groupNumber = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property's name, so each setter
        /// notifies under its own name without a string literal; the null-conditional call makes a
        /// raise with no subscribers a no-op.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public object Clone()
        {
            // MemberwiseClone also copies the PropertyChanged delegate field, so handlers
            // subscribed to the original at cloning time are invoked when the clone changes too;
            // subscriptions made afterwards stay separate.
            return this.MemberwiseClone(); //Shallow copy
        }
    }
}
