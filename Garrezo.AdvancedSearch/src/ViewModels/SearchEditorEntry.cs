/*
 * A view model for one clause row in the advanced search editor, built over a SearchClause and
 * bound by a WPF-style view through property-change notifications and IDataErrorInfo. The
 * constructor normalizes the clause's left-hand side and fills every dropdown (functions,
 * algorithms, parameters, ranges, searches, tags, templates) from the review and search
 * configuration. Selection properties map display strings back to ids and write straight into the
 * clause's ClauseLhs. The SelectedFunction setter resets dependent fields and reshapes the
 * algorithm list. IsValid records per-property error flags that AnyErrors later combines.
 */
#region using

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Garrezo.AdvancedSearch.Helpers;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Engine;
using Garrezo.Logger;

#endregion

namespace Garrezo.AdvancedSearch.ViewModels
{
	/// <summary>
	/// Most properties read and write the wrapped clause directly, so the editor's changes land in
	/// the caller's SearchClause as they are made.
	/// </summary>
	public class SearchEditorEntry : NotifyPropertyChanged, IDataErrorInfo
	{
	    #region Private local variables
	    /// <summary>
	    /// Supplies the independent search definitions and is passed through to the LHS display
	    /// helper and the algorithm-code lookup in UpdateFunctions.
	    /// </summary>
	    private ISearchConfig _advSearchConfig;
		/// <summary>
		/// The owning editor, asked to refresh every row's dropdowns when this row's tag selection
		/// changes.
		/// </summary>
		private readonly SearchEditorViewModel _parent;
		/// <summary>
		/// Source of loaded subjects, channels and algorithm infos, used to build the algorithm and
		/// parameter lists.
		/// </summary>
		private readonly IReviewConfig _reviewConfig;
		/// <summary>
		/// Template id to display name, taken from the DefaultTemplateDefinitions singleton in the
		/// constructor.
		/// </summary>
		private readonly Dictionary<Guid, string> _templates;
	    /// <summary>
	    /// The clause being edited; the constructor throws when it is null, so every other member
	    /// may assume it is set.
	    /// </summary>
	    private SearchClause _searchClause;

		/// <summary>
		/// Each error flag is set only as a side effect of IsValid for the matching property, and
		/// read back by AnyErrors.
		/// </summary>
		private bool _valueError;
		private bool _lhsError;
		private bool _operatorError;
		private bool _tagError;
		private bool _templateError;

        /// <summary>
        /// Pairs of (display name, search id) behind the Searches dropdown, kept in the order the
        /// configuration returned them.
        /// </summary>
        private readonly List<Tuple<string, Guid>> _searchList;
        /// <summary>
        /// The algorithm per Algos position; duplicates are allowed, one entry per distinct channel
        /// occurrence. It shrinks to Ecg entries while the function is Template.
        /// </summary>
        private readonly List<AlgorithmType> _algoList;
		/// <summary>
		/// The full algorithm list from the constructor, used to restore _algoList when the
		/// function leaves Template.
		/// </summary>
		private readonly List<AlgorithmType> _originalAlgoList;

        /// <summary>
        /// Pairs of (display name, search id) for the tag dropdown, rebuilt and sorted by
        /// UpdateSearchTags.
        /// </summary>
        private List<Tuple<string, Guid>> _tags;

	    private string _nestingText;
	    #endregion //Private local variables

        #region public properties
        /// <summary>
        /// The setter swaps the clause without raising notifications or rebuilding any dropdown
        /// list.
        /// </summary>
        public SearchClause SearchClause
        {
            get
            {
                return _searchClause;
            }
            set 
            {
                _searchClause = value; 
 
            }
        }
        /// <summary>
        /// Names in the sorted order of _tags; a new list is built on each read.
        /// </summary>
        public List<string> Tags
        {
            get { return _tags.Select(tag => tag.Item1).ToList(); }
        }

        /// <summary>
        /// Built and sorted alphabetically on every read; the dictionary itself has no order.
        /// </summary>
        public List<string> Templates
        {
            get
            {
                List<string> tempNames = _templates.Select(template => template.Value).ToList();
                tempNames.Sort();

                return tempNames;
            }
        }

	    /// <summary>
	    /// Uses the full display name, while SelectedFunction and the Functions list use short
	    /// names.
	    /// </summary>
	    public string Function
	    {
            get { return EnumHelper<EFunction>.GetDisplayName(_searchClause.ClauseLhs.Function); }
	    }

	    public string NestingText
        {
            get {return _nestingText;}
            set{
                _nestingText = value;
                OnPropertyChanged("NestingText");
            }
        }
        #endregion //public properties

        #region properties
        /// <summary>
        /// Converts the display name back to EBoolAction and stores it on the clause; the result of
        /// the lookup is not checked.
        /// </summary>
        public string AndOr
        {
            get { return EnumHelper<EBoolAction>.GetDisplayName(_searchClause.EboolAction); }
            set
            {
                EBoolAction bValue;
                EnumHelper<EBoolAction>.GetValueFromDisplayName(value, out bValue);
                _searchClause.EboolAction = bValue;
                OnPropertyChanged("AndOr");
            }
        }

