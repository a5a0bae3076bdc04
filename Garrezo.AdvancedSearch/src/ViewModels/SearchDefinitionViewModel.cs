/*
 * Builds the row list for the selected search definition by wrapping each of its clauses, in
 * order, in a SearchDefinitionEntryViewModel. Each row's parentheses come from comparing its
 * clause's NestedLevel with the next clause's. Setting SelectedSearch does not rebuild the list,
 * so callers must call UpdateFromModel afterwards. Two helpers turn a pair of nesting levels into
 * runs of bracket characters.
 */
namespace Garrezo.AdvancedSearch.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;

    using Garrezo.AdvancedSearch.Models.Configuration;
    using Garrezo.AdvancedSearch.Models.DomainModel;

    public class SearchDefinitionViewModel : ObservableCollection<SearchDefinitionEntryViewModel>
    {
        private readonly IReviewConfig _reviewConfig;

        public ISearchConfig AdvSearchModel { get; private set; }

        /// <summary>
        /// Guid.Empty means nothing is selected, and UpdateFromModel then leaves the list empty.
        /// </summary>
        public Guid SelectedSearch { get; set; }

        public SearchDefinitionViewModel(ISearchConfig model, IReviewConfig reviewConfig)
        {
            AdvSearchModel = model;
            _reviewConfig = reviewConfig;
            // Defaults to the first stored definition; when there are none the selection stays
            // empty.
            SelectedSearch = Guid.Empty;
            IList<SearchDefinition> searchDefinitions = AdvSearchModel.GetSearchDefinitions();
            if (searchDefinitions.Count > 0)
            {
                SelectedSearch = searchDefinitions[0].Id;
            }

            UpdateFromModel();
        }

        public void UpdateFromModel()
        {
            // Clearing before the early returns means an empty or unknown selection leaves no
            // stale rows behind.
            Clear();

            if (SelectedSearch == Guid.Empty)
            {
                return;
            }

            SearchDefinition searchDef = AdvSearchModel.GetSearchDefinition(SelectedSearch);
            if (searchDef == null)
            {
                return;
            }

            List<SearchClause> clauses = searchDef.SearchClauses;

            int i = 0;
            foreach (SearchClause clause in clauses)
            {
                var openParen = "";
                var closeParen = "";

                // Compare this level to the next level to determine our nesting
                int curLevel = clause.NestedLevel;
                var nextLevel = 0;
                // The last clause is compared with level 0, so it closes every group still open.
                // With levels 0,1,1,0 the first row gets "(" and the third ")"; a final clause at
                // level 2 gets "))".
                if (i < clauses.Count - 1)
                {
                    nextLevel = clauses[i + 1].NestedLevel;
                }

                // At most one of these two loops runs: a rise in level adds opening parentheses to
                // this row, and a fall adds closing ones.
                for (var j = 0; j < nextLevel - curLevel; j++)
                {
                    openParen += "(";
                }

                for (var j = 0; j < curLevel - nextLevel; j++)
                {
                    closeParen += ")";
                }

                var entry = new SearchDefinitionEntryViewModel(AdvSearchModel, _reviewConfig, clause, openParen, closeParen);

                Add(entry);

                i++;
            }
        }

        /// <summary>
        /// Emits one character per level shared with the next row, then one kind per level the next
        /// row rises, or another per level it falls. For levels 1 and 3 that is one shared
        /// character and two rising ones.
        /// </summary>
        public string GetNestingText(int currentNest, int nextNest)
        {
            var nestingStr = "";
            for (var i = 0; i < Math.Min(currentNest, nextNest); i++)
            {
                nestingStr += string.Format("{0}", '\u23a2'.ToString(CultureInfo.InvariantCulture));
            }

            for (var i = 0; i < nextNest - currentNest; i++)
            {
                nestingStr += string.Format("{0}", '\u23a1'.ToString(CultureInfo.InvariantCulture));
            }

            for (var i = 0; i < currentNest - nextNest; i++)
            {
                nestingStr += string.Format("{0}", '\u23a3'.ToString(CultureInfo.InvariantCulture));
            }

            return nestingStr;
        }

        /// <summary>
        /// Same counts as GetNestingText with different characters, but the falling run comes
        /// before the rising one. Only one of those two runs can be non-empty.
        /// </summary>
        public string GetNestingCloseText(int currentNest, int nextNest)
        {
            var closeNestingStr = "";
            for (var i = 0; i < Math.Min(currentNest, nextNest); i++)
            {
                closeNestingStr += string.Format("{0}", '\u23a5'.ToString(CultureInfo.InvariantCulture));
            }

            for (var i = 0; i < currentNest - nextNest; i++)
            {
                closeNestingStr += string.Format("{0}", '\u23a6'.ToString(CultureInfo.InvariantCulture));
            }

            for (var i = 0; i < nextNest - currentNest; i++)
            {
                closeNestingStr += string.Format("{0}", '\u23a4'.ToString(CultureInfo.InvariantCulture));
            }

            return closeNestingStr;
        }
    }
}
