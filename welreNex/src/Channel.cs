/*
 * Describes one channel as a bindable view model: its name, id, unit, calibration settings and the
 * date-sorted collection of its calibrations. Settings with backing fields notify through the
 * inherited OnPropertyChanged when set. The time bounds, CalibIntervalChanged and IsChangedFlag
 * are plain auto-properties that raise nothing.
 */
using welreNex.ViewModel;
using System;

namespace welreNex
{
    public class Channel : ViewModelBase
    {
        private int _calibDamping;
        private int _calibInterval;

        private bool _useInitialSlopeOffset;
        /// <summary>
        /// Stored as float, like the initial slope and offset, while Calibration keeps its slope
        /// and offset as double.
        /// </summary>
        private float _minCalRange;//minimum Standard Cal value range

        private float _initialSlope;
        private float _initialOffset;

        

        public Channel(int id, string name, int unit)
        {
            Name = name;
            Id = id;
            CalibrationCollection = new CalibrationObservableCollection();
            // IsChangedFlag starts true and the calibration collection starts empty; Name, Id and
            // Unit can be set only here.
            IsChangedFlag = true;
            Unit = unit;// 0 : mg/dL, else, mmol/L, default = 0
        }

        #region properties

        /// <summary>
        /// Start time of Origin graph.
        /// DateTime.MinValue if any measuring data does not exists.
        /// </summary>
        public DateTime OriginStartTime { get; set; }

        /// <summary>
        /// Start time of first measuring data.
        /// </summary>
        public DateTime MinTime { get; set; }

        /// <summary>
        /// End time of last measuring data.
        /// </summary>
        public DateTime MaxTime { get; set; }

        public string Name { get; private set; }

        public int Id { get; private set; }//group identifier

        public int Unit { get; private set; }

        public string UnitLabel
        {
            get
            {
                // Only 0 yields mg/dL; any other value, including negatives, yields mmol/L.
                if (Unit == 0)
                {
                    return "mg/dL";
                }
                else
                {
                    return "mmol/L";
                }
                
            }
            // The empty private setter discards anything assigned, so the label always derives
            // from Unit.
            private set { }
        }
        public int CalibDamping
        {
            get => _calibDamping;
            set
            {
                _calibDamping = value;
                OnPropertyChanged();
            }
        }
        public int CalibInterval 
        { 
            get => _calibInterval;
            set
            {
                _calibInterval = value;
                OnPropertyChanged();
            }
        }
        public bool CalibIntervalChanged { get;  set; }

        public bool UseInitialSlopeOffset
        {
            get => _useInitialSlopeOffset;
            set
            {
                _useInitialSlopeOffset = value;
                OnPropertyChanged();
            }
        }
        public float MinCalRange
        {
            get => _minCalRange;
            set
            {
                _minCalRange = value;
                OnPropertyChanged();
            }
        }
        public  float InitialSlope
        {
            get => _initialSlope;
            set
            {
                _initialSlope = value;
                OnPropertyChanged();
            }
        }
        public float InitialOffset
        {
            get => _initialOffset;
            set
            {
                _initialOffset = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The collection instance is fixed at construction; callers add or remove items but cannot
        /// replace it, and inserts are kept in Date order by CalibrationObservableCollection.
        /// </summary>
        public CalibrationObservableCollection CalibrationCollection { get; private set; }
        public bool IsChangedFlag { get; set; }
        #endregion
    }
}