        public string Lhs
        {
            get
            {
                return SearchHelper.GetLhsDisplayString(_searchClause.ClauseLhs, _reviewConfig, _advSearchConfig);
            }
        }

		/// <summary>
		/// The setter raises no notification; SelectedFunction raises "Operator" itself after it
		/// replaces an operator that is not allowed.
		/// </summary>
		public string Operator
		{
			get { return EnumHelper<EOperator>.GetDisplayName(_searchClause.Operator); }
			set
			{
                EOperator oValue;
                EnumHelper<EOperator>.GetValueFromDisplayName(value, out oValue);
				_searchClause.Operator = oValue;
			}
		}

		/// <summary>
		/// Edited text only; within this class it is never written back to _searchClause.Value,
		/// which is set only for search and template clauses.
		/// </summary>
		public string Value { get; set; }

		/// <summary>
		/// Resolves the clause's search id to its display name in _tags, or null when that id is
		/// not listed.
		/// </summary>
		public string SelectedTag
		{
			get
			{
                Tuple<string, Guid> tag = _tags.ToList().Find(x => x.Item2 == _searchClause.ClauseLhs.SearchDefinitionId);
                return tag != null ? tag.Item1 : null;
			}
			set
			{
			    Guid before = _searchClause.ClauseLhs.SearchDefinitionId;
                _searchClause.ClauseLhs.SearchDefinitionId = _tags.ToList().Find(x => x.Item1 == value).Item2;
				// Only a real change of search id triggers the parent's refresh of all rows, so
				// reselecting the same tag costs nothing.
				if (before != _searchClause.ClauseLhs.SearchDefinitionId)
					_parent.UpdateAllSearchClauseDropdowns();
			}
		}

		public string SelectedTemplate
		{
			get
			{
			    string temp;
			    // TryGetValue leaves temp null when the id is unknown, so the getter returns null.
			    _templates.TryGetValue(_searchClause.ClauseLhs.TemplateTagId, out temp);
			    return temp;
			}
			set
			{
                // A name missing from the dictionary makes Find return the default pair, and its
                // default key is what gets stored.
                _searchClause.ClauseLhs.TemplateTagId = _templates.ToList().Find(x => x.Value == value).Key;
			}
		}

		/// <summary>
		/// A fresh id for each row instance, not taken from the clause.
		/// </summary>
		public Guid Guid { get; private set; }

		List<string> _andOrList;
		public List<string> AndOrList
		{
			get { return _andOrList; }
			set 
			{ 
				_andOrList = value; 
				OnPropertyChanged("AndOrList");
			}
		}

        /// <summary>
        /// Recomputed from the current function on every read, see GetOperators.
        /// </summary>
        public List<string> OperatorList
        {
            get
            {
                return GetOperators();
            }
        }
        #endregion

