/*
 * Backs an editor for the left-hand side of a search clause, binding combo boxes and text fields
 * to a ClauseLhs that every setter writes straight into. The constructor builds the choice lists:
 * functions, algorithm entries gathered from all subjects' channels, parameter names, ranges and
 * other search definitions. It also fills in missing inputs and defaults. Algorithm choices are
 * tracked as a position in a list that may repeat a type, so a type plus an occurrence number is
 * converted to and from that position. OnOk drops the inputs the chosen function does not use, and
 * IDataErrorInfo reports per-property validation messages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Garrezo.AdvancedSearch.Helpers;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.ViewModels
{
    public class LhsEditorViewModel : NotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Display label paired with search definition id; SelectedSearch maps labels and ids
        /// through this list by the first match in either direction.
        /// </summary>
        private readonly List<Tuple<string, Guid>> _searchList;
        /// <summary>
        /// Algorithm type at each position of the Algos combo box; same order and length as Algos,
        /// and a type may appear several times.
        /// </summary>
        private readonly List<AlgorithmType> _algoList;
        private readonly IReviewConfig _reviewConfig;
        /// <summary>
        /// The ClauseLhs handed to the constructor, not a duplicate; every setter edits it directly
        /// and GetResultClause returns it.
        /// </summary>
        private readonly ClauseLhs _lhsCopy;

        #region DataBinding
        public ObservableCollection<string> Functions { get; set; }
        public ObservableCollection<string> Algos { get; set; }
        public ObservableCollection<string> Params1 { get; set; }
        public ObservableCollection<string> Params2 { get; set; }
        public ObservableCollection<string> Ranges { get; set; }
        public ObservableCollection<string> Searches { get; set; }

        public string SelectedSearch
        {
            // The constructor assigns the first entry's id when the current id is not in the list,
            // so with a non-empty list this lookup finds a match on first read.
            get { return _searchList.Find(x => x.Item2 == _lhsCopy.SearchDefinitionId).Item1;}
            set { _lhsCopy.SearchDefinitionId = _searchList.Find(x => x.Item1 == value).Item2; }
        }

        public int CycleInterval
        {
            get { return _lhsCopy.CycleInterval; }
            set
            {
                _lhsCopy.CycleInterval = value;
                OnPropertyChanged("CycleInterval");
            }
        }

        #region Function

        public string SelectedFunction
        {
            // EInvalid and ELastRow are removed from Functions, so they are shown as
            // default(EFunction) instead of a name the combo box lacks.
            get { return EnumHelper<EFunction>.GetDisplayShortName((_lhsCopy.Function == EFunction.EInvalid || _lhsCopy.Function == EFunction.ELastRow) ? default(EFunction) : _lhsCopy.Function); }
            set
            {
                EFunction func;
                EnumHelper<EFunction>.GetValueFromDisplayShortName(value, out func);
                // Function is stored before the switch on purpose: Range1Offset reads Function to
                // decide whether to write SearchOffset or Input1.RangeOffset, so for ESearch the
                // reset below zeroes SearchOffset.
                _lhsCopy.Function = func;

                switch (func)
                {
                    case EFunction.ETemplate:
                        // Range1 raises no change notification, unlike Range1Offset and
                        // CycleInterval, so a bound view does not hear about this reset.
                        Range1 = 0; // for template, the range is cycle
                        Range1Offset = 0; // for template, the offset must be 0
                        Range2Offset = 0;
                        if (CycleInterval < 1 || CycleInterval > 10)
                        {
                            CycleInterval = 1;  // for template, the interval must be between 1 and 10
                        }
                        break;
                    case EFunction.EValue:
                    case EFunction.ERealTime:
                        Range1Offset = 0; // Offset must be zero for "Value" and "Real Time"
                        Range2Offset = 0;
                        break;
                    case EFunction.ESearch:   // for search, the range is cycle
                    case EFunction.ESeries:   // for series, the range is cycle
                        Range1 = 0;
                        Range1Offset = 0;
                        Range2Offset = 0;
                        if (CycleInterval < 1 || CycleInterval > 10)
                        {
                            CycleInterval = 1;  // for series, the interval must be between 1 and 10
                        }
                        break;
                }


                // Only the algorithm validation is re-raised, because the Algo1SelectedIndex rule
                // depends on Function; SelectedFunction itself is not notified.
                OnPropertyChanged("Algo1SelectedIndex");
            }
        }

        #endregion Function

        #region Index 1

        public int Algo1SelectedIndex
        {
            // Turns the stored type plus occurrence number back into a combo-box position; -1 if
            // that occurrence is not in _algoList.
            get { return GetAlgoListIndex((AlgorithmType)_lhsCopy.Input1.AlgoId, _lhsCopy.Input1.AlgoIndex); }
            set
            {
                // Must run first: the parameter list below is looked up by the AlgoId this call
                // stores.
                SetAlgoAndAlgoIndex(value, _lhsCopy.Input1);
                
                Params1.Clear();
                // Replaces the parameter names with those of the new algorithm, so the old ParamId
                // may no longer fit and is reset to 0 next.
                _reviewConfig.LoadedAlgorithmInfosDictionary[_lhsCopy.Input1.AlgoId].GetAbbrParameterNames().ForEach(x => Params1.Add(x));
                Param1 = 0; // default set the Param selected index back to 0
                OnPropertyChanged("Param1");
            }
        }

        public string Algo1SelectedItem
        {
            get
            {
                var index = Algo1SelectedIndex;
                // Returns null when the stored algorithm has no position in the list.
                return index >= 0 ? Algos[index] : null;
            }

            set
            {
                if (Algos.Contains(value))
                {
                    // IndexOf finds the first entry with this name, so when a type appears more
                    // than once, choosing by name always selects its first occurrence.
                    Algo1SelectedIndex = Algos.IndexOf(value);
                    OnPropertyChanged("Algo1SelectedItem");
                }
            }
        }

        /// <summary>
        /// this method returns the index in the _algoList that corresponds to the given algo and algoIndex
        /// </summary>
        public int GetAlgoListIndex(AlgorithmType algo, int algoIndex)
        {
            // Starts at -1 so the first matching entry makes it 0, i.e. algoIndex counts from
            // zero. With _algoList [A, A, B, B], (B, 1) returns position 3.
            var algoIndex_temp = -1;
            var index = -1;
            foreach (var subjectAlgorithm in _algoList)
            {
                index++;
                if (subjectAlgorithm == algo)
                {
                    algoIndex_temp++;
                }
                if (algoIndex_temp == algoIndex)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// this method sets the Algo In the given ClauseLhsInput based on the listIndex of the List which was used to create the Combobox.
        /// ***Please keep in mind that the combobox list is a list of Algorithm descriptions***
        /// So if you have an algorithm for one algorithm that strives for the desired algorithm... you will have multiple entries in the algo list
        /// We need to maintain an Algo 'Index' in this case, to keep track of WHICH instance of the algorithm type you are using
        /// </summary>
        public void SetAlgoAndAlgoIndex(int listIndex, ClauseLhsInput input)
        {
            // Stores the type at the chosen position; AlgoIndex below records which occurrence of
            // that type it is.
            input.AlgoId = (int)_algoList[listIndex];
            var algoType = (int)_algoList[listIndex];
            var index = -1;
            // Counts matches of the type up to and including listIndex, so the result is a
            // zero-based occurrence number. With _algoList [A, B, A] and listIndex 2 the count is
            // 2, giving AlgoIndex 1. This is the inverse of GetAlgoListIndex.
            for (var ii = 0; ii <= listIndex; ii++)
            {
                if ((int)_algoList[ii] == algoType)
                {
                    index++;
                }
            }
            input.AlgoIndex = index;  
        }

        public int Param1
        {
            // ParamId is a position in Params1, which SelectedParam1 uses directly as an index.
            get { return _lhsCopy.Input1.ParamId; }
            set { _lhsCopy.Input1.ParamId = value; }
        }

        public string SelectedParam1
        {
            get
            {
                return Params1[Param1];
            }
            set
            {
                // Names not in Params1 leave Param1 unchanged, but the notification is still
                // raised so the view re-reads the current value.
                var index = Params1.IndexOf(value);
                if (index >= 0)
                {
                    Param1 = index;
                }
                OnPropertyChanged("SelectedParam1");
            }
        }

        public int Range1
        {
            // The enum is exposed as its integer value; SelectedRange1 offers the display-name
            // view of the same field.
            get { return (int)_lhsCopy.Input1.Range; }
            set { _lhsCopy.Input1.Range = (ERange)value; }
        }

        public string SelectedRange1
        {
            get
            {
                return EnumHelper<ERange>.GetDisplayShortName(_lhsCopy.Input1.Range);
            }
            set
            {
                ERange range;
                // The range is only changed when the display name maps to an ERange value.
                if (EnumHelper<ERange>.GetValueFromDisplayShortName(value, out range))
                {
                    Range1 = (int)range;
                }
                OnPropertyChanged("SelectedRange1");
            }
        }

        public int Range1Offset
        {
            // For the Search function this one property edits SearchOffset on the clause instead
            // of the first input's offset.
            get { return _lhsCopy.Function == EFunction.ESearch ? _lhsCopy.SearchOffset : _lhsCopy.Input1.RangeOffset; }
            set
            {
                if (_lhsCopy.Function == EFunction.ESearch)
                {
                    _lhsCopy.SearchOffset = value;
                }
                else
                {
                    _lhsCopy.Input1.RangeOffset = value;
                }
                OnPropertyChanged("Range1Offset");
            }
        }

        #endregion

        #region Index 2

        public int Algo2SelectedIndex
        {
            // Mirrors Algo1SelectedIndex for the second input; the same occurrence-number mapping
            // applies.
            get { return GetAlgoListIndex((AlgorithmType)_lhsCopy.Input2.AlgoId, _lhsCopy.Input2.AlgoIndex); }
            set
            {
                SetAlgoAndAlgoIndex(value, _lhsCopy.Input2);

                Params2.Clear();
                // Rebuilds Params2 for the new algorithm; the old Param2 index may no longer fit,
                // hence the reset to 0.
                _reviewConfig.LoadedAlgorithmInfosDictionary[_lhsCopy.Input2.AlgoId].GetAbbrParameterNames().ForEach(x => Params2.Add(x));
                Param2 = 0; // default set the Param2 selected index back to 0
                OnPropertyChanged("Param2");
            }
        }

        public string Algo2SelectedItem
        {
            get
            {
                var index = Algo2SelectedIndex;
                return index >= 0 ? Algos[index] : null;
            }

            set
            {
                if (Algos.Contains(value))
                {
                    // As with the first input, duplicate names resolve to the first occurrence.
                    Algo2SelectedIndex = Algos.IndexOf(value);
                    OnPropertyChanged("Algo2SelectedItem");
                }
            }
        }

        public int Param2
        {
            get { return _lhsCopy.Input2.ParamId; }
            set { _lhsCopy.Input2.ParamId = value; }
        }

        public string SelectedParam2
        {
            get
            {
                // Param2 is used directly as a position in Params2.
                return Params2[Param2];
            }
            set
            {
                var index = Params2.IndexOf(value);
                if (index >= 0)
                {
                    Param2 = index;
                }
                OnPropertyChanged("SelectedParam2");
            }
        }

        public int Range2
        {
            get { return (int)_lhsCopy.Input2.Range; }
            set { _lhsCopy.Input2.Range = (ERange)value; }
        }

        public string SelectedRange2
        {
            get
            {
                return EnumHelper<ERange>.GetDisplayShortName(_lhsCopy.Input2.Range);
            }
            set
            {
                ERange range;
                // Leaves Range2 unchanged when the display name is not recognised, but still
                // notifies.
                if (EnumHelper<ERange>.GetValueFromDisplayShortName(value, out range))
                {
                    Range2 = (int)range;
                }
                OnPropertyChanged("SelectedRange2");
            }
        }


        public int Range2Offset
        {
            // Unlike Range1Offset there is no Search redirection; it always edits the second
            // input's offset.
            get { return _lhsCopy.Input2.RangeOffset; }
            set
            {
                _lhsCopy.Input2.RangeOffset = value;
                OnPropertyChanged("Range2Offset");
            }
        }

        #endregion

        #endregion

        public LhsEditorViewModel(ClauseLhs lhs, IReviewConfig reviewConfig, ISearchConfig advSearchConfig, SearchDefinition searchDefinitionCopy)
        {
            _reviewConfig = reviewConfig;

            var subjects = _reviewConfig.LoadedSubjectsDictionary.Values;
            // ElementAt(0) requires at least one channel; its algorithm becomes the default for
            // any missing input.
            var firstChannel = _reviewConfig.GetChannels().ElementAt(0);    // Just get the first channel

            _lhsCopy = lhs;
            if (_lhsCopy.Input1 == null)
            {
                // Missing inputs get the first channel's algorithm, occurrence 0, parameter 0, the
                // cycle range and offset 0, so the Params lookups below have an AlgoId to use.
                _lhsCopy.Input1 = new ClauseLhsInput(firstChannel.AlgorithmId, 0, 0, ERange.ECycle, 0);
            }

            if (_lhsCopy.Input2 == null)
            {
                _lhsCopy.Input2 = new ClauseLhsInput(firstChannel.AlgorithmId, 0, 0, ERange.ECycle, 0);
            }

            // Set the Function combobox and remove the 'Invalid' or 'ELastRow' option from there if it is there
            var listOfFunctionStrings = EnumHelper<EFunction>.GetDisplayShortNames();

            // Each of the two names must be present, since a FindIndex result of -1 would make
            // RemoveAt throw.
            listOfFunctionStrings.RemoveAt(listOfFunctionStrings.FindIndex(x=>x == EnumHelper<EFunction>.GetDisplayShortName(EFunction.EInvalid)));
            listOfFunctionStrings.RemoveAt(listOfFunctionStrings.FindIndex(x=>x == EnumHelper<EFunction>.GetDisplayShortName(EFunction.ELastRow)));
            Functions = new ObservableCollection<string> (listOfFunctionStrings);

            #region Algorithm List

            // Create a List of Algorithms that are pulled from all the Channels of all the Subjects
            _algoList = new List<AlgorithmType>();
            Algos = new ObservableCollection<string>();
            var algorithmTypes = new List<Tuple<int, int>>();   // <Type, Index>
            foreach (var subject in subjects)
            {
                var algoListByIndex = new List<int>();
                foreach (var chan in subject.Channels)
                {
                    // instanceIndex counts earlier channels of this subject with the same
                    // algorithm, giving each repeat its own occurrence number.
                    var instanceIndex = algoListByIndex.FindAll(x => x == chan.AlgorithmId).Count;  // Find how many times this type has occurred
                    var tup = Tuple.Create((int)chan.AlgorithmId, instanceIndex);
                    // Tuples compare by value, so a (type, occurrence) pair already seen for
                    // another subject is skipped. Subjects with channels [A, A, B] and [A, B, B]
                    // yield (A,0), (A,1), (B,0), (B,1). Occurrence k of a type is only added after
                    // k-1, so the n-th occurrence of a type in _algoList is instance n, which
                    // GetAlgoListIndex relies on.
                    if (!algorithmTypes.Contains(tup))  // if that combo of Type and Index has not been added yet, add it
                    {
                        algorithmTypes.Add(tup);
                    }
                    algoListByIndex.Add(chan.AlgorithmId);
                }
            }
            foreach (var algorithmType in algorithmTypes)
            {
                Algos.Add(EnumHelper<AlgorithmType>.GetDisplayShortName((AlgorithmType)algorithmType.Item1));
                // Algos and _algoList are filled together so that one position means the same
                // entry in both.
                _algoList.Add((AlgorithmType)algorithmType.Item1);
            }

            #endregion

            // Populate the Ranges combobox
            Ranges = new ObservableCollection<string>(EnumHelper<ERange>.GetDisplayShortNames());

            // Runs after the inputs were ensured non-null, so AlgoId is always set here.
            Params1 = new ObservableCollection<string>(_reviewConfig.LoadedAlgorithmInfosDictionary[_lhsCopy.Input1.AlgoId].GetAbbrParameterNames());
            Params2 = new ObservableCollection<string>(_reviewConfig.LoadedAlgorithmInfosDictionary[_lhsCopy.Input2.AlgoId].GetAbbrParameterNames());


            // Populate the "Search" combobox
            var allSearchDefinitions = advSearchConfig.GetIndependentSearchDefinitions(_reviewConfig, searchDefinitionCopy, Guid.Empty);
            _searchList = new List<Tuple<string, Guid>>();
            // With unique names the bare name is the label; otherwise every label gets the species
            // appended so entries can be told apart. The setter still maps a label back by the
            // first match.
            if (AreSearchNamesUnique(allSearchDefinitions))
            {
                foreach (var x in allSearchDefinitions)
                {
                    _searchList.Add(Tuple.Create(x.Name, x.Id));
                }
            }
            else
            {
                foreach (var x in allSearchDefinitions)
                {
                    _searchList.Add(Tuple.Create(string.Format("{0} : {1}", x.Name, EnumHelper<ESpecies>.GetDisplayName(x.Species)), x.Id));
                }
            }

            Searches = new ObservableCollection<string>(_searchList.Select(x => x.Item1));

            // Added this because we should define a search id by default, otherwise, it's set to empty and it doesn't validate whether if the result is set.
            if (_searchList.Any() && _searchList.Find(x => x.Item2 == _lhsCopy.SearchDefinitionId) == null)
            {
                // Only applies when there is at least one search; otherwise the id is left as it
                // was.
                _lhsCopy.SearchDefinitionId = _searchList[0].Item2;
            }

            // set as default function Value
            if (_lhsCopy.Function == EFunction.EInvalid || _lhsCopy.Function == EFunction.ELastRow)
            {
                // Functions lacks EInvalid and ELastRow, so such clauses start as Value.
                _lhsCopy.Function = EFunction.EValue;
            }
        }

        public bool AreSearchNamesUnique(IList<SearchDefinition> searchDefinitions)
        {
            foreach (var item in searchDefinitions)
            {
                var copyItem = item;
                // Counts entries with this name across the whole list and returns false at the
                // first name that occurs twice; an empty list is unique.
                if (searchDefinitions.ToList().FindAll(x => x.Name == copyItem.Name).Count > 1)
                {
                    return false;
                }
            }
            return true;
        }




        public ClauseLhs GetResultClause()
        {
            // Returns the same object the constructor received, including any trimming done by
            // OnOk.
            return _lhsCopy;
        }


        public void OnOk()
        {
            // Drops inputs the chosen function does not use. After Input1 is set to null here,
            // properties that read it, such as Param1 or Range1, can no longer be read, so this
            // belongs at the end of editing.
            switch (_lhsCopy.Function)
            {
                default:
                    break;
                case EFunction.EValue:
                    _lhsCopy.Input2 = null;
                    break;
                case EFunction.ETemplate:
                    // Template keeps the first input's algorithm and range but marks its parameter
                    // with -1.
                    _lhsCopy.Input1.ParamId = -1;
                    _lhsCopy.Input2 = null;
                    break;
                case EFunction.ESearch:
                case EFunction.ESeries:
                case EFunction.ERealTime:
                    // These functions keep neither input; the search id, search offset and cycle
                    // interval stay on the clause.
                    _lhsCopy.Input1 = _lhsCopy.Input2 = null;
                    break;
                // Change-type functions keep both inputs.
                case EFunction.EIncrease:
                case EFunction.EDecrease:
                case EFunction.EChange:
                case EFunction.EPercIncrease:
                case EFunction.EPercDecrease:
                case EFunction.EPercChange:
                    break;
            }
        }


        #region IDataErrorInfo members

        public string Error
        {
            // null means no object-level error; all messages come per property through the
            // indexer.
            get { return null; }
        }

        public string this[string propertyName]
        {
            // A null result tells the binding that the property is valid.
            get { return IsValid(propertyName); }
        }

        public bool IsValid()
        {
            // Only the Template/algorithm rule is checked here; offset and cycle-interval messages
            // surface only through the indexer.
            var valid = IsValid("Algo1SelectedIndex");
            return string.IsNullOrEmpty(valid);
        }



        private string IsValid(string propertyName)
        {
            string validationResult = null;
            switch (propertyName)
            {
                case "Algo1SelectedIndex":
                    // Template is rejected unless the first input's AlgoId equals 7.
                    if (_lhsCopy.Function == EFunction.ETemplate && _lhsCopy.Input1.AlgoId != 7)
                        validationResult = "Template requires use of an ECG analysis";
                    break;
                case "Range1Offset":
                    // Read through Range1Offset, so for the Search function the bound applies to
                    // SearchOffset.
                    if (Range1Offset < -10 || Range1Offset > 10)
                        validationResult = "Offset must be between -10 and 10";
                    break;
                case "Range2Offset":
                    if (Range2Offset < -10 || Range2Offset > 10)
                        validationResult = "Offset must be between -10 and 10";
                    break;
                case "CycleInterval":
                    // Only checked for Series. SelectedFunction already resets out-of-range values
                    // to 1 when Series, Search or Template is chosen, but later edits are caught
                    // here.
                    if (_lhsCopy.Function == EFunction.ESeries && (CycleInterval < 1 || CycleInterval > 10))
                    {
                        validationResult = "Repeating Cycles must be between 1 and 10";
                    }
                    break;
            }
            // null unless a rule above failed; unknown property names are always valid.
            return validationResult;
        }
        #endregion
    }
}
