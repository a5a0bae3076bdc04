/*
 * Holds the settings of one variability PG definition for the UI: frequency-domain options
 * (interpolation rate, segment length, frequency range, window, bins), time-domain options (report
 * period, start time, outlier settings), the assigned subject channels and the selected algorithm,
 * source parameter and timing mark. A new instance is filled by LoadDefaults, and LoadDefaultBins
 * then sets its bin list. Copy overwrites an instance from another one, and Compare and Equals
 * test two instances setting by setting. Validate checks the settings before use and reports the
 * first problem it finds. Only the algorithm, source parameter, timing mark, error, error flag and
 * parser-segments setters raise PropertyChanged.
 */
using Garrezo.Objects.Variability;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Garrezo.UI.Variability
{
    /// <summary>
    /// Details of the variability PG definition
    /// </summary>
    public class PgDefinition : IEquatable<PgDefinition>, INotifyPropertyChanged, ICloneable
    {
        #region Event Handler

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The delegate is read once into a local, so a handler removed on another thread
            // between the null check and the call cannot leave a null delegate to invoke.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion Event Handler

        /// <summary>
        /// True only when Compare finds no difference. other must not be null, because Compare
        /// reads its properties without a check.
        /// </summary>
        public bool Equals(PgDefinition other)
        {
            int result = PgDefinition.Compare(this, other);
            if (result == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when every listed setting, channel and bin matches, and 1 at the first
        /// difference, never a negative value, so it tests equality rather than ordering.
        /// SelectedAlgorithm, Error and IsError take no part in the comparison. Both arguments must
        /// be non-null.
        /// </summary>
        public static int Compare(PgDefinition x, PgDefinition y)
        {
            //Return 0 of both are same else 1

            if (x.Id != y.Id)
                return 1;

            if (x.Name != y.Name)
                return 1;

            if (x.IsValidTimingmark != y.IsValidTimingmark)
                return 1;

            if (x.ToleranceInterval != y.ToleranceInterval)
                return 1;

            if (x.UseFrequencyBins != y.UseFrequencyBins)
                return 1;

            if (x.IsOutlierRemovalEnabled != y.IsOutlierRemovalEnabled)
                return 1;

            #region FreqDomain
            if (x.UseFrequencyDomain != y.UseFrequencyDomain)
                return 1;

            if (x.UseTimeDomain != y.UseTimeDomain)
                return 1;

            // CompareTo is used for the doubles; unlike !=, it treats two NaN values as equal, so
            // a NaN rate on both sides still counts as a match.
            if (x.Rate.CompareTo(y.Rate) != 0)
                return 1;

            if (x.Method != y.Method)
                return 1;

            if (x.SegmentDuration != y.SegmentDuration)
                return 1;

            if (x.FftPg != y.FftPg)
                return 1;

            if (x.IsDTrend != y.IsDTrend)
                return 1;

            if (x.IsSuppressMean != y.IsSuppressMean)
                return 1;

            if (x.IsNormalizedResult != y.IsNormalizedResult)
                return 1;

            if (x.IsParserSegments != y.IsParserSegments)
                return 1;

            // For these reference types != compares references unless ParamSource or TimingMark
            // overload the operator, so two equal-looking but separate objects count as different.
            if (x.SelectedSourceParam != y.SelectedSourceParam)
                return 1;

            if (x.SelectedTimingMark != y.SelectedTimingMark)
                return 1;

            if (x.OverlapSubSeries != y.OverlapSubSeries)
                return 1;

            if (x.MinFrequency.CompareTo(y.MinFrequency) != 0)
                return 1;

            if (x.MaxFrequency.CompareTo(y.MaxFrequency) != 0)
                return 1;

            if (x.WindowType != y.WindowType)
                return 1;
            #endregion

            #region Timedomain
            if (x.IsValidTimingmark != y.IsValidTimingmark)
                return 1;

            if (x.UseTimeDomain != y.UseTimeDomain)
                return 1;

            if (x.TimeDomainReportPeriod != y.TimeDomainReportPeriod)
                return 1;

            if (x.TimeDomainStartTime != y.TimeDomainStartTime)
                return 1;

            if (x.TimeDomainPNnxXValue != y.TimeDomainPNnxXValue)
                return 1;

            if (x.TimeDomainSdTime.CompareTo(y.TimeDomainSdTime) != 0)
                return 1;
            #endregion

            // Channels are matched as unordered collections: the counts must agree, then each
            // channel of x must be found in y by Contains, which uses the element type's equality.
            if (x.AssignedChannels.Count() != y.AssignedChannels.Count())
                return 1;

            foreach (var channel in x.AssignedChannels)
            {
                if (!y.AssignedChannels.Contains(channel))
                    return 1;
            }

            // Bins follow the same rule as channels: matching counts, then each bin of x looked up
            // in y regardless of order.
            if (x.PgBinSet.Count() != y.PgBinSet.Count())
                return 1;

            foreach (var bin in x.PgBinSet)
            {
                if (!y.PgBinSet.Contains(bin))
                    return 1;
            }

            return 0;
        }

        /// <summary>
        /// Without a species value, the time-domain X value defaults to 50.
        /// </summary>
        public PgDefinition()
        {
            // Both collections must exist before LoadDefaults runs, since it calls
            // AssignedChannels.Clear(). The bin list starts empty until LoadDefaultBins or Copy
            // fills it.
            PgBinSet = new BinSetCollection();
            AssignedChannels = new System.Collections.ObjectModel.ObservableCollection<PgSubjectChannel>();
            LoadDefaults(50);
        }

        public PgDefinition(int speciesXValue)
        {
            PgBinSet = new BinSetCollection();
            AssignedChannels = new System.Collections.ObjectModel.ObservableCollection<PgSubjectChannel>();
            LoadDefaults(speciesXValue);
        }

        /// <summary>
        /// Resets the settings to their starting values; the caller's value only feeds
        /// TimeDomainPNnxXValue. The bin list and SelectedAlgorithm are not touched, so any
        /// existing bins and algorithm stay in place.
        /// </summary>
        public void LoadDefaults(int speciesXValue)
        {
            Id = "";
            Name = "New";
            // Clearing Error also sets IsError to false through the Error setter, raising
            // notifications for both.
            this.Error = null;
            AssignedChannels.Clear();
            IsValidTimingmark = false;

            UseFrequencyDomain = true;
            // With Rate 50 and MaxFrequency 5, the defaults meet Validate's rule that MaxFrequency
            // must not exceed Rate / 2 (5 <= 25).
            Rate = 50d;
            ToleranceInterval = 20;
            Method = 1;

            FftPg = 7;
            SegmentDuration = TimeSpan.FromSeconds(30d);
            IsDTrend = true;
            IsSuppressMean = true;
            IsNormalizedResult = false;
            UseFrequencyBins = true;
            IsParserSegments = true;
            // These are cleared directly rather than through SelectedAlgorithm, so Validate
            // reports that no algorithm is selected until one is set.
            SelectedSourceParam = null;
            SelectedTimingMark = null;
            OverlapSubSeries = 2;
            MinFrequency = 0d;
            MaxFrequency = 5d;
            WindowType = 1;

            UseTimeDomain = true;
            TimeDomainReportPeriod = TimeSpan.FromMinutes(5d);
            TimeDomainStartTime = TimeSpan.FromHours(0d);
            TimeDomainPNnxXValue = speciesXValue;
            IsOutlierRemovalEnabled = false;
            TimeDomainSdTime = 3d;
        }

        /// <summary>
        /// Copy another PgDefinition into this instance
        /// </summary>
        /// <param name="value">PgDefinition to copy from</param>
        public void Copy(PgDefinition value)
        {
            #region FreqDomain

            // Id and Name are left as they are. Every other setting here is taken from value, and
            // the collections are rebuilt rather than shared.
            UseFrequencyDomain = value.UseFrequencyDomain;
            UseTimeDomain = value.UseFrequencyDomain;
            Rate = value.Rate;
            ToleranceInterval = value.ToleranceInterval;
            Method = value.Method;
            SegmentDuration = value.SegmentDuration;
            FftPg = value.FftPg;
            IsDTrend = value.IsDTrend;
            IsSuppressMean = value.IsSuppressMean;
            IsNormalizedResult = value.IsNormalizedResult;
            IsParserSegments = value.IsParserSegments;
            // SelectedAlgorithm must be assigned before the source parameter and timing mark. Its
            // setter replaces both with the algorithm's defaults, and the next two lines then
            // restore value's own choices.
            SelectedAlgorithm = value.SelectedAlgorithm;
            SelectedSourceParam = value.SelectedSourceParam;
            SelectedTimingMark = value.SelectedTimingMark;

            // Each subject channel is recreated with the same id, name, subject and enabled flag.
            // Its inner PgChannel objects are the same instances as in value, so editing one of
            // them shows in both definitions.
            AssignedChannels.Clear();
            foreach (PgSubjectChannel channel in value.AssignedChannels)
            {
                PgSubjectChannel tempsubjectChannel = new PgSubjectChannel(channel.ChannelId, channel.ChannelName, channel.SubjectName, channel.Enabled);
                foreach (PgChannel pgchannel in channel.Channels)
                {
                    tempsubjectChannel.Channels.Add(pgchannel);
                }
                AssignedChannels.Add(tempsubjectChannel);
            }

            // Goes through the Error setter, so IsError follows the copied message as well.
            Error = value.Error;

            OverlapSubSeries = value.OverlapSubSeries;
            UseFrequencyBins = value.UseFrequencyBins;
            MinFrequency = value.MinFrequency;
            MaxFrequency = value.MaxFrequency;
            WindowType = value.WindowType;

            IsValidTimingmark = value.IsValidTimingmark;

            #endregion FreqDomain

            #region PgBins
            // Bins are rebuilt through the constructor, so changing a bin in this instance does
            // not alter value's bins.
            PgBinSet.Clear();
            foreach (FreqBinDefinition bin in value.PgBinSet)
            {
                FreqBinDefinition tempbin = new FreqBinDefinition(bin.Name, bin.LowLimit, bin.HighLimit, bin.BinColor, (int)bin.FrequencyCompnentIndex);
                PgBinSet.Add(tempbin);
            }
            #endregion PgBins

            #region TimeDomain
            // This later assignment sets the final value of the time-domain flag, taken from
            // value.UseTimeDomain.
            UseTimeDomain = value.UseTimeDomain;
            TimeDomainReportPeriod = value.TimeDomainReportPeriod;
            TimeDomainStartTime = value.TimeDomainStartTime;
            TimeDomainPNnxXValue = value.TimeDomainPNnxXValue;
            IsOutlierRemovalEnabled = value.IsOutlierRemovalEnabled;
            TimeDomainSdTime = value.TimeDomainSdTime;
            #endregion
        }

        /// <summary>
        /// Load bins as per the selected binsetdefinition
        /// </summary>
        /// <param name="defaultBinset">The selected binsetdefinition </param>
        public void LoadDefaultBins(FreqBinSetDefinition defaultBinset)
        {
            // Existing bins are discarded first, whether or not a bin set is supplied.
            PgBinSet.Clear();
            if (defaultBinset != null)
            {
                //Create copy of the defaultbins
                foreach (var bin in defaultBinset.FreqBinSet)
                {
                    // Each bin is copied, so later edits here leave the supplied bin set
                    // unchanged. The component index is cast to int to fit the constructor.
                    PgBinSet.Add(new FreqBinDefinition(bin.Name, bin.LowLimit, bin.HighLimit, bin.BinColor, (int)bin.FrequencyCompnentIndex));
                }
            }
            else
            {
                // Without a bin set, three bins are built: VLF from 0.05 to 0.25 in blue, LF from
                // 0.25 to 1 in green and HF from 1 to 3 in red, each given -1 as its component
                // index. All upper limits stay below 25, half of the default rate of 50.
                PgBinSet.Add(new FreqBinDefinition(VariabilityConstants.FeqComponentNames[(int)FreqBinComponentIndexes.BinVLF], 0.05, 0.25, Color.FromRgb(0, 0, 255), -1));
                PgBinSet.Add(new FreqBinDefinition(VariabilityConstants.FeqComponentNames[(int)FreqBinComponentIndexes.BinLF], 0.25, 1d, Color.FromRgb(0, 255, 0), -1));
                PgBinSet.Add(new FreqBinDefinition(VariabilityConstants.FeqComponentNames[(int)FreqBinComponentIndexes.BinHF], 1d, 3d, Color.FromRgb(255, 0, 0), -1));
            }
        }

        /// <summary>
        /// Validates the current PgDefinition settings if its valid.
        /// </summary>
        /// <param name="error">Error in case parameters are invalid</param>
        /// <returns></returns>
        public ErrorCodes Validate(out string error)
        {
            // Checks run in a fixed order and the first failure returns. error is null only when
            // Success is returned. The three selections are checked before any domain setting.
            if (SelectedAlgorithm == null)
            {
                error = "No Algorithm type selected";
                return ErrorCodes.NoAlgoSelected;
            }

            if (SelectedSourceParam == null)
            {
                error = "No Source Parameter selected";
                return ErrorCodes.NoParamaSelected;
            }

            if (SelectedTimingMark == null)
            {
                error = "No Timing mark selected";
                return ErrorCodes.NoTimingMarkSelected;
            }

            if (UseTimeDomain)
            {
                // The period must be positive: zero or negative ticks fail, so the 5-minute
                // default passes while TimeSpan.Zero does not.
                if (TimeDomainReportPeriod.Duration() == TimeSpan.MinValue || TimeDomainReportPeriod.Ticks <= 0)
                {
                    error = "Time Domain Reporting period is not valid";
                    return ErrorCodes.GenericParametervalues;
                }

                if (TimeDomainStartTime.Duration() == TimeSpan.MinValue)
                {
                    error = "Time Domain Start time is not valid";
                    return ErrorCodes.GenericParametervalues;
                }
            }

            if (UseFrequencyDomain)
            {
                // The segment length obeys the same positive-ticks rule as the report period; the
                // 30-second default passes.
                if (SegmentDuration.Duration() == TimeSpan.MinValue || SegmentDuration.Ticks <= 0)
                {
                    error = "Segment Duration is not valid";
                    return ErrorCodes.GenericParametervalues;
                }

                // The range must be non-negative and ordered. An equal minimum and maximum, such
                // as 2 to 2, passes.
                if (MinFrequency > MaxFrequency || MinFrequency < 0 || MaxFrequency < 0)
                {
                    error = "Frequency range is not valid";
                    return ErrorCodes.GenericParametervalues;
                }

                // The upper frequency is capped at half the interpolation rate, the Nyquist limit
                // for samples at that rate. With Rate 4, MaxFrequency 2 passes and 2.5 fails. An
                // unset Rate reads as 0, so any positive maximum then fails.
                if (MaxFrequency > (Rate / 2))
                {
                    error = "The maximum frequency can not exceed half of the interpolation rate";
                    return ErrorCodes.GenericParametervalues;
                }

                foreach (var bin in PgBinSet)
                {
                    BinValidationErrorCodes bincode;
                    // PgBinSet.Validate signals a problem by returning non-null, and its error
                    // text is passed straight out through error.
                    if (PgBinSet.Validate(bin, out error, out bincode) != null)
                        return ErrorCodes.GenericParametervalues;

                    // Both limits are held to the same half-rate cap as MaxFrequency.
                    if (bin.HighLimit > (Rate / 2) || bin.LowLimit > (Rate / 2))
                    {
                        error = "Bin " + bin.Name + " Lower/Upper Limit can not exceed half of the interpolation rate";
                        return ErrorCodes.GenericParametervalues;
                    }
                }
                // Runs after the loop, which does nothing on an empty set. An empty set fails only
                // while UseFrequencyBins is on.
                if (UseFrequencyBins && PgBinSet.Count < 1)
                {
                    error = "At least one bin should be created within the frequency range.";
                    return ErrorCodes.GenericParametervalues;
                }
            }

            error = null;
            return ErrorCodes.Success;
        }

        #region Public Properties

        public bool IsValidTimingmark
        {
            get; set;
        }

        /// <summary>
        /// The private setter fixes the collection instance in the constructor; callers change its
        /// contents rather than replace it.
        /// </summary>
        public BinSetCollection PgBinSet
        {
            get; private set;
        }
        #endregion

        #region PgElements

        /// <summary>
        /// The selected subject channels
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<PgSubjectChannel> AssignedChannels
        {
            get; private set;
        }

        /// <summary>
        /// The selected algorithm
        /// </summary>
        private PgAlgorithm _selectedAlgorithm;
        /// <summary>
        /// Setting an algorithm replaces the source parameter and timing mark with that algorithm's
        /// defaults, and setting null clears both. Each of those raises its own PropertyChanged
        /// before this property's.
        /// </summary>
        public PgAlgorithm SelectedAlgorithm
        {
            get { return _selectedAlgorithm; }
            set
            {
                _selectedAlgorithm = value;
                if (_selectedAlgorithm != null)
                {
                    //Reset the default param source and timing mark,
                    //as available options may have changed
                    SelectedSourceParam = _selectedAlgorithm.GetDefaultParamSource();
                    SelectedTimingMark = _selectedAlgorithm.GetDefaultTimingMarks();
                }
                else
                {
                    SelectedSourceParam = null;
                    SelectedTimingMark = null;
                }

                OnPropertyChanged("SelectedAlgorithm");
            }
        }

        /// <summary>
        /// The selected Source Parameter
        /// </summary>
        private ParamSource _selectedSourceParam;
        public ParamSource SelectedSourceParam
        {
            get { return _selectedSourceParam; }
            set
            {
                _selectedSourceParam = value;
                OnPropertyChanged("SelectedSourceParam");
            }
        }

        /// <summary>
        /// The selected timing mark
        /// </summary>
        private TimingMark _selectedTimingMark;
        public TimingMark SelectedTimingMark
        {
            get { return _selectedTimingMark; }
            set
            {
                _selectedTimingMark = value;
                OnPropertyChanged("SelectedTimingMark");
            }
        }

        /// <summary>
        /// The Interpolation Rate for FreqDomain
        /// </summary>
        private string _strRate;
        /// <summary>
        /// Stored as text written with the invariant culture. When the text is missing or
        /// unparseable, as before the first set, the getter returns 0.
        /// </summary>
        public double Rate
        {
            get
            {
                double retVal = 0;
                // TryParse here uses the invariant culture, matching the invariant text the setter
                // writes, so a value such as "50.5" reads back the same under any culture.
                if (double.TryParse(_strRate, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out retVal))
                    return retVal;
                else
                    return 0d;
            }

            set
            {
                // Example: setting 0.25 stores "0.25", which the getter parses back to 0.25.
                _strRate = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The Tolerance Interval for tolerance validation the FreqDomain
        /// </summary>
        public int ToleranceInterval
        {
            get; set;
        }

        /// <summary>
        /// The PSD Method for FreqDomain
        /// </summary>
        private int _method;
        public int Method
        {
            get { return _method; }
            set
            {
                _method = value;
            }
        }

        /// <summary>
        /// The Segment Size for FreqDomain
        /// </summary>
        public TimeSpan SegmentDuration
        {
            get; set;
        }

        /// <summary>
        /// The Fast Fourier Transform PG for FreqDomain
        /// </summary>
        private int _fftPg;
        public int FftPg
        {
            get { return _fftPg; }
            set
            {
                _fftPg = value;
            }
        }

        /// <summary>
        /// The Overlap of sub-segments for FreqDomain
        /// </summary>
        private int _overlapSubSeries;
        public int OverlapSubSeries
        {
            get { return _overlapSubSeries; }
            set
            {
                _overlapSubSeries = value;
            }
        }

        /// <summary>
        /// The Min frequency in FreqDomain Range
        /// </summary>
        private string _strMinFrequency;
        /// <summary>
        /// Uses the same text-backed storage as Rate, so an unset minimum reads as 0.
        /// </summary>
        public double MinFrequency
        {
            get
            {
                double retVal = 0;
                if (double.TryParse(_strMinFrequency, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out retVal))
                    return retVal;
                else
                    return 0d;
            }

            set
            {
                _strMinFrequency = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The Max frequency in FreqDomain Range
        /// </summary>
        private string _strMaxFrequency;
        /// <summary>
        /// An unset maximum also reads as 0. Validate compares this value against Rate / 2.
        /// </summary>
        public double MaxFrequency
        {
            get
            {
                double retVal = 0;
                if (double.TryParse(_strMaxFrequency, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out retVal))
                    return retVal;
                else
                    return 0d;
            }

            set
            {
                _strMaxFrequency = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The Window type likr Hanning window
        /// </summary>
        private int _windowType;
        public int WindowType
        {
            get { return _windowType; }
            set
            {
                _windowType = value;
            }
        }

        /// <summary>
        /// The user enterd Name of the Pg
        /// </summary>
        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// The Id assigned by DB layer
        /// </summary>
        public string Id
        {
            get; set;
        }

        /// <summary>
        /// Is this PG in error state
        /// </summary>
        private bool _IsError;
        /// <summary>
        /// Set by the Error setter whenever Error changes, and it raises its own notification.
        /// </summary>
        public bool IsError
        {
            get
            {
                return _IsError;
            }
            set
            {
                _IsError = value;
                OnPropertyChanged("IsError");
            }
        }

        /// <summary>
        /// The error message if any
        /// </summary>
        private string _error;
        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                _error = value;
                // Any non-null message marks the definition as in error, and null clears the flag.
                // IsError is notified before Error.
                IsError = (_error != null);
                OnPropertyChanged("Error");
            }
        }

        /// <summary>
        /// Is Frequency domain used
        /// </summary>
        private bool _useFrequencyDomain;
        public bool UseFrequencyDomain
        {
            get { return _useFrequencyDomain; }
            set
            {
                _useFrequencyDomain = value;
            }
        }

        /// <summary>
        /// If the settings controls should be enabled
        /// </summary>
        public bool EnableFreqDomainElements
        {
            get
            {
                // True only when the timing mark is flagged valid and the frequency domain is on.
                // It is worked out on each read and stores nothing.
                if (IsValidTimingmark && UseFrequencyDomain)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Is Time domain used
        /// </summary>
        private bool _useTimeDomain;
        public bool UseTimeDomain
        {
            get { return _useTimeDomain; }
            set
            {
                _useTimeDomain = value;
            }
        }

        /// <summary>
        /// If the settings controls should be enabled
        /// </summary>
        public bool EnableTimeDomainElements
        {
            get
            {
                // Mirrors EnableFreqDomainElements, with the time-domain flag in place of the
                // frequency-domain one.
                if (IsValidTimingmark && UseTimeDomain)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// The Detrend value as per Garrezo
        /// </summary>
        private bool _isDTrend;
        public bool IsDTrend
        {
            get { return _isDTrend; }
            set
            {
                _isDTrend = value;
            }
        }

        /// <summary>
        /// The SuppressMean value as per Garrezo
        /// </summary>
        private bool _isSuppressMean;
        public bool IsSuppressMean
        {
            get { return _isSuppressMean; }
            set
            {
                _isSuppressMean = value;
            }
        }

        /// <summary>
        /// Should the results of analysis be normalized or not
        /// </summary>
        private bool _isNormalizedResult;
        public bool IsNormalizedResult
        {
            get { return _isNormalizedResult; }
            set
            {
                _isNormalizedResult = value;
            }
        }

        /// <summary>
        /// It a freqencybin enabled for FreqDomain
        /// </summary>
        public bool UseFrequencyBins
        {
            get; set;
        }

        private bool _isParserSegments;
        public bool IsParserSegments
        {
            get { return _isParserSegments; }
            set
            {
                _isParserSegments = value;
                // Unlike the other analysis flags, this one raises PropertyChanged, so bound
                // controls see its changes.
                OnPropertyChanged("IsParserSegments");
            }
        }

        /// <summary>
        /// The Reporting Time Period for TimeDomain
        /// </summary>
        public TimeSpan TimeDomainReportPeriod
        {
            get; set;
        }

        /// <summary>
        /// The Start time for first Report in TimeDomain
        /// </summary>
        public TimeSpan TimeDomainStartTime
        {
            get; set;
        }

        /// <summary>
        /// The X-Axis value for Nn and Nx values in TimeDomain
        /// </summary>
        public int TimeDomainPNnxXValue
        {
            get; set;
        }

        /// <summary>
        /// Weather the Outliers should be removed or not.
        /// </summary>
        public bool IsOutlierRemovalEnabled
        {
            get; set;
        }

        /// <summary>
        /// Percentage of Removed Outliers for TimeDomain Analysis Result.
        /// </summary>
        public double TimeDomainSdTime
        {
            get; set;
        }

        #endregion

        #region ICloneable
        public object Clone()
        {
            // MemberwiseClone makes a shallow copy. The clone shares PgBinSet, AssignedChannels,
            // the selected objects and the current PropertyChanged subscribers with this instance,
            // so edits to those collections show in both. Copy builds new collections instead.
            return MemberwiseClone();
        }
        #endregion ICloneable
    }
}
