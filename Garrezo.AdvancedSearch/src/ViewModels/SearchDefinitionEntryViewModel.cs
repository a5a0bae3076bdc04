/*
 * Turns one SearchClause into the display strings for one row of a search definition: its
 * connective, parentheses, function, inputs with their ranges, comparison, value and a tooltip of
 * algorithm codes. Each string is rebuilt from the clause every time it is read. ISearchConfig
 * resolves other search definitions by id, and IReviewConfig's loaded algorithm table turns
 * algorithm and parameter ids into abbreviated names. Only the parentheses come from outside; the
 * owning list fixes them at construction.
 */
namespace Garrezo.AdvancedSearch.ViewModels
{
    using System;

    using Garrezo.AdvancedSearch.Helpers;
    using Garrezo.AdvancedSearch.Infrastructure;
    using Garrezo.AdvancedSearch.Models.Configuration;
    using Garrezo.AdvancedSearch.Models.DomainModel;

    public class SearchDefinitionEntryViewModel : NotifyPropertyChanged
    {
        /// <summary>
        /// Supplies LoadedAlgorithmInfosDictionary, keyed by algorithm id, which Param1, Param2 and
        /// ToolTipString use to print abbreviated names.
        /// </summary>
        private readonly IReviewConfig _reviewConfig;

        public ISearchConfig AdvSearchModel { get; private set; }

        public SearchClause SearchClause { get; private set; }

        /// <summary>
        /// Display name of the clause's EboolAction, the connective that joins this clause to the
        /// one before it.
        /// </summary>
        public string AndOr
        {
            get { return EnumHelper<EBoolAction>.GetDisplayName(SearchClause.EboolAction); }
        }

        public string OpenParenthesis { get; private set; }

        public string Lhs
        {
            get { return null; }
        }

        public string Function
        {
            get { return EnumHelper<EFunction>.GetDisplayShortName(SearchClause.ClauseLhs.Function); }
        }

        /// <summary>
        /// The function is tested before Input1, so real-time and search clauses show nothing even
        /// when Input1 is set. A series clause shows the referenced search's name, a comma and
        /// space, then its cycle interval text.
        /// </summary>
        public string Param1
        {
            get
            {
                if (SearchClause.ClauseLhs.Function == EFunction.ERealTime)
                {
                    return null;
                }

                if (SearchClause.ClauseLhs.Function == EFunction.ESeries)
                {
                    return AdvSearchModel.GetSearchDefinition(SearchClause.ClauseLhs.SearchDefinitionId).Name + ", " + SearchClause.ClauseLhs.CycleInterval.ToString();
                }

                if (SearchClause.ClauseLhs.Function == EFunction.ESearch)
                {
                    return null;
                }

                if (SearchClause.ClauseLhs.Input1 == null)
                {
                    return null;
                }

                // An algorithm missing from the loaded table shows as "???" instead of failing the
                // lookup below.
                if (!_reviewConfig.LoadedAlgorithmInfosDictionary.ContainsKey(SearchClause.ClauseLhs.Input1.AlgoId))
                {
                    return "???";
                }

                return _reviewConfig.LoadedAlgorithmInfosDictionary[SearchClause.ClauseLhs.Input1.AlgoId].ParameterDictionary[SearchClause.ClauseLhs.Input1.ParamId].AbbreviatedName;
            }
        }