        /// <summary>
        /// Order matters here: the clause is stored and null-checked before anything reads it, the
        /// LHS is normalized before the inputs and dropdowns are built, and SelectedFunction runs
        /// last so its resets see the finished lists.
        /// </summary>
        public SearchEditorEntry(SearchEditorViewModel parent, 
            ISearchConfig advSearchConfig, 
            IReviewConfig reviewConfig, SearchClause clause, 
            string nestingText, 
            List<string> andOrList, 
            SearchDefinition currentSearchDef)
		{
		    _advSearchConfig = advSearchConfig;
            _parent = parent;
			_reviewConfig = reviewConfig;
			_searchClause = clause;

		    // The failure is logged before throwing, so a missing clause shows up in the log as
		    // well as in the exception.
		    if (_searchClause == null)
		    {
		        GarrezoLogger.ErrorFormat("SearchEditorEntry :: serach clause is null");

                throw new NullReferenceException("SearchEditorEntry :: serach clause is null");
		    }

		    // Called before _templates and the other lists exist; it only needs the clause and the
		    // configs.
		    UpdateSearchTags(advSearchConfig, reviewConfig, currentSearchDef);
		    
            _templates = DefaultTemplateDefinitions.GetInstance().TemplateDictionary;
            // Sets the editable text from the stored value: empty for invalid and last-row
            // clauses, a time string for real time, and plain ToString otherwise.
            switch (_searchClause.ClauseLhs.Function)
			{
			    case EFunction.EInvalid:
			    case EFunction.ELastRow:
				    Value = "";
				    break;
			    case EFunction.ETemplate:
			    case EFunction.ESearch:
				    // Search and template clauses carry a fixed value of true, and Value stays
				    // null for them.
				    _searchClause.Value = true;
				    break;
			    case EFunction.ERealTime:
			        // The stored value is converted to a float and formatted as a time of day by
			        // TimeHelper.
			        Value = TimeHelper.GetRealTimeStringFromFloat(Convert.ToSingle(_searchClause.Value));
				    break;
			    default:
				    Value = _searchClause.Value.ToString();
				    break;
			}

            // _lhsCopy is the same object as _searchClause.ClauseLhs, so this rewrites the
            // clause's own function to EValue. Later checks on _searchClause.ClauseLhs.Function
            // therefore already see EValue.
            if(_lhsCopy.Function == EFunction.EInvalid || _lhsCopy.Function == EFunction.ELastRow)
                _lhsCopy.Function = EFunction.EValue;

            NestingText = nestingText;

		    Guid = Guid.NewGuid();
		    AndOrList = andOrList;
            ICollection<Subject> subjects = _reviewConfig.LoadedSubjectsDictionary.Values;
            // ElementAt(0) takes the first channel from GetChannels, and its algorithm seeds any
            // missing input.
            Channel firstChannel = _reviewConfig.GetChannels().ElementAt(0); // this should be the root channel

            if (_lhsCopy.Input1 == null)
                _lhsCopy.Input1 = new ClauseLhsInput(firstChannel.AlgorithmId);

            // A plain value comparison uses only one input, so a second input is created only for
            // the other functions.
            if(_lhsCopy.Input2 == null && _searchClause.ClauseLhs.Function != EFunction.EValue)
                _lhsCopy.Input2 = new ClauseLhsInput(firstChannel.AlgorithmId);
                


            // EInvalid and ELastRow cannot be picked by the user, matching the normalization
            // above.
            List<string> functions = EnumHelper<EFunction>.GetDisplayShortNames();
			functions.Remove(EnumHelper<EFunction>.GetDisplayShortName(EFunction.EInvalid));
            functions.Remove(EnumHelper<EFunction>.GetDisplayShortName(EFunction.ELastRow));
            Functions = new ObservableCollection<string>(functions);

			_algoList = new List<AlgorithmType>();
			_originalAlgoList = new List<AlgorithmType>();
            Algos = new ObservableCollection<string>();
		    
            List<Tuple<int, int>> algoTuples = new List<Tuple<int, int>>();

		    foreach (Subject subject in subjects)
		    {
		        List<int> tempIds = new List<int>();
		        foreach (Channel chan in subject.Channels)
		        {
		            // Counts how many earlier channels of this subject share this algorithm. For
		            // channels [X, X, Y] the pairs are (X,0), (X,1), (Y,0), and a second subject
		            // with [X, Z] adds only (Z,0).
		            int numAlgoDups = tempIds.FindAll(x => x == chan.AlgorithmId).Count;

		            // The Contains check keeps one entry per (algorithm, occurrence) pair across
		            // all subjects, so Algos can list the same algorithm name more than once.
		            if (!algoTuples.Contains(Tuple.Create(chan.AlgorithmId, numAlgoDups)))
		                algoTuples.Add(Tuple.Create(chan.AlgorithmId, numAlgoDups));

		            tempIds.Add(chan.AlgorithmId);
		        }
		    }

            // Create Algorithm Dropdown
            foreach (Tuple<int, int> algoTuple in algoTuples)
            {
                Algos.Add(EnumHelper<AlgorithmType>.GetDisplayShortName((AlgorithmType)algoTuple.Item1));
                _algoList.Add((AlgorithmType)algoTuple.Item1);
            }
            // A snapshot of the full list taken before any Template filtering.
            _originalAlgoList.AddRange(_algoList);

            Ranges = new ObservableCollection<string>(EnumHelper<ERange>.GetDisplayShortNames());
			// Parameters for the first input come from the algorithm info keyed by its AlgoId.
			Params1 = new ObservableCollection<string>(_reviewConfig.LoadedAlgorithmInfosDictionary[_lhsCopy.Input1.AlgoId].GetAbbrParameterNames());

			Params2 = new ObservableCollection<string>();
			if (_lhsCopy.Input2 != null)
				Params2 = new ObservableCollection<string>(_reviewConfig.LoadedAlgorithmInfosDictionary[_lhsCopy.Input2.AlgoId].GetAbbrParameterNames());

            // Create Search Dropdown
		    IList<SearchDefinition> searches = advSearchConfig.GetIndependentSearchDefinitions(_reviewConfig, currentSearchDef, _searchClause.ClauseLhs.Function == EFunction.ESearch ? _searchClause.ClauseLhs.SearchDefinitionId : Guid.Empty);
			_searchList = new List<Tuple<string, Guid>>();

		    // When any name is shared across species, every entry gets a "name : species" label,
		    // not only the clashing ones.
		    if (AreSearchNamesUnique(searches))
		    {
                foreach (SearchDefinition search in searches)
                    _searchList.Add(Tuple.Create(search.Name, search.Id));
		    }
		    else
		    {
                foreach (SearchDefinition search in searches)
                    _searchList.Add(Tuple.Create(string.Format("{0} : {1}", search.Name, EnumHelper<ESpecies>.GetDisplayName(search.Species)), search.Id));
		    }

			List<string> tempList = _searchList.Select(x => x.Item1).ToList();
			tempList.Sort();
			// The dropdown shows names sorted, while _searchList keeps its original order.
			Searches = new ObservableCollection<string>(tempList);

            // Always make sure that there is a search selected if we have one.
		    if (_searchList.Any() && _searchList.Find(x => x.Item2 == _lhsCopy.SearchDefinitionId) == null)
		    {
		        // The fallback is the first entry in _searchList order, not the first name shown
		        // in the sorted dropdown.
		        _lhsCopy.SearchDefinitionId = _searchList[0].Item2;
		    }

		    // Because the function does not change, the reset switch is skipped. The Template
		    // filtering, the Input2 handling, the real-time default, the cycle range and the
		    // operator correction still run.
		    SelectedFunction = SelectedFunction; // This forces some logic in the property setter to be run when the class constructor is run
		}

