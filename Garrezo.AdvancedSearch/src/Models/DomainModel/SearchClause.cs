using Garrezo.AdvancedSearch.Helpers;
using Garrezo.AdvancedSearch.Models.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    /// <summary>
    /// Serialized with DataContract. Value is an object holding either a float or a bool, depending
    /// on which constructor was used.
    /// </summary>
    [DataContract]
    public class SearchClause
    {
        #region Constructor

        public SearchClause(int nestedLevel, EBoolAction boolAction, ClauseLhs clauseLhs, EOperator relOperator, float value)
        {
            NestedLevel = nestedLevel;
            EboolAction = boolAction;
            ClauseLhs = clauseLhs;
            Operator = relOperator;
            Value = value;
        }

        public SearchClause(int nestedLevel, EBoolAction boolAction, ClauseLhs clauseLhs, EOperator relOperator, bool value)
        {
            NestedLevel = nestedLevel;
            EboolAction = boolAction;
            ClauseLhs = clauseLhs;
            Operator = relOperator;
            Value = value;
        }

        #endregion

        #region Members
        [DataMember]
        public int NestedLevel { get; set; }
        [DataMember]
        public EBoolAction EboolAction { get; set; }
        [DataMember]
        public ClauseLhs ClauseLhs { get; set; }
        [DataMember]
        public EOperator Operator { get; set; }
        [DataMember]
        public object Value { get; set; }
        #endregion         

        #region Methods

        /// <summary>
        /// Value is compared through object.Equals, so a boxed float 1 and a boxed bool true never
        /// match.
        /// </summary>
        protected bool Equals(SearchClause other)
        {
            return (NestedLevel == other.NestedLevel)
                && (EboolAction == other.EboolAction) && object.Equals(ClauseLhs, other.ClauseLhs) && Operator == other.Operator && object.Equals(Value, other.Value);
        }

        /// <summary>
        /// This function extracts the AlgoIndexes and the Algocodes involved in the clause given the search config
        /// </summary>
        /// <param name="searchConfig"></param>
        /// Modified search definition is the one under the configuration window which we would like to use.
        /// the pre and the post clause functions could referer to the previous search and hence we can't
        /// assume that we have all the information that we need to calculate the algo codes
        /// <returns></returns>
        public List<Tuple<int, int>> GetAlgoCodes(ISearchConfig searchConfig, SearchDefinition modifiedSearchDefinition = null)
        {
            return ClauseLhs.GetActiveAlgoCodes(searchConfig, modifiedSearchDefinition);
        }

        /// <summary>
        /// This function adjusts the algorithm indexes in the clause based in the algo id and the corresponding adjusted algo index.
        /// The correction should also be provided for adjustment
        /// </summary>
        /// <param name="algoId"></param>
        /// <param name="adjustedAlgoIndex"></param>
        /// <param name="correction"></param>
        public void AdjustAlgoIndices(int algoId, int adjustedAlgoIndex, int correction)
        {
            ClauseLhs.AdjustAlgoIndices(algoId, adjustedAlgoIndex, correction);
        }
        public List<int> GetActiveUniqueAlgoCodes()
        {
            return ClauseLhs.GetActiveUniqueAlgoCodes();
        }

        /// <summary>
        /// Both Search and Series count as search-based and give back the definition id they refer
        /// to; every other function gives Guid.Empty.
        /// </summary>
        public bool IsClauseSearchBased(out Guid searchDefinitionId)
        {
            searchDefinitionId = Guid.Empty;

            if (EFunction.ESearch == ClauseLhs.Function)
            {
                searchDefinitionId = ClauseLhs.SearchDefinitionId;
                return true;
            }

            if (EFunction.ESeries == ClauseLhs.Function)
            {
                searchDefinitionId = ClauseLhs.SearchDefinitionId;
                return true;
            }

            return false;
        }

        public bool IsClauseTemplateBased(out int algoIndex)
        {
            // Reads Input1 without a null check, so a Template clause must have Input1 set.
            algoIndex = 0;
            if (EFunction.ETemplate == ClauseLhs.Function)
            {
                algoIndex = ClauseLhs.Input1.AlgoIndex;
                return true;
            }

            return false;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public SearchClause DeepClone()
        {
            // Deep in ClauseLhs only; Value is a boxed primitive, so sharing it is harmless.
            var cloneSearchClause = (SearchClause)MemberwiseClone();
            cloneSearchClause.ClauseLhs = ClauseLhs.DeepClone();

            return cloneSearchClause;
        }
        #endregion
        #region Virtual
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((SearchClause)obj);
        }

        public override int GetHashCode()
        {
            return (((((((NestedLevel * 397) ^ (int)EboolAction) * 397) ^ (ClauseLhs != null ? ClauseLhs.GetHashCode() : 0)) * 397) ^ (int)Operator) * 397) ^ (Value != null ? Value.GetHashCode() : 0);
        }

        public string GetDisplayString(ISearchConfig searchConfig, IReviewConfig reviewConfig)
        {
            // The parts are joined without spaces, so the operator's display name has to supply
            // any spacing.
            return ClauseLhs.GetDisplayString(searchConfig, reviewConfig) + EnumHelper<EOperator>.GetDisplayName(Operator) + GetValueString(searchConfig); 
        }

        /// <summary>
        /// This function returns either the plain string representation of the value or the actual cycle interval
        /// string in the case of Series and Template functions
        /// </summary>
        /// <returns></returns>
        public string GetValueString(ISearchConfig searchConfig)
        {
            switch (ClauseLhs.Function)
            {
                // Value holds seconds here and is converted to a float before it is formatted.
                case EFunction.ERealTime: // Value ==> seconds
                    return TimeHelper.GetRealTimeStringFromFloat(Convert.ToSingle(Value));
                case EFunction.ETemplate:
                    string templateName;
                    // An unknown TemplateTagId leaves templateName null, which is then returned.
                    DefaultTemplateDefinitions.GetInstance().TemplateDictionary.TryGetValue(ClauseLhs.TemplateTagId, out templateName);
                    return templateName;
                case EFunction.ESearch:
                    return searchConfig.GetSearchDefinition(ClauseLhs.SearchDefinitionId).Name;
                default:
                    // Value must not be null for any other function.
                    return Value.ToString();
            }
        }

        #endregion
    }
}