        /// <summary>
        /// True only for the six increase, decrease and change functions, absolute or percent,
        /// which take two inputs. This flag gates Comma, Param2 and Range2.
        /// </summary>
        private bool ShowParam2
        {
            get
            {
                switch (SearchClause.ClauseLhs.Function)
                {
                    case EFunction.EIncrease:
                    case EFunction.EDecrease:
                    case EFunction.EChange:
                    case EFunction.EPercIncrease:
                    case EFunction.EPercDecrease:
                    case EFunction.EPercChange:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public string Range1
        {
            get
            {
                // ESearch is checked before the Input1 null test, so a search clause still shows
                // the cycle range with its SearchOffset when it has no input.
                if (SearchClause.ClauseLhs.Function == EFunction.ESearch)
                {
                    return EnumHelper<ERange>.GetDisplayShortName(ERange.ECycle) + SearchClause.ClauseLhs.SearchOffset.ToString();
                }

                if (SearchClause.ClauseLhs.Input1 == null)
                {
                    return null;
                }

                if (SearchClause.ClauseLhs.Function == EFunction.ERealTime)
                {
                    return null;
                }

                // Range short name followed directly by the offset, so offset 2 gives the short
                // name then "2".
                return EnumHelper<ERange>.GetDisplayShortName(SearchClause.ClauseLhs.Input1.Range) + SearchClause.ClauseLhs.Input1.RangeOffset.ToString();
            }
        }

        public string Comma
        {
            get
            {
                if (!ShowParam2)
                {
                    return null;
                }

                return " , ";
            }
        }

        public string Param2
        {
            get
            {
                // Both conditions apply: a two-input function whose Input2 is still null shows no
                // second parameter.
                if (!ShowParam2 || SearchClause.ClauseLhs.Input2 == null)
                {
                    return null;
                }

                if (!_reviewConfig.LoadedAlgorithmInfosDictionary.ContainsKey(SearchClause.ClauseLhs.Input2.AlgoId))
                {
                    return "???";
                }

                return _reviewConfig.LoadedAlgorithmInfosDictionary[SearchClause.ClauseLhs.Input2.AlgoId].ParameterDictionary[SearchClause.ClauseLhs.Input2.ParamId].AbbreviatedName;
            }
        }

        public string Range2
        {
            get
            {
                if (!ShowParam2 || SearchClause.ClauseLhs.Input2 == null)
                {
                    return null;
                }

                return EnumHelper<ERange>.GetDisplayShortName(SearchClause.ClauseLhs.Input2.Range) + SearchClause.ClauseLhs.Input2.RangeOffset.ToString();
            }
        }

        public string Comparison
        {
            get { return EnumHelper<EOperator>.GetDisplayName(SearchClause.Operator); }
        }

        public string Value
        {
            get
            {
                switch (SearchClause.ClauseLhs.Function)
                {
                    case EFunction.ERealTime:
                    {
                        // The stored value is read as a float and formatted as real time.
                        return Helpers.TimeHelper.GetRealTimeStringFromFloat(Convert.ToSingle(SearchClause.Value));
                    }
                    case EFunction.ETemplate:
                    {
                        string tagName;
                        // TryGetValue leaves tagName null for an unknown tag id, so the cell is
                        // blank instead of throwing.
                        DefaultTemplateDefinitions.GetInstance().TemplateDictionary.TryGetValue(SearchClause.ClauseLhs.TemplateTagId, out tagName);
                        return tagName;
                    }
                    case EFunction.ESearch:
                    {
                            // For a search clause the value is the name of the referenced
                            // definition, resolved through SearchDefinitionId.
                            return AdvSearchModel.GetSearchDefinition(SearchClause.ClauseLhs.SearchDefinitionId).Name;
                    }
                    default:
                    {
                        return SearchClause.Value.ToString();
                    }
                }
            }
        }

        public string CloseParenthesis { get; private set; }

        /// <summary>
        /// Joins each pair from GetAlgoCodes as "abbreviated name:second item", separated by ", ".
        /// An id missing from the loaded table falls back to its number: with ids 7 and 9 and only
        /// 7 loaded, the result is "X:1, 9:2", where X is 7's abbreviated name. The result is an
        /// empty string when there are no pairs.
        /// </summary>
        public string ToolTipString
        {
            get
            {
                string tooltip = string.Empty;
                foreach (Tuple<int, int> algoId in SearchClause.GetAlgoCodes(AdvSearchModel, null))
                {
                    // Testing whether the text is still empty puts the separator before every pair
                    // except the first.
                    if (string.Empty != tooltip)
                    {
                        tooltip += ", ";
                    }

                    if (_reviewConfig.LoadedAlgorithmInfosDictionary.ContainsKey(algoId.Item1))
                    {
                        tooltip += _reviewConfig.LoadedAlgorithmInfosDictionary[algoId.Item1].AbbreviatedName + ":" + algoId.Item2;
                    }
                    else
                    {
                        tooltip += algoId.Item1 + ":" + algoId.Item2;
                    }
                }

                return tooltip;
            }
        }

        /// <summary>
        /// SearchDefinitionViewModel precomputes the parenthesis strings from nesting levels; the
        /// entry only stores what it is given.
        /// </summary>
        public SearchDefinitionEntryViewModel(ISearchConfig searchConfig, IReviewConfig reviewConfig, SearchClause searchClause, string openParenthesis, string closeParenthesis)
        {
            AdvSearchModel = searchConfig;
            _reviewConfig = reviewConfig;
            SearchClause = searchClause;
            OpenParenthesis = openParenthesis;
            CloseParenthesis = closeParenthesis;
        }
    }
}