		/// <summary>
		/// Rebuilds _tags from the independent search definitions and raises "Tags"; it is public
		/// so the owner can refresh the list after searches change.
		/// </summary>
		public void UpdateSearchTags(ISearchConfig advSearchConfig, IReviewConfig reviewConfig, SearchDefinition currentSearchDef)
		{
		    Guid editorSearchId = Guid.Empty;
		    // For search clauses the id being edited is passed along, so it is not filtered out of
		    // its own list.
		    if (_searchClause.ClauseLhs.Function == EFunction.ESearch)
		        editorSearchId = _searchClause.ClauseLhs.SearchDefinitionId; // only add the one we're editing so they don't lose it

		    IList<SearchDefinition> search = advSearchConfig.GetIndependentSearchDefinitions(reviewConfig, currentSearchDef, editorSearchId);

			if (_tags == null)
				_tags = new List<Tuple<string, Guid>>();
			else
				_tags.Clear();

		    // Make sure all searches are unique!!
		    if (AreSearchNamesUnique(search))
		    {
                foreach (SearchDefinition m in search)
                    _tags.Add(Tuple.Create(m.Name, m.Id));
		    }
		    else
		    {
                foreach (SearchDefinition searchDefinition in search)
                    _tags.Add(Tuple.Create(string.Format("{0} : {1}", searchDefinition.Name, EnumHelper<ESpecies>.GetDisplayName(searchDefinition.Species)), searchDefinition.Id));
            }

			// Tuple sorting orders by display name first, then by id.
			_tags.Sort();

			OnPropertyChanged("Tags");
		}

		/// <summary>
		/// Shows or hides the Template function depending on Marker channels and on the search's
		/// clauses and algorithms.
		/// </summary>
		public void UpdateFunctions(SearchDefinition currentSearchDef)
		{
            IList<Channel> subjectChannels = _reviewConfig.GetChannels();

			bool hasMarkerAlgoInSearch =
				currentSearchDef.GetAlgoCodes(_advSearchConfig).Any(a => a.Item1 == (int)AlgorithmType.Marker);
			bool subjectHasMarkerAlgo = subjectChannels.Any(x => x.AlgorithmId == (int)AlgorithmType.Marker);

			string template = EnumHelper<EFunction>.GetDisplayShortName(EFunction.ETemplate);

            // Template is removed when no channel has the Marker algorithm, or when the search has
            // more than one clause and none of its algorithm codes is Marker.
            if (!subjectHasMarkerAlgo || (subjectHasMarkerAlgo && !hasMarkerAlgoInSearch && currentSearchDef.SearchClauses.Count > 1))
            {
                if (Functions.Contains(template))
                {
                    Functions.Remove(template);
                }
            }
            else if (!Functions.Contains(template))
            {
                // The insertion point is the enum value of ETemplate, capped at the list size, so
                // a short list gets Template appended.
                int index = Math.Min((int) EFunction.ETemplate, Functions.Count);
                Functions.Insert(index, template);
            }
		}

		/// <summary>
		/// Only reflects checks IsValid has already run; the tag and template flags count only when
		/// the function is Search or Template respectively.
		/// </summary>
		public bool AnyErrors()
		{
			EFunction function = _searchClause.ClauseLhs.Function;
			return _valueError || _lhsError || _operatorError || (_tagError && function == EFunction.ESearch) || (_templateError && function == EFunction.ETemplate);
		}

	    /// <summary>
	    /// Returns false as soon as two definitions share a name but differ in species, for example
	    /// two entries with the same name for two species. The same name within one species still
	    /// counts as unique.
	    /// </summary>
	    public bool AreSearchNamesUnique(IList<SearchDefinition> searchDefinitions)
	    {
            foreach (SearchDefinition searchDefinition in searchDefinitions)
            {
                SearchDefinition defintion = searchDefinition;
                // The count is greater than 0 when any other-species entry shares the name. The
                // entry under test never matches itself, because its species equals its own.
                if (searchDefinitions.ToList().FindAll(x => x.Name == defintion.Name && x.Species != defintion.Species).Count > 0)
                {
                    return false;
                }
            }

	        return true;
	    }

