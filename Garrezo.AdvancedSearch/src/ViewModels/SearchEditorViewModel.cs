/*
 * Edits a deep copy of a search definition as a list of clause rows, so the definition passed in
 * is not changed; callers read the edited copy through GetSearchDefinition. The constructor clones
 * the definition and builds one SearchEditorEntry per clause. Insert, delete and LHS updates
 * change both SearchEditorEntries and SearchDefinitionCopy.SearchClauses by position, so the two
 * lists are kept in the same order. Group and ungroup commands raise or lower each clause's
 * NestedLevel, and GetNestingText turns each pair of neighbouring levels into bracket glyphs. The
 * IDataErrorInfo indexer sets validation flags as a side effect, IsConfigurationValid reads them
 * to gate OkCommand, and OnOk writes each row's text back as a typed clause value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Garrezo.AdvancedSearch.Helpers;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.Logger;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.ViewModels
{
    public class SearchEditorViewModel : NotifyPropertyChanged, IDataErrorInfo
    {
        #region private members

        private RelayCommand _okCommand;
        private readonly ISearchConfig _advancedSearchConfig; // used for dropdown and meta data
        /// <summary>
        /// These two flags are set only inside IsValid(string) when a binding queries the indexer;
        /// IsConfigurationValid reads the cached results instead of running the checks again.
        /// </summary>
        private bool _searchNameError;
        private bool _numEntriesError;
        /// <summary>
        /// Recomputed by IsConfigurationValid: true when no entry has a function other than
        /// ERealTime, which includes the case of no entries at all.
        /// </summary>
        private bool _allRealTimeClausesError;
        private string _hint;
        private bool _showHint;
        private readonly string DefaultHint = "Right click to add/insert a Search Clause";

        #endregion
        #region public members

        #region properties

        #region commands

        public ICommand OkCommand
        {
            get
            {
                // Created on first access and cached. CanExecute runs IsConfigurationValid, so OK
                // stays disabled while any name, entry-count, all-real-time or per-row error is
                // present.
                return _okCommand ?? (_okCommand = new RelayCommand(param => OnOk(), param => IsConfigurationValid()));
            }
        }

        #endregion commands

        public IReviewConfig ReviewConfig { get; private set; }
        public ObservableCollection<SearchEditorEntry> SearchEditorEntries { get; set; }
        public SearchDefinition SearchDefinitionCopy { get; private set; }
        public List<string> SpeciesList { get; set; }

        public string SpeciesSelection
        {
            // Species is stored as an enum on the copy and shown by display name; the setter maps
            // the chosen name back to the enum through EnumHelper.
            get { return EnumHelper<ESpecies>.GetDisplayName(SearchDefinitionCopy.Species); }
            set
            {
                ESpecies specie;
                EnumHelper<ESpecies>.GetValueFromDisplayName(value, out specie);
                SearchDefinitionCopy.Species = specie;
            }
        }

        public string SearchName
        {
            get { return SearchDefinitionCopy.Name; }
            // No change notification is raised here; the name is checked when a binding queries
            // the indexer with "SearchName".
            set { SearchDefinitionCopy.Name = value; }
        }

        public bool IsBackgroundColorDisplayed
        {
            get { return SearchDefinitionCopy.IsBackgroundColorDisplayed; }
            set
            {
                SearchDefinitionCopy.IsBackgroundColorDisplayed = value;
                OnPropertyChanged("IsBackgroundColorDisplayed");
            }
        }

        public int BackgroundColor
        {
            get { return SearchDefinitionCopy.BackgroundColor; }
            set { SearchDefinitionCopy.BackgroundColor = value; }
        }

        public ISearchConfig GetSearchConfig()
        {
            return _advancedSearchConfig;
        }

        public List<string> OperatorList { get; set; }
        #region properties

        /// <summary>
        /// Gets or set additional hint.
        /// </summary>
        public string Hint
        {
            get { return _hint; }
            set
            {
                _hint = value;
                if (string.IsNullOrEmpty(_hint))
                {
                    // A null or empty hint falls back to DefaultHint, so the constructor's Hint =
                    // null shows the default text.
                    _hint = DefaultHint;
                }
                OnPropertyChanged(() => Hint);
            }
        }

        /// <summary>
        /// Gets or set ShowHint property.
        /// </summary>
        public bool ShowHint
        {
            get { return _showHint; }
            set
            {
                _showHint = value;
                OnPropertyChanged(() => ShowHint);
            }
        }

        #endregion

        #endregion properties
        #endregion public members

        #region constructors

        public SearchEditorViewModel(SearchDefinition searchDefOriginal, ISearchConfig advSearchConfig, IReviewConfig reviewConfig)
        {
            _advancedSearchConfig = advSearchConfig;
            ReviewConfig = reviewConfig;

            SearchEditorEntries = new ObservableCollection<SearchEditorEntry>();

            // Load Species Dropdown
            SpeciesList = new List<string>();
            // Each distinct species display name among the loaded subjects appears once, in the
            // order first seen.
            foreach (Subject subject in reviewConfig.LoadedSubjectsDictionary.Values)
            {
                if (!SpeciesList.Contains(EnumHelper<ESpecies>.GetDisplayName(subject.SpeciesType)))
                {
                    SpeciesList.Add(EnumHelper<ESpecies>.GetDisplayName(subject.SpeciesType));
                }
            }

            // If a new SearchDefinition then start out with a blank slate
            if (null == searchDefOriginal)
            {
                // A new definition keeps its default species only if some loaded subject has that
                // species. Otherwise it takes the first listed species; with an empty list the
                // default stays.
                searchDefOriginal = new SearchDefinition();
                var displayName = EnumHelper<ESpecies>.GetDisplayName(searchDefOriginal.Species);
                if (!SpeciesList.Contains(displayName) && SpeciesList.Count > 0)
                {
                    searchDefOriginal.Species = EnumHelper<ESpecies>.Parse(SpeciesList[0]);
                }
            }

            // All later edits go to this clone, and the rows below are built from the clone's
            // clause objects.
            SearchDefinitionCopy = searchDefOriginal.DeepClone();

            OperatorList = EnumHelper<EOperator>.GetDisplayNames();

            var index = 0;
            foreach (SearchClause searchClause in SearchDefinitionCopy.SearchClauses)
            {
                // The first row offers only a blank connective; every later row offers AND or OR.
                var caddyList = SearchEditorEntries.Count == 0 ? new List<string> { "" } : new List<string> { "AND", "OR" };

                var currentNest = searchClause.NestedLevel;

                // The last clause is compared against level 0, so any nesting still open is closed
                // on that row.
                var nextNest = 0;
                if (index < SearchDefinitionCopy.SearchClauses.Count - 1)
                {
                    nextNest = SearchDefinitionCopy.SearchClauses[index + 1].NestedLevel;
                }

                var nestingText = GetNestingText(currentNest, nextNest);

                SearchEditorEntries.Add(new SearchEditorEntry(this, advSearchConfig, reviewConfig, searchClause, nestingText, caddyList, SearchDefinitionCopy));
                index++;
            }

            UpdateAllSearchEditorFunctions();
            Hint = null;
        }

        /// <summary>
        /// Builds one glyph per level: ⎢ for each level shared with the next clause, ⎡ for each
        /// level the next clause opens, and ⎣ for each level this clause closes. For example (1, 2)
        /// gives ⎢⎡, (2, 0) gives ⎣⎣ and (1, 1) gives ⎢. At most one of the last two loops runs.
        /// </summary>
        public string GetNestingText(int currentNest, int nextNest)
        {
            string nestingText = "";
            for (int i = 0; i < Math.Min(currentNest, nextNest); i++)
            {
                nestingText += string.Format("{0}", '⎢'.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // Format: "⎡"
            for (int i = 0; i < nextNest - currentNest; i++)
            {
                nestingText += string.Format("{0}", '⎡'.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // Format: "⎣"
            for (int i = 0; i < currentNest - nextNest; i++)
            {
                nestingText += string.Format("{0}", '⎣'.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            return nestingText;
        }

        #endregion constructors
        #region public functions

        /// <summary>
        /// Converts each row's string value into the typed Value on the clause at the same index in
        /// SearchDefinitionCopy, clears the LHS inputs and ids the chosen function does not use,
        /// then compacts algorithm indices. This relies on both lists being in the same order. A
        /// function not listed below throws.
        /// </summary>
        public void OnOk()
        {
            // Update all the search clause types' values from the stringified value in the row edit control
            var index = 0;
            foreach (var editorEntry in SearchEditorEntries)
            {
                switch (editorEntry.SearchClause.ClauseLhs.Function)
                {
                    // Invalid and last-row clauses keep their values and inputs as they are.
                    case EFunction.EInvalid: // fallthrough on purpose
                    case EFunction.ELastRow:
                        break;
                    case EFunction.ERealTime:

                        // A malformed time of day is replaced by midnight, so the conversion below
                        // always receives a well-formed time string.
                        if (!TimeHelper.IsTimeOfDayFormatValid(editorEntry.Value))
                        {
                            editorEntry.Value = "00:00:00";
                        }

                        // Update the copy.
                        SearchDefinitionCopy.SearchClauses[index].Value = TimeHelper.GetFloatFromRealTimeString(editorEntry.Value);

                        // Null out uneccessary vars.
                        SearchDefinitionCopy.SearchClauses[index].ClauseLhs.Input1 = null;
                        SearchDefinitionCopy.SearchClauses[index].ClauseLhs.Input2 = null;

                        editorEntry.SearchClause.ClauseLhs.Input1 = null;
                        editorEntry.SearchClause.ClauseLhs.Input2 = null;
                        editorEntry.SearchClause.ClauseLhs.SearchDefinitionId = Guid.Empty;
                        editorEntry.SearchClause.ClauseLhs.TemplateTagId = Guid.Empty;

                        break;
                    // Template clauses keep Input1 and TemplateTagId but drop Input2 and the
                    // referenced search id.
                    case EFunction.ETemplate:
                        // Not used..default of "true" will suffice
                        SearchDefinitionCopy.SearchClauses[index].Value = true;

                        // Null out uneccessary vars.
                        SearchDefinitionCopy.SearchClauses[index].ClauseLhs.Input2 = null;

                        editorEntry.SearchClause.ClauseLhs.Input2 = null;
                        editorEntry.SearchClause.ClauseLhs.SearchDefinitionId = Guid.Empty;
                        break;
                    // Search clauses keep only SearchDefinitionId; both inputs and the template
                    // tag are cleared.
                    case EFunction.ESearch:
                        // Not used..default of "true" will suffice
                        SearchDefinitionCopy.SearchClauses[index].Value = true;

                        // Null out uneccessary vars.
                        SearchDefinitionCopy.SearchClauses[index].ClauseLhs.Input1 = null;
                        SearchDefinitionCopy.SearchClauses[index].ClauseLhs.Input2 = null;

                        editorEntry.SearchClause.ClauseLhs.Input1 = null;
                        editorEntry.SearchClause.ClauseLhs.Input2 = null;
                        editorEntry.SearchClause.ClauseLhs.TemplateTagId = Guid.Empty;
                        break;
                    case EFunction.ESeries:
                        // Update the copy.
                        float valueFloat;
                        // The TryParse result is not checked: unparsable text stores 0, because
                        // TryParse sets its out value to 0 on failure.
                        float.TryParse(editorEntry.Value, out valueFloat);
                        SearchDefinitionCopy.SearchClauses[index].Value = valueFloat;

                        // Null out unnecessary vars.
                        SearchDefinitionCopy.SearchClauses[index].ClauseLhs.Input1 = null;
                        SearchDefinitionCopy.SearchClauses[index].ClauseLhs.Input2 = null;

                        editorEntry.SearchClause.ClauseLhs.Input1 = null;
                        editorEntry.SearchClause.ClauseLhs.Input2 = null;
                        editorEntry.SearchClause.ClauseLhs.TemplateTagId = Guid.Empty;
                        break;
                    // Value clauses keep Input1 and drop Input2 and both ids.
                    case EFunction.EValue:
                        // Update the copy.
                        float temp;
                        float.TryParse(editorEntry.Value, out temp);
                        SearchDefinitionCopy.SearchClauses[index].Value = temp;

                        // Null out uneccessary vars.
                        SearchDefinitionCopy.SearchClauses[index].ClauseLhs.Input2 = null;

                        editorEntry.SearchClause.ClauseLhs.Input2 = null;
                        editorEntry.SearchClause.ClauseLhs.SearchDefinitionId = Guid.Empty;
                        editorEntry.SearchClause.ClauseLhs.TemplateTagId = Guid.Empty;
                        break;
                    // Change-type functions keep both inputs; only the two ids on the entry's
                    // clause are cleared.
                    case EFunction.EIncrease: // fallthrough on purpose
                    case EFunction.EDecrease:
                    case EFunction.EChange:
                    case EFunction.EPercIncrease:
                    case EFunction.EPercDecrease:
                    case EFunction.EPercChange:
                        float value;
                        float.TryParse(editorEntry.Value, out value);
                        SearchDefinitionCopy.SearchClauses[index].Value = value;

                        // Null out uneccessary vars.
                        editorEntry.SearchClause.ClauseLhs.SearchDefinitionId = Guid.Empty;
                        editorEntry.SearchClause.ClauseLhs.TemplateTagId = Guid.Empty;
                        break;
                    default:
                        throw new Exception(
                            string.Format("Need to handle {0} function type explicitly.",
                                          editorEntry.SearchClause.ClauseLhs.Function));
                }
                index++;
            }

            AdjustAlgoIndices();
        }

        /// <summary>
        /// Finds each distinct algorithm id in the copy's (algorithm id, field index) pairs and
        /// sorts that id's field indices. It then reports every gap to
        /// SearchDefinitionCopy.AdjustAlgoIndices, passing the number of fields seen before the gap
        /// and the gap's size. Example for fields 0, 2, 5: 0 follows the start value -1, so no call
        /// is made; 2 gives a call with offset 1 and size 1; 5 gives a call with offset 2 and size
        /// 2.
        /// </summary>
        public void AdjustAlgoIndices()
        {
            var algoCodes = SearchDefinitionCopy.GetAlgoCodes(_advancedSearchConfig);
            var regroupedAlgos = new List<int>();
            foreach (var tuple in algoCodes)
            {
                var algoId = tuple.Item1;
                // regroupedAlgos stops a repeated algorithm id from being processed a second time.
                if (regroupedAlgos.Contains(algoId))
                {
                    continue;
                }

                var algoCodesForThisAlgoId = algoCodes.FindAll(x => x.Item1 == algoId);

                // First sort it numerically
                algoCodesForThisAlgoId.Sort((x, y) => x.Item2.CompareTo(y.Item2));
                var priorChunkEnd = -1;
                var offset = 0;
                foreach (var tup in algoCodesForThisAlgoId)
                {
                    var fieldId = tup.Item2;
                    // Gaps are measured on the original field indices, because priorChunkEnd takes
                    // fieldId and not an adjusted value. A first field of 3 gives offset 0 and
                    // size 3.
                    if (fieldId - priorChunkEnd > 1)
                    {
                        SearchDefinitionCopy.AdjustAlgoIndices(algoId, offset, fieldId - priorChunkEnd - 1);
                    }
                    priorChunkEnd = fieldId;

                    offset++;
                }

                regroupedAlgos.Add(algoId);
            }
        }

        /// <summary>
        /// Combines the cached flags from the indexer, a fresh all-real-time check, and each row's
        /// own AnyErrors result.
        /// </summary>
        public bool IsConfigurationValid()
        {
            if (_searchNameError || _numEntriesError)
            {
                return false;
            }
            var allRealTimeClauses = true;
            foreach (var searchEditorEntry in SearchEditorEntries)
            {
                if (searchEditorEntry.SearchClause.ClauseLhs.Function != EFunction.ERealTime)
                {
                    allRealTimeClauses = false;
                    break;
                }
            }
            // SearchEditorEntries is announced only when the all-real-time state changes. This
            // makes bindings query the indexer again and show or clear its message.
            if (_allRealTimeClausesError != allRealTimeClauses)
            {
                _allRealTimeClausesError = allRealTimeClauses;
                OnPropertyChanged("SearchEditorEntries");
            }

            return _allRealTimeClausesError != true && SearchEditorEntries.All(searchEditorEntry => !searchEditorEntry.AnyErrors());
        }

        public void OnClose()
        {

        }

        /// <summary>
        /// Inserts a blank clause (EInvalid function, equal operator, value 0) at the given row in
        /// both the entry list and the copy. The clause takes the nest level of the row now at that
        /// index, or 0 when inserting past the end.
        /// </summary>
        public void InsertSearchClause(int index)
        {

            // 1. Create a new domain object
            var baseIndex = SearchEditorEntries.ElementAtOrDefault(index);
            var currentNest = baseIndex == null ? 0 : baseIndex.SearchClause.NestedLevel;
            var caddyList = index == 0 ? new List<string>(){""} : new List<string>{"AND","OR"};
            var searchAndOr = index == 0 ? EBoolAction.ESearchNa : EBoolAction.ESearchAnd;
            var searchClause = new SearchClause(currentNest, searchAndOr, new ClauseLhs(EFunction.EInvalid, null, null), EOperator.EEqualTo, 0.0F);

            var nestingText = GetNestingText(currentNest, currentNest);

            SearchEditorEntries.Insert(index, new SearchEditorEntry(this, _advancedSearchConfig, ReviewConfig, searchClause, nestingText, caddyList, SearchDefinitionCopy));
            SearchDefinitionCopy.SearchClauses.Insert(index, searchClause);

            // A clause inserted at the top becomes the new first row. The old first row, now at
            // position 1, gains the AND/OR choices and defaults to AND.
            if (index == 0 && SearchEditorEntries.Count > 1)
            {
                SearchEditorEntries[1].AndOrList = new List<string>
                {
                    "AND",
                    "OR"
                };
                SearchEditorEntries[1].AndOr =
                    EnumHelper<EBoolAction>.GetDisplayName(EBoolAction.ESearchAnd);
            }

            UpdateAllSearchEditorFunctions();

            OnPropertyChanged("SearchEditorEntries");
        }

        /// <summary>
        /// Removes each selected row from both lists one at a time and recomputes the nesting text
        /// of the rows around each removal point before moving on. Each selection's index is looked
        /// up again because earlier removals shift positions.
        /// </summary>
        public void DeleteSelectedClauses(IList<SearchEditorEntry> searchEditorSelections)
        {
           var deleteFirstSearchEditor = false;

            foreach (var searchEditorSelection in searchEditorSelections)
            {
               
                var index = SearchEditorEntries.IndexOf(searchEditorSelection);
                if (index == 0)
                {
                    deleteFirstSearchEditor = true;
                }
                // We don't want to concatenate nesting when deleting a nested clause so check if we are deleting from the bottom.
                // example: Deleting ( Search 3 ) from Search 1, ( Search 2, Search 3, Search 4 ) OR ( Search 5, Search 6, Search 7 )
                //          In this case, we do NOT want to combine Search 4 and Search 5
                if (index != SearchEditorEntries.Count - 1 &&
                    searchEditorSelection.SearchClause.NestedLevel < SearchEditorEntries[index + 1].SearchClause.NestedLevel)
                {
                    // Remove any empty nesting from the next item in the list
                    SearchEditorEntries[index + 1].SearchClause.NestedLevel =
                        searchEditorSelection.SearchClause.NestedLevel;
                }

                SearchEditorEntries.Remove(searchEditorSelection);
                SearchDefinitionCopy.SearchClauses.Remove(searchEditorSelection.SearchClause);

                // Update nesting for this line
                var currentNest = index > SearchEditorEntries.Count - 1
                                      ? 0
                                      : SearchEditorEntries[index].SearchClause.NestedLevel;
                var nextNest = index + 1 > SearchEditorEntries.Count - 1 ? 0 : SearchEditorEntries[index + 1].SearchClause.NestedLevel;
                if (index < SearchEditorEntries.Count)
                {
                    SearchEditorEntries[index].NestingText = GetNestingText(currentNest, nextNest);
                }

                // Update nesting for the line above it (if it exists)
                if (index > 0)
                {
                    nextNest = currentNest;
                    currentNest = SearchEditorEntries[index - 1].SearchClause.NestedLevel;
                    SearchEditorEntries[index - 1].NestingText = GetNestingText(currentNest, nextNest);
                }

                // Update the first searchEditor entry
                if (deleteFirstSearchEditor && SearchEditorEntries.Count > 0)
                {
                    SearchEditorEntries[0].AndOrList = new List<string>
                    {
                        ""
                    };
                    SearchEditorEntries[0].AndOr = EnumHelper<EBoolAction>.GetDisplayName(EBoolAction.ESearchNa);
                }
            }

            UpdateAllSearchClauseDropdowns();
            UpdateAllSearchEditorFunctions();

            OnPropertyChanged("SearchEditorEntries");
        }

        /// <summary>
        /// Lowers by one the level of every selected row except the topmost, then refreshes nesting
        /// text for the selected rows only. Example: selected levels 0, 1, 1 become 0, 0, 0.
        /// </summary>
        public void UngroupSelectedClauses(IList<SearchEditorEntry> searchEditorSelections)
        {
            // Decrement by 1 the nestLevel of every selected item after the first
            var indexes = GetSortedIndexes(searchEditorSelections);
            foreach (var index in indexes)
            {
                // Don't do anything to the first Search Editor - it has nothing above so no border should show
                if (index == indexes[0])
                {
                    continue;
                }
                SearchEditorEntries[index].SearchClause.NestedLevel--;
            }

            // Update nesting text of all UI elements on each iteration.
            for (int i = 0; i < searchEditorSelections.Count; i++)
            {
                var currentNest = searchEditorSelections[i].SearchClause.NestedLevel;
                var index = SearchEditorEntries.IndexOf(searchEditorSelections[i]);
                var nextNest = index + 1 > SearchEditorEntries.Count - 1 ? 0 : SearchEditorEntries[index + 1].SearchClause.NestedLevel;
                searchEditorSelections[i].NestingText = GetNestingText(currentNest, nextNest);
            }
        }

        /// <summary>
        /// Raises by one the level of every selected row after the topmost, provided all three
        /// checks below pass; each failing check logs a warning and returns without changes. At
        /// least two selections are needed because indexes[1] is read. Example: selected levels 0,
        /// 0, 0 become 0, 1, 1.
        /// </summary>
        public void GroupSelectedClauses(IList<SearchEditorEntry> searchEditorSelections)
        {
            // Increment the nestLevel for the first item to the end (unless there is lower nesting in between the selection)
            var indexes = GetSortedIndexes(searchEditorSelections);

            var nestLevelOriginalIndexO = SearchEditorEntries[indexes.First()].SearchClause.NestedLevel;
            var nestLevelNormalizedIndexN = SearchEditorEntries[indexes.Last()].SearchClause.NestedLevel;
            var selectionEndIndex = indexes.Last();
            var nestLevelExternalToSelectionEnd = selectionEndIndex < SearchEditorEntries.Count - 1
                                                      ? SearchEditorEntries[selectionEndIndex + 1].SearchClause.NestedLevel
                                                      : 0;

            // Check for a special case that should be allowed: Regroup of existing group
            // If the nesting is greater in between the selection start and end
            if (SearchEditorEntries[indexes[1]].SearchClause.NestedLevel > nestLevelOriginalIndexO &&
                nestLevelNormalizedIndexN < nestLevelExternalToSelectionEnd)
            {
                var partialLowerGroup = false;
                foreach (var index in indexes)
                {
                    if (index != indexes[0] && SearchEditorEntries[index].SearchClause.NestedLevel == nestLevelOriginalIndexO)
                    {
                        partialLowerGroup = true;
                        break;
                    }
                }

                if (!partialLowerGroup)
                {
                    GarrezoLogger.Warning("Regrouping an existing group is not permitted");
                    return;
                }
            }

            // Are we trying to group a partial group?  Not allowed...
            foreach (var index in indexes)
            {
                if (index != indexes[0] &&
                    SearchEditorEntries[index].SearchClause.NestedLevel < nestLevelOriginalIndexO)
                {
                    GarrezoLogger.Warning("Grouping cannot partially include an existing group");
                    return;
                }
            }

            // Are we trying to group only part of a group that continues below the selection?  Not allowed...
            // Compare the selection with the nest level of the entry right below it
            if (indexes.Last() != SearchEditorEntries.Count - 1)
            {
                var nestLevelBelowSelection = SearchEditorEntries[indexes.Last() + 1].SearchClause.NestedLevel;
                foreach (var index in indexes)
                {
                    if (index != indexes[0] &&
                        SearchEditorEntries[index].SearchClause.NestedLevel < nestLevelBelowSelection)
                    {
                        GarrezoLogger.Warning("Grouping cannot partially include an existing group");
                        return;
                    }
                }
            }

            // Perform the action: Only increment the padding for each Selector UI (not the first one - it doesn't show the padding) that follows the first selector
            foreach (var index in indexes)
            {
                if (index != indexes[0])
                {
                    SearchEditorEntries[index].SearchClause.NestedLevel++;
                }
            }

            // Update nesting text of all UI elements on each iteration.
            foreach (var index in indexes)
            {
                var currentNest = SearchEditorEntries[index].SearchClause.NestedLevel;
                var nextNest = index + 1 > SearchEditorEntries.Count - 1 ? 0 : SearchEditorEntries[index + 1].SearchClause.NestedLevel;
                SearchEditorEntries[index].NestingText = GetNestingText(currentNest, nextNest);
            }
        }

        /// <summary>
        /// Returns true when the sorted indices skip a position. For example 2, 3, 5 fails at 5
        /// because 4 was expected, while 2, 3, 4 returns false.
        /// </summary>
        public bool IsSelectionFragmented(IList<SearchEditorEntry> searchEditorSelections)
        {
            // Gets the location index of the first item selected
            var indexes = GetSortedIndexes(searchEditorSelections);

            // Go through the selection and if any index is not encountered we know it is fragmented.
            var currentIndex = indexes[0] - 1;
            foreach (var index in indexes)
            {
                if (index != currentIndex + 1)
                {
                    return true;
                }
                currentIndex = index;
            }

            return false;
        }

        /// <summary>
        /// Maps each selection to its row position and sorts ascending; a selection not in
        /// SearchEditorEntries maps to -1 and sorts first.
        /// </summary>
        public List<int> GetSortedIndexes(IList<SearchEditorEntry> searchEditorSelections)
        {
            List<int> indexes = (from searchEditorSelection in searchEditorSelections
                                 select SearchEditorEntries.IndexOf(searchEditorSelection)).ToList();

            indexes.Sort();
            return indexes;
        }

        /// <summary>
        /// True when the selection matches exactly one existing group. That means contiguous rows,
        /// every row after the first deeper than the first, the row below the selection shallower
        /// than the last (0 past the end), and the last row at least one level deeper than the
        /// first. Example: levels 0, 1, 1 followed by 0 pass; followed by 1 they fail.
        /// </summary>
        public bool IsSelectionGrouped(IList<SearchEditorEntry> searchEditorSelections)
        {
            List<int> indexes = GetSortedIndexes(searchEditorSelections);
            var nestLevelUnderHighlight = SearchEditorEntries[indexes.First()].SearchClause.NestedLevel;

            // Check that all the highlights ae contiguous and nest at the correct level.
            int lastIndex = 0;
            foreach (var index in indexes)
            {
                if (index == indexes[0])
                {
                    lastIndex = index;
                    continue;
                }

                if (lastIndex != index - 1)
                {
                    return false;
                }
                if (SearchEditorEntries[index].SearchClause.NestedLevel <= nestLevelUnderHighlight)
                {
                    return false;
                }

                lastIndex = index;
            }

            // Check that the next item after the highlight is not leaving a dangling nest level
            var nestLevelUnderLastHighlight = SearchEditorEntries[indexes.Last()].SearchClause.NestedLevel;
            var lastHighlightIndex = indexes.Last();
            var nmestLevelBelowLastHighlight = lastHighlightIndex < SearchEditorEntries.Count - 1 ? SearchEditorEntries[lastHighlightIndex + 1].SearchClause.NestedLevel : 0;
            if (nmestLevelBelowLastHighlight >= nestLevelUnderLastHighlight)
            {
                return false;
            }

            // This is an edge case, make sure the number of highlighted items nest evenly with the last one
            if (SearchEditorEntries[indexes.Last()].SearchClause.NestedLevel < nestLevelUnderHighlight + 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the edited copy, not the definition passed to the constructor.
        /// </summary>
        public SearchDefinition GetSearchDefinition()
        {
            return SearchDefinitionCopy;
        }

        /// <summary>
        /// Replaces the LHS on the row's clause. For search and template functions it also sets the
        /// clause value to true, since those functions take no value.
        /// </summary>
        public void UpdateClauseLhs(int insertIndex, ClauseLhs lhs)
        {
            // Assumption: A new clauseLeftHandSide is being passed in - we need to update both DefinitionCopy and Editor Items members
            SearchEditorEntry editorEntry = SearchEditorEntries.ElementAt(insertIndex);
            editorEntry.SearchClause.ClauseLhs = lhs;

            // Certain clauseLhs types do not require a value
            if (lhs.Function == EFunction.ESearch ||
                lhs.Function == EFunction.ETemplate)
            {
                editorEntry.SearchClause.Value = true;
            }

            // The updated clause lhs will be lost unless model is updated
            SearchEditorEntries.RemoveAt(insertIndex);
            SearchEditorEntries.Insert(insertIndex, editorEntry);
            
            // Need to pad the search definition copy to set for the new index - allows it to be mutable.
            if (insertIndex == SearchEditorEntries.Count - 1 &&
                !SearchDefinitionCopy.SearchClauses.Any(c => ReferenceEquals(c, editorEntry.SearchClause)))
            {
                SearchDefinitionCopy.SearchClauses.Add(editorEntry.SearchClause);
            }

            // Every row refreshes its tags and functions against the updated copy.
            UpdateAllSearchClauseDropdowns();
            UpdateAllSearchEditorFunctions();

            OnPropertyChanged("SearchEditorEntries");
        }

        public void UpdateAllSearchClauseDropdowns()
        {
            foreach (var editorEntry in SearchEditorEntries)
            {
                editorEntry.UpdateSearchTags(_advancedSearchConfig, ReviewConfig, SearchDefinitionCopy);
            }
        }

        private void UpdateAllSearchEditorFunctions()
        {
            foreach (var editorEntry in SearchEditorEntries)
            {
                editorEntry.UpdateFunctions(this.SearchDefinitionCopy);
            }
        }

        #endregion
        #region IDataErrorInfo Interface

        public string Error
        {
            get { return null; }
        }

        /// <summary>
        /// Bindings call this for each property. Only "SearchName" and "SearchEditorEntries" can
        /// return a message, and each check also updates its matching error flag.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                return IsValid(propertyName);
            }
        }

        /// <summary>
        /// Only the name is checked here; entry-count and row errors are not.
        /// </summary>
        public bool IsValid()
        {
            return string.IsNullOrEmpty(IsValid("SearchName"));
        }

        /// <summary>
        /// Returns an error message or null, setting _searchNameError or _numEntriesError along the
        /// way.
        /// </summary>
        private string IsValid(string propertyName)
        {
            string msg = null;
            switch (propertyName)
            {
                case "SearchName":
                    {
                        _searchNameError = false;

                        // Case 1: Ensure the search name is not blank.
                        if (string.IsNullOrWhiteSpace(SearchName))
                        {
                            _searchNameError = true;
                            msg = "Name is required";
                            break;
                        }

                        // Case 2: Test that the names do not compare to any previously defined SearchDefinition names for same species. Species is guaranteed to be assigned a value by the UI.
                        foreach (SearchDefinition value in _advancedSearchConfig.GetSearchDefinitions())
                        {
                            if (string.Equals(value.Name, SearchName, StringComparison.InvariantCultureIgnoreCase) &&
                                value.Species == SearchDefinitionCopy.Species &&
                                value.Id != SearchDefinitionCopy.Id) //Note: Dont compare with self
                            {
                                _searchNameError = true;
                                msg = "Duplicate Search Name";
                                break;
                            }
                        }
                    }
                    break;
                case "SearchEditorEntries":
                    {
                        // An empty list sets _numEntriesError. The all-real-time message comes
                        // from the flag kept by IsConfigurationValid and does not set
                        // _numEntriesError.
                        _numEntriesError = false;
                        // Case 1: Ensure there is atleast one search clause.
                        if (SearchEditorEntries.Count < 1)
                        {
                            msg = "One or more Search Clauses are required";
                            _numEntriesError = true;
                            break;
                        }
                        // Case 2: Ensure there is atleast one search clause that is not a RealTime clause.
                        if (_allRealTimeClausesError)
                        {
                            msg = "Atleast one clause should be a non-realtime clause";
                        }
                    }
                    break;
            }

            return msg;
        }

        #endregion
    }
}
