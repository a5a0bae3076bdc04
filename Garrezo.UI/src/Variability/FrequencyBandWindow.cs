/*
 * Data types behind the frequency bin editor. Observable collections of subjects and algorithms
 * add an item only when its id is new. A bin set definition raises change notifications for its
 * default flag, and a bin definition is ordered by its low limit. BinSetCollection.Validate checks
 * each bin on its own, then sorts the collection in place with the Sort extension and checks
 * neighbouring bins for overlapping ranges and component order. It returns the first bin found
 * invalid with a message and error code, or null on success; the manager window uses this result
 * to revert the edited field.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using System.ComponentModel;
using System;
using Garrezo.Objects.Variability;
using System.Runtime.CompilerServices;

namespace Garrezo.UI.Variability
{
    /// <summary>
    /// Collection of subjects whose lookups return the first match by id, or null when nothing
    /// matches.
    /// </summary>
    public class SubjectObservableCollection : ObservableCollection<PgSubject>
    {
        public PgSubject FindSubject(int subjectId)
        {
            return this.FirstOrDefault(s => s.Id == subjectId);
        }

        /// <summary>
        /// Searches the channels of every subject in collection order, so if channel ids repeat,
        /// the one under the earliest subject wins.
        /// </summary>
        public PgChannel FindChannel(int channelId)
        {
            return this.SelectMany(s => s.Channels).FirstOrDefault(c => c.Id == channelId);
        }

        /// <summary>
        /// Returns the existing subject when the id is already present, ignoring the name and flag
        /// passed in; only a new id creates and appends a subject.
        /// </summary>
        public PgSubject SafeAddSubject(string name, int id, bool isParserSegmentsDefined)
        {
            var sub = this.FirstOrDefault(s => s.Id == id);
            if (sub == null)
            {
                sub = new PgSubject(name, id, isParserSegmentsDefined);
                this.Add(sub);
            }
            return sub;
        }
    }
    public class AlgorithmObservableCollection : ObservableCollection<PgAlgorithm>
    {
        /// <summary>
        /// Same add-if-missing rule keyed by AlgoId: repeated calls with one id return the same
        /// PgAlgorithm instance.
        /// </summary>
        public PgAlgorithm SafeAddAlgorithm(int algoId)
        {
            var algo = this.FirstOrDefault<PgAlgorithm>(s => s.AlgoId == algoId);
            if (algo == null)
            {
                algo = new PgAlgorithm(algoId);
                this.Add(algo);
            }
            return algo;
        }
    }
    /// <summary>
    /// Subject whose name and id are set only by the constructor, with a channel list that starts
    /// empty.
    /// </summary>
    public class PgSubject
    {
        #region Constructors
        public PgSubject(string name, int id, bool isParserSegmentsDefined)
        {
            Name = name;
            Id = id;
            Channels = new ObservableCollection<PgChannel>();
            IsParserSegmentsDefined = isParserSegmentsDefined;
        }
        #endregion Constructors

        public string Name { get; private set; }
        public int Id { get; private set; }
        /// <summary>
        ///  Gets or sets if Subject has one or more segments defined by the parser
        /// </summary>
        public bool IsParserSegmentsDefined { get; set; }
        public ObservableCollection<PgChannel> Channels { get; set; }
    }

    /// <summary>
    /// Named bin set for a species; among its properties only IsDefault raises PropertyChanged,
    /// while Name and Species raise no notification.
    /// </summary>
    public class FreqBinSetDefinition : INotifyPropertyChanged
    {
        private bool _isDefault;
        public string Name { get; set; }

        public string Species { get; set; }

        #region Public Properties
        public bool IsDefault
        {
            get
            {
                return _isDefault;
            }
            set
            {
                if (_isDefault != value)
                {
                    _isDefault = value;
                }
                // The notification is raised on every set, even when the value is unchanged.
                OnPropertyChanged("IsDefault");
            }
        }
        #endregion Public Properties
        /// <summary>
        /// Bins are held in a BinSetCollection so that Validate and the in-place Sort can be
        /// applied to them.
        /// </summary>
        public BinSetCollection FreqBinSet
        {
            get; set;
        }

        public FreqBinSetDefinition(string name, string species, bool isdefualt)
        {
            Name = name;
            Species = species;
            IsDefault = isdefualt;
            FreqBinSet = new BinSetCollection();
        }

        /// <summary>
        /// Copies the plain fields and rebuilds the bin list from new FreqBinDefinition objects, so
        /// later edits to one set's bins do not touch the other's; value must not be null.
        /// </summary>
        public void Copy(FreqBinSetDefinition value)
        {
            Name = value.Name;
            Species = value.Species;
            IsDefault = value.IsDefault;
            FreqBinSet.Clear();
            foreach (var bin in value.FreqBinSet)
            {
                FreqBinDefinition newBin = new FreqBinDefinition(bin.Name, bin.LowLimit, bin.HighLimit, bin.BinColor, (int)bin.FrequencyCompnentIndex);
                FreqBinSet.Add(newBin);
            }
        }
        /// <summary>
        /// Replaces the bins with three preset ranges, 0.05 to 0.25, 0.25 to 1 and 1 to 3, each
        /// sharing an edge with the next. Validate accepts shared edges because it flags only a low
        /// limit strictly below the previous high limit. Passing -1 lets each bin take its
        /// component from its name.
        /// </summary>
        public void LoadDefaultBins()
        {
            FreqBinSet.Clear();
         
            FreqBinSet.Add(new FreqBinDefinition(VariabilityConstants.FeqComponentNames[1], 0.05, 0.25, Color.FromRgb(0, 0, 255), -1));
            FreqBinSet.Add(new FreqBinDefinition(VariabilityConstants.FeqComponentNames[2], 0.25, 1, Color.FromRgb(0, 255, 0), -1));
            FreqBinSet.Add(new FreqBinDefinition(VariabilityConstants.FeqComponentNames[3], 1, 3, Color.FromRgb(255, 0, 0), -1));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Marks OnPropertyChanged with the attribute declared below; the attribute is metadata
        /// only and does nothing at run time by itself.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied to a local so that a subscriber removed between the null check
            // and the call cannot cause a null reference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        [AttributeUsage(AttributeTargets.Method)]
        public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
        {
            public NotifyPropertyChangedInvocatorAttribute()
            {

            }

            public NotifyPropertyChangedInvocatorAttribute(string parameterName)
            {
                ParameterName = parameterName;
            }

            public string ParameterName { get; private set; }
        }
    }

    /// <summary>
    /// Frequency range with a name, colour and component; ordering uses only LowLimit, while
    /// equality compares all five properties.
    /// </summary>
    public class FreqBinDefinition : IComparable<FreqBinDefinition>, IEquatable<FreqBinDefinition>
    {
        #region Public Properties
        public FreqBinDefinition(string name, double lowerLimit, double highLimit, Color binColor, int freqCompnentIndx)
        {
            Name = name;
            LowLimit = lowerLimit;
            HighLimit = highLimit;
            BinColor = binColor;
            // A value of -1 asks VariabilityConstants for the default component of this name; any
            // other value is cast directly to EFreqComponent.
            FrequencyCompnentIndex = freqCompnentIndx == -1 ? VariabilityConstants.GetDefaultFreqComponent(name) : (EFreqComponent)freqCompnentIndx;
        }

        /// <summary>
        /// Defaults to a bin named bin1 spanning 0 to 0.5 with an Unspecified component; the
        /// manager window starts its edit snapshot from this before copying.
        /// </summary>
        public FreqBinDefinition()
        {
            Name = "bin1";
            LowLimit = 0;
            HighLimit = 0.5;
            BinColor = Color.FromRgb(0, 0, 255);
            FrequencyCompnentIndex = EFreqComponent.Unspecified;
        }
        public void Copy(FreqBinDefinition value)
        {
            Name = value.Name;
            LowLimit = value.LowLimit;
            HighLimit = value.HighLimit;
            BinColor = value.BinColor;
            FrequencyCompnentIndex = value.FrequencyCompnentIndex;
        }

        /// <summary>
        /// Name rules live in VariabilityConstants; error receives their message.
        /// </summary>
        public bool ValidateName(out string error)
        {
            return VariabilityConstants.ValidateName(Name, out error);
        }

        #endregion Public Properties

        public string Name { get; set; }
        public double LowLimit { get; set; }
        public double HighLimit { get; set; }
        public Color BinColor { get; set; }
        public EFreqComponent FrequencyCompnentIndex { get; set; }

        /// <summary>
        /// Value equality across name, both limits, colour and component; Sort and List.IndexOf
        /// rely on it to find where an item belongs.
        /// </summary>
        public bool Equals(FreqBinDefinition other)
        {
            if (Name.Equals(other.Name))
            {
                if (LowLimit.Equals(other.LowLimit))
                {
                    if (HighLimit.Equals(other.HighLimit))
                    {
                        if (BinColor.Equals(other.BinColor))
                        {
                            if (FrequencyCompnentIndex.Equals(other.FrequencyCompnentIndex))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;

        }

        /// <summary>
        /// Orders by LowLimit only, so two bins with equal low limits compare as 0 whatever their
        /// other values.
        /// </summary>
        public int CompareTo(FreqBinDefinition other)
        {
            if (LowLimit.Equals(other.LowLimit))
            {
                return 0;
            }
            return LowLimit.CompareTo(other.LowLimit);

        }
    }
    static class Extensions
    {
        /// <summary>
        /// Sorts the collection in place with RemoveAt and Insert instead of replacing it, so
        /// bindings see single moves. Each position whose item differs from the sorted list has
        /// that item moved to its sorted index, and the position is checked again; otherwise the
        /// pointer advances. Example: for 3, 1, 2 against sorted 1, 2, 3, the 3 is moved to index
        /// 2, giving 1, 2, 3, and the pointer then walks to the end.
        /// </summary>
        public static void Sort<T>(this ObservableCollection<T> observable) where T : IComparable<T>, IEquatable<T>
        {
            // OrderBy is a stable sort, so bins with the same low limit keep their current
            // relative order.
            var sorted = observable.OrderBy(x => x).ToList();

            int ptr = 0;
            while (ptr < sorted.Count)
            {
                if (!observable[ptr].Equals(sorted[ptr]))
                {
                    var t = observable[ptr];
                    observable.RemoveAt(ptr);
                    observable.Insert(sorted.IndexOf(t), t);
                }
                else
                {
                    ptr++;
                }
            }
        }
    }
    public class BinSetCollection : ObservableCollection<FreqBinDefinition>
    {
        // validate the values of each bin
        public FreqBinDefinition Validate(FreqBinDefinition currentbin, out string error, out BinValidationErrorCodes errCode)
        {
            // validate name for each bin
            foreach (var bin in this)
            {
                string err;
                // First pass, in the collection's current order: each bin needs a valid name, a
                // name no other bin uses, a low limit below its high limit and no negative limit.
                // The checks run in that order, so a bin with low 5 and high -1 is reported as
                // ErrHighLimit for the ordering, not for the negative value.
                if (!bin.ValidateName(out err))
                {
                    errCode = BinValidationErrorCodes.ErrName;
                    error = err;
                    return bin;
                }
                // The count covers the whole set, including the bin itself, hence more than one;
                // both duplicates fail, but the first one in order is returned.
                if (1 < this.Count(b => b.Name == bin.Name))
                {
                    errCode = BinValidationErrorCodes.ErrName;
                    error = "Name already exists.";
                    return bin;
                }

                // validate lowerlimit, highergimit for each bin
                if (bin.LowLimit >= bin.HighLimit)
                {
                    errCode = BinValidationErrorCodes.ErrHighLimit;
                    error = "Upper Limit should be greater than its Lower Limit.";
                    return bin;
                }
                // A negative low limit is reported before a negative high limit; for low -1 and
                // high 2 the ordering check passes and ErrLowLimit is returned.
                if (bin.LowLimit < 0 || bin.HighLimit < 0)
                {
                    if (bin.LowLimit < 0)
                    {
                        errCode = BinValidationErrorCodes.ErrLowLimit;
                        error = "Lower Limit can not be less than 0.";
                    }
                    else
                    {
                        errCode = BinValidationErrorCodes.ErrHighLimit;
                        error = "Upper Limit can not be less than 0.";
                    }
                    return bin;
                }
            }
            // Reached only when every bin passed the first checks; sorting by low limit reorders
            // the bound collection itself.
            this.Sort();
            FreqBinDefinition pre = null;
            FreqBinDefinition lastCompBin = null;
            int lastComp = (int)EFreqComponent.Unspecified;
            foreach (var bin in this)
            {
                // validate lowrange and highrangelimit of consecutive bins
                if (pre != null && (bin.LowLimit < pre.HighLimit))
                {
                    // After sorting, a bin that starts below the previous bin's upper limit
                    // overlaps it, for example 0 to 1 followed by 0.5 to 2. If the later bin is
                    // the one being edited, matched by name, which is unique after the first pass,
                    // its low limit is blamed; otherwise the earlier bin's upper limit is. Either
                    // way the later bin is returned.
                    if (currentbin.Name == bin.Name)
                    {
                        errCode = BinValidationErrorCodes.ErrLowLimit;
                        error = "Bin " + bin.Name + "'s Lower Limit can not be less than bin " + pre.Name + "'s Upper Limit";
                        return bin;
                    }
                    errCode = BinValidationErrorCodes.ErrHighLimit;
                    error = "Bin " + pre.Name + "'s Upper Limit can not be greater than bin " + bin.Name + "'s Lower Limit";
                    return bin;
                }
                // Bins set to Unspecified are skipped. Each other bin must have a component greater
                // than the previous non-Unspecified bin. lastComp starts at Unspecified, meaning no such
                // bin has been seen yet.
                if (EFreqComponent.Unspecified != bin.FrequencyCompnentIndex && lastComp <= (int)EFreqComponent.Unspecified)
                {
                    if (((int)EFreqComponent.Unspecified != lastComp) && (int)bin.FrequencyCompnentIndex <= lastComp)
                    {
                        // The edited bin, matched by name, is told to choose a higher component;
                        // otherwise the earlier bin with a set component is told to choose a lower
                        // one.
                        if (currentbin.Name == bin.Name)
                        {
                            errCode = BinValidationErrorCodes.ErrFreqComponent;
                            error = "Bin " + bin.Name + " should choose a frequency component greater than " + ((EFreqComponent)lastComp);
                            return bin;
                        }
                        else if (lastCompBin != null)
                        {
                            errCode = BinValidationErrorCodes.ErrFreqComponent;
                            error = "Bin " + lastCompBin.Name + " should choose a frequency component less than " + bin.FrequencyCompnentIndex;
                            return bin;
                        }
                    }
                    lastComp = (int)bin.FrequencyCompnentIndex;
                    lastCompBin = bin;

                }
                pre = bin;

            }
            // Success is signalled by an empty message, the Success code and a null bin, which is
            // what the window tests for.
            error = "";
            errCode = BinValidationErrorCodes.Success;
            return null;
        }
    }
}