        /// <summary>
        /// Real time allows only ordering comparisons, series allows equal and greater comparisons,
        /// search and template allow only equal and not equal, and every other function gets the
        /// full list.
        /// </summary>
        public List<string> GetOperators()
        {
            List<string> operators = new List<string>();
            switch (_searchClause.ClauseLhs.Function)
            {
                case EFunction.ERealTime:
                    operators.Add(EnumHelper<EOperator>.GetDisplayName(EOperator.EGreaterThan));
                    operators.Add(EnumHelper<EOperator>.GetDisplayName(EOperator.EGreaterThanEqualTo));
                    operators.Add(EnumHelper<EOperator>.GetDisplayName(EOperator.ELessThan));
                    operators.Add(EnumHelper<EOperator>.GetDisplayName(EOperator.ELessThanEqualTo));
                    break;
                case EFunction.ESeries:
                    operators.Add(EnumHelper<EOperator>.GetDisplayName(EOperator.EEqualTo));
                    operators.Add(EnumHelper<EOperator>.GetDisplayName(EOperator.EGreaterThan));
                    operators.Add(EnumHelper<EOperator>.GetDisplayName(EOperator.EGreaterThanEqualTo));
                    break;
                case EFunction.ESearch:
                case EFunction.ETemplate:
                    operators.Add(EnumHelper<EOperator>.GetDisplayName(EOperator.EEqualTo));
                    operators.Add(EnumHelper<EOperator>.GetDisplayName(EOperator.ENotEqualTo));
                    break;
                default:
                    operators = EnumHelper<EOperator>.GetDisplayNames();
                    break;
            }

            return operators;
        }

        /// <summary>
        /// Despite the name this is the clause's own ClauseLhs object, so writes through it change
        /// the clause.
        /// </summary>
        private ClauseLhs _lhsCopy
        {
            get { return SearchClause.ClauseLhs; }
        }

        public ObservableCollection<string> Functions { get; set; }
        public ObservableCollection<string> Algos { get; set; }
        public ObservableCollection<string> Params1 { get; set; }
        public ObservableCollection<string> Params2 { get; set; }
        public ObservableCollection<string> Ranges { get; set; }
        public ObservableCollection<string> Searches { get; set; }

        /// <summary>
        /// An unknown name is ignored and the stored id is kept; the getter returns null when the
        /// id is not in _searchList.
        /// </summary>
        public string SelectedSearch
        {
            set
            {
                Tuple<string, Guid> search = _searchList.Find(x => x.Item1 == value);
                if (search != null)
                {
                    _lhsCopy.SearchDefinitionId = search.Item2;
                }
            }
            get
            {
                Tuple<string, Guid> search = _searchList.Find(x => x.Item2 == _lhsCopy.SearchDefinitionId);
                return search != null ? search.Item1 : null;
            }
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

        /// <summary>
        /// Changing the function resets dependent fields, filters the algorithms for Template, adds
        /// or drops the second input, fixes up Value and the operator, and raises notifications for
        /// every dependent binding.
        /// </summary>
        public string SelectedFunction
        {
            get
            {
                // Invalid and last-row functions are shown as Value, matching the constructor's
                // normalization.
                return EnumHelper<EFunction>.GetDisplayShortName(_lhsCopy.Function == EFunction.EInvalid || _lhsCopy.Function == EFunction.ELastRow ? EFunction.EValue : _lhsCopy.Function);
            }
            set
            {
                EFunction originalType = _lhsCopy.Function;
                EFunction newFunction;
                EnumHelper<EFunction>.GetValueFromDisplayShortName(value, out newFunction);
                _lhsCopy.Function = newFunction;

                // Ranges, offsets and the cycle interval are reset only on a real change, so a
                // re-run with the same function keeps the user's settings.
                if (newFunction != originalType)
                {
                    switch (newFunction)
                    {
                        case EFunction.ESearch:
                        case EFunction.ETemplate:
                        case EFunction.ESeries:
                            
                            Range1 = 0;
                            Range1Offset = 0;
                            Range2Offset = 0;

                            // Keeps the interval within the 1 to 10 range that IsValid requires
                            // for series.
                            if (CycleInterval < 1 || CycleInterval > 10)
                                CycleInterval = 1;
                            break;
                        case EFunction.EValue:
                        case EFunction.ERealTime:
                            Range1Offset = 0;
                            Range2Offset = 0;
                            break;
                    }
                }

                // For Template only Ecg entries stay in _algoList, and Algos is rebuilt to match.
                if (newFunction == EFunction.ETemplate)
                {
                    while (_algoList.Count(a => a != AlgorithmType.Ecg) > 0)
                        _algoList.Remove(_algoList.FirstOrDefault(x => x != AlgorithmType.Ecg));
                    Algos = new ObservableCollection<string>();
                    foreach (AlgorithmType algo in _algoList)
                        Algos.Add(EnumHelper<AlgorithmType>.GetDisplayShortName(algo));
                    // The getter gives -1 when the first input's algorithm was filtered out, so
                    // the selection falls back to the first entry, which also reloads Params1.
                    if (Algo1SelectedIndex < 0 || Algo1SelectedIndex > _algoList.Count())
                        Algo1SelectedIndex = 0;
                    OnPropertyChanged("Algos");
                }
                else if (originalType == EFunction.ETemplate)
                {
                    _algoList.Clear();
                    _algoList.AddRange(_originalAlgoList);
                    Algos = new ObservableCollection<string>();
                    foreach (AlgorithmType algo in _algoList)
                        Algos.Add(EnumHelper<AlgorithmType>.GetDisplayShortName(algo));
                    if (Algo1SelectedIndex < 0 || Algo1SelectedIndex > _algoList.Count())
                        Algo1SelectedIndex = 0;
                    if (Algo2SelectedIndex < 0 || Algo2SelectedIndex > _algoList.Count())
                        Algo2SelectedIndex = 0;
                    OnPropertyChanged("Algos");
                    OnPropertyChanged("Algo1SelectedIndex");
                    OnPropertyChanged("Algo2SelectedIndex");
                }

                if (newFunction == EFunction.EValue)
                {
                    // A value comparison has no second input, so Input2 is dropped.
                    _lhsCopy.Input2 = null;
                }
                else if (originalType == EFunction.EValue && _lhsCopy.Input2 == null)
                {
                    // we need to restore the second column, fill it using the root channel
                    Channel firstChannel = _reviewConfig.GetChannels().ElementAt(0); // this should be the root channel
                    _lhsCopy.Input2 = new ClauseLhsInput(firstChannel.AlgorithmId);
                    // Running the setter with the getter's index sets the new input's AlgoIndex
                    // and reloads Params2 for its algorithm.
                    Algo2SelectedIndex = Algo2SelectedIndex;

                    OnPropertyChanged("Algo2SelectedIndex");
                    OnPropertyChanged("Param2");
                    OnPropertyChanged("Range2");
                    OnPropertyChanged("SelectedRange2");
                    OnPropertyChanged("Range2Offset");
                }

                // Switching to real time with no valid time of day puts in a default of "00:00:00"
                // so the field starts valid.
                if (newFunction == EFunction.ERealTime && (String.IsNullOrEmpty(Value) || !TimeHelper.IsTimeOfDayFormatValid(Value)))
                    Value = "00:00:00";
                else if(newFunction != originalType && originalType == EFunction.ERealTime && !String.IsNullOrEmpty(value) && TimeHelper.IsTimeOfDayFormatValid(Value))
                    Value = null;

                // Search and template clauses always use the cycle range for their first input.
                if (newFunction == EFunction.ETemplate || newFunction == EFunction.ESearch)
                {
                    if (_lhsCopy.Input1.Range != ERange.ECycle)
                    {
                        _lhsCopy.Input1.Range = ERange.ECycle;
                    }
                }

                OnPropertyChanged("ValueControl");
                OnPropertyChanged("Algo1SelectedIndex");
                OnPropertyChanged("Value");
                OnPropertyChanged("Function");
				OnPropertyChanged("OperatorList");
                List<string> operators = OperatorList;
                // If the current operator is not allowed for the new function, the first allowed
                // one is taken.
                if(!operators.Contains(Operator))
                    Operator = operators[0];
                OnPropertyChanged("Operator");
                OnPropertyChanged("SelectedSearch");
                OnPropertyChanged("SelectedRange1");
                OnPropertyChanged("Range1Offset");
                OnPropertyChanged("Range2Offset");
            }
        }

        /// <summary>
        /// Maps the first input's (algorithm, occurrence) pair to a position in _algoList and back;
        /// the setter resets the parameter to the first one of the new algorithm.
        /// </summary>
        public int Algo1SelectedIndex
        {
            get
            {
                return GetAlgoListIndex((AlgorithmType)_lhsCopy.Input1.AlgoId, _lhsCopy.Input1.AlgoIndex);
            }
            set
            {
                SetAlgoAndAlgoIndex(value, _lhsCopy.Input1);
                Params1.Clear();
                _reviewConfig.LoadedAlgorithmInfosDictionary[_lhsCopy.Input1.AlgoId].GetAbbrParameterNames().ForEach(Params1.Add);
                Param1 = 0;
                OnPropertyChanged("Params1");
                OnPropertyChanged("Param1");
                OnPropertyChanged("SelectedParam1");
            }
        }

        /// <summary>
        /// Returns the list position of the algoIndex-th occurrence of algo, counting from zero.
        /// For [X, Y, X], (X, 1) gives 2; when there are too few occurrences it returns -1.
        /// </summary>
        public int GetAlgoListIndex(AlgorithmType algo, int algoIndex)
        {
            int count = -1;
            int index = -1;
            foreach (AlgorithmType a in _algoList)
            {
                index++;
                if (a == algo)
                    count++;
                if (count == algoIndex)
                    return index;
            }

            return -1;
        }

        /// <summary>
        /// The inverse of GetAlgoListIndex: for [X, Y, X] and listIndex 2 it stores AlgoId X and
        /// AlgoIndex 1. An index outside the list leaves the input unchanged.
        /// </summary>
        public void SetAlgoAndAlgoIndex(int listIndex, ClauseLhsInput input)
        {
            if (listIndex < 0) return;
            if (listIndex >= _algoList.Count) return;
            int algo = input.AlgoId = (int)_algoList[listIndex];
            int algoCount = -1;
            for (int i = 0; i <= listIndex; i++)
            {
                if ((int) _algoList[i] == algo)
                    algoCount++;
            }

            input.AlgoIndex = algoCount;
        }

        public int Param1
        {
            get { return _lhsCopy.Input1.ParamId; }
            set { _lhsCopy.Input1.ParamId = value; }
        }

        public string SelectedParam1
        {
            // Returns null when the stored index lies past the end of the list.
            get { return Params1.Count <= Param1 ? null : Params1[Param1]; }
            set
            {
                // Unknown names keep the current index, but the notification still makes the view
                // re-read the stored selection.
                int index = Params1.IndexOf(value);
                if (index >= 0) Param1 = index;

                OnPropertyChanged("SelectedParam1");
            }
        }

        public int Range1
        {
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
                ERange newRange = ERange.ECycle;
                // The stored range changes only when the name parses.
                if (EnumHelper<ERange>.GetValueFromDisplayShortName(value, out newRange))
                {
                    Range1 = (int)newRange;
                }
                OnPropertyChanged("SelectedRange1");
            }
        }

        /// <summary>
        /// One offset field serves two purposes: for search clauses it is the clause's
        /// SearchOffset, otherwise the first input's range offset.
        /// </summary>
        public int Range1Offset
        {
            get
            {
                if (_lhsCopy.Function == EFunction.ESearch)
                    return _lhsCopy.SearchOffset;
                else
                    return _lhsCopy.Input1.RangeOffset;
            }
            set
            {
                if (_lhsCopy.Function == EFunction.ESearch)
                    _lhsCopy.SearchOffset = value;
                else
                    _lhsCopy.Input1.RangeOffset = value;
                OnPropertyChanged("Range1Offset");
            }
        }

        /// <summary>
        /// Without a second input the getter reports -1 and the setter does nothing.
        /// </summary>
        public int Algo2SelectedIndex
        {
            get
            {
                if (_lhsCopy.Input2 == null) return -1;
                return GetAlgoListIndex((AlgorithmType)_lhsCopy.Input2.AlgoId, _lhsCopy.Input2.AlgoIndex);
            }
            set
            {
                if (_lhsCopy.Input2 == null) return;
                SetAlgoAndAlgoIndex(value, _lhsCopy.Input2);
                Params2.Clear();
                _reviewConfig.LoadedAlgorithmInfosDictionary[_lhsCopy.Input2.AlgoId].GetAbbrParameterNames().ForEach(Params2.Add);
                Param2 = 0;
                OnPropertyChanged("Params2");
                OnPropertyChanged("Param2");
                OnPropertyChanged("SelectedParam2");
            }
        }

        public int Param2
        {
            // -1 stands for "no second input".
            get { return _lhsCopy.Input2 == null ? -1 : _lhsCopy.Input2.ParamId; }
            set { if (_lhsCopy.Input2 != null) _lhsCopy.Input2.ParamId = value; }
        }

        public string SelectedParam2
        {
            get { return Param2 < 0 || Params2.Count <= Param2 ? null : Params2[Param2]; }
            set
            {
                int index = Params2.IndexOf(value);
                if (index >= 0) Param2 = index;

                OnPropertyChanged("SelectedParam2");
            }
        }

        public int Range2
        {
            // Without a second input these read as 0 and writes are dropped.
            get { return _lhsCopy.Input2 == null ? 0 : (int) _lhsCopy.Input2.Range; }
            set
            {
                if (_lhsCopy.Input2 != null)
                    _lhsCopy.Input2.Range = (ERange) value;
            }
        }

        public string SelectedRange2
        {
            get
            {
                return _lhsCopy.Input2 == null ? null : EnumHelper<ERange>.GetDisplayShortName(_lhsCopy.Input2.Range);
            }
            set
            {
                ERange newRange = ERange.ECycle;
                if (EnumHelper<ERange>.GetValueFromDisplayShortName(value, out newRange))
                {
                    Range2 = (int) newRange;
                }

                OnPropertyChanged("SelectedRange2");
            }
        }

        public int Range2Offset
        {
            get { return _lhsCopy.Input2 == null ? 0 : _lhsCopy.Input2.RangeOffset; }
            set
            {
                if (_lhsCopy.Input2 != null)_lhsCopy.Input2.RangeOffset = value;

                OnPropertyChanged("Range2Offset");
            }
        }

        /// <summary>
        /// No whole-object error is reported; all checks are per property through the indexer.
        /// </summary>
        public string Error
	    {
		    get { return null; }
	    }

	    /// <summary>
	    /// The binding engine calls this per bound property, and that call is what updates the
	    /// error flags.
	    /// </summary>
	    public string this[string propertyName]
	    {
		    get { return IsValid(propertyName); }
	    }

	    /// <summary>
	    /// Checks only Value, and as a side effect refreshes _valueError.
	    /// </summary>
	    public bool IsValid()
	    {
			return string.IsNullOrEmpty(IsValid("Value"));
	    }

	    /// <summary>
	    /// Returns an error message, or null when the property is valid or has no check. Each
	    /// flagged check clears its flag first, so a passing check resets an earlier error.
	    /// </summary>
	    private string IsValid(string propertyName)
	    {
		    // Last-row clauses are never reported invalid, and in that case no flag is touched.
		    if (_searchClause.ClauseLhs.Function == EFunction.ELastRow)
			    return null;
		    switch (propertyName)
		    {
			    case "Operator":
				    _operatorError = false;
					if (!GetOperators().Contains(EnumHelper<EOperator>.GetDisplayName(_searchClause.Operator)))
				    {
					    _operatorError = true;
					    return "Invalid Operator";
				    }
				    break;
			    case "Value":
				    _valueError = false;
				    // Only the empty string is caught here; a null Value passes for search and
				    // template but fails the real-time and numeric checks.
				    if (Value == string.Empty)
				    {
					    _valueError = true;
					    return "Value is required";
				    }
				    switch (_searchClause.ClauseLhs.Function)
				    {
					    case EFunction.EInvalid:
					    case EFunction.ESearch:
					    case EFunction.ETemplate:
						    break;
					    case EFunction.ERealTime:
						    if (Value == null || !TimeHelper.IsTimeOfDayFormatValid(Value))
						    {
							    _valueError = true;
							    return "Invalid time of day, use hh:mm:ss and a 24 hour clock";
						    }
						    break;
					    case EFunction.ESeries:
						    // Series counts must parse as an integer from 2 to 1000 inclusive, so
						    // "1" and "1001" fail and "2" passes.
						    int count;
						    if(!int.TryParse(Value, out count))
						    {
							    _valueError = true;
							    return "Invalid count, use an integer between 2 and 1000";
						    }
						    if (count < 2 || count > 1000)
						    {
							    _valueError = true;
							    return "Invalid count, use an integer between 2 and 1000";
						    }
						    break;
					    default:
						    float val;
						    // float.TryParse uses the current culture, so the accepted decimal
						    // separator follows it.
						    if (!float.TryParse(Value, out val))
						    {
							    _valueError = true;
							    return "Invalid floating point number";
						    }
						    break;
						    
				    }
					break;
                case "SelectedTemplate":
				{
					_templateError = false;

				    string template;
				    // Fails whenever the stored template id is not a key of the template
				    // dictionary.
				    if (!_templates.TryGetValue(_searchClause.ClauseLhs.TemplateTagId, out template))
				    {
					    _templateError = true;
					    return "Invalid Template";
				    }
					break;
				}
				case "SelectedTag":
					_tagError = false;
				    // The tag is valid only while its search id is still in the rebuilt _tags
				    // list.
				    if (_tags.ToList().Find(x => x.Item2 == _searchClause.ClauseLhs.SearchDefinitionId) == null)
				    {
					    _tagError = true;
					    return "Invalid Search";
				    }
					break;
                case "SelectedSearch":
                    // Shares _lhsError with the "Lhs" check, so whichever of the two ran last sets
                    // the flag.
                    _lhsError = false;
                    if (_searchClause.ClauseLhs.Function == EFunction.ESeries)
                    {
                        if (string.IsNullOrEmpty(SelectedSearch))
                        {
                            _lhsError = true;
                            return "Invalid Search";
                        }
                    }
                    break;
                case "Lhs":
				    _lhsError = false;
				    if (_searchClause.ClauseLhs.Function == EFunction.EInvalid)
				    {
					    _lhsError = true;
					    return "LHS is undefined";
				    }
				    break;
                case "Range1Offset":
                    // The offset and cycle-interval checks set no flag, so AnyErrors does not
                    // include them.
                    if (Range1Offset < -10 || Range1Offset > 10) 
                        return "Offset must be between -10 and 10";
                    break;
                case "Range2Offset":
                    if (Range2Offset < -10 || Range2Offset > 10)
                        return "Offset must be between -10 and 10";
                    break;
                // The cycle interval is checked only for series clauses, using the same 1 to 10
                // range that SelectedFunction enforces.
                case "CycleInterval":
                    if (_lhsCopy.Function == EFunction.ESeries)
                    {
                        if (CycleInterval < 1 || CycleInterval > 10)
                            return "Repeating Cycles must be between 1 and 10";
                    }
                    break;
		    }
		    return null;
	    }
	}
}
