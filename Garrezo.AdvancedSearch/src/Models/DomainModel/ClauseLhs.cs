/*
 * Models the left-hand side of a search condition. It holds a function code and up to two
 * algorithm/parameter inputs, or, for the search, series and template functions, a reference to
 * another search definition or a template tag. Data-contract serialization round-trips the marked
 * properties, and OnDeserializing first restores the constructor defaults for members the stream
 * lacks. The algo-code methods report which algorithm instances the clause reads,
 * AdjustAlgoIndices renumbers those references when instances shift, and GetDisplayString builds
 * user-facing text from the review and search configuration. Equality compares every field, and
 * DeepClone copies the inputs so a clone can be edited on its own.
 */
using Garrezo.AdvancedSearch.Helpers;
using Garrezo.AdvancedSearch.Models.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    /// <summary>
    /// Only the properties marked DataMember are serialized, and no constructor runs when an
    /// instance is read back.
    /// </summary>
    [DataContract]
    public class ClauseLhs
    {
        #region Members

        [DataMember]
        public EFunction Function { get; set; }
        [DataMember]
        public ClauseLhsInput Input1 { get; set; }
        [DataMember]
        public ClauseLhsInput Input2 { get; set; }
        /// <summary>
        /// Read here only for the Search and Series functions, to find the referenced search
        /// definition.
        /// </summary>
        [DataMember]
        public Guid SearchDefinitionId { get; set; }
        [DataMember]
        public Guid TemplateTagId { get; set; }
        /// <summary>
        /// Defaults to 1 in both the short constructor and deserialization, and is shown as the
        /// second argument of Series(...).
        /// </summary>
        [DataMember]
        public int CycleInterval { get; set; }
        /// <summary>
        /// Defaults to 0 and is shown in the Search(cyc...) display text.
        /// </summary>
        [DataMember]
        public int SearchOffset { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Builds a plain input-based clause with no search definition or template tag, cycle
        /// interval 1 and offset 0.
        /// </summary>
        public ClauseLhs(EFunction function, ClauseLhsInput input1, ClauseLhsInput input2)
            :this(function, input1, input2, Guid.Empty, Guid.Empty, 1, 0)
        {
        }

        public ClauseLhs(EFunction function, ClauseLhsInput input1, ClauseLhsInput input2, Guid searchDefinitionId, Guid templateTagId, int cycleInterval, int searchOffset)
        {
            Function = function;
            Input1 = input1;
            Input2 = input2;
            SearchDefinitionId = searchDefinitionId;
            TemplateTagId = templateTagId;
            CycleInterval = cycleInterval;
            SearchOffset = searchOffset;
        }

        /// <summary>
        /// DataContractSerializer creates the object without calling a constructor, so this runs
        /// first and sets the same defaults as the short constructor. Members present in the stream
        /// then overwrite them, and data lacking these members keeps the defaults.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            TemplateTagId = Guid.Empty;
            SearchDefinitionId = Guid.Empty;
            CycleInterval = 1;
            SearchOffset = 0;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Assumes other is not null, which the public Equals checks. Inputs compare by value
        /// through ClauseLhsInput.Equals, and two null inputs count as equal.
        /// </summary>
        protected bool Equals(ClauseLhs other)
        {
            return Function == other.Function
                && SearchDefinitionId == other.SearchDefinitionId
                && TemplateTagId == other.TemplateTagId
                && CycleInterval == other.CycleInterval
                && SearchOffset == other.SearchOffset
                && (object.Equals(Input1, other.Input1) && object.Equals(Input2, other.Input2));
        }

        /// <summary>
        /// This function returns the list of algo ids and algo indexes involved in the clause
        /// each item of the list being a tuple of (algoId, algoIndex)
        /// </summary>
        /// <returns></returns>
        public List<Tuple<int, int>> GetActiveAlgoCodes(ISearchConfig searchConfig, SearchDefinition modifiedSearchDefinition = null)
        {
            // Search and Series clauses read whatever algorithms the referenced definition reads,
            // so the result comes from that definition's GetAlgoCodes instead of from the inputs.
            if (Function == EFunction.ESearch || Function == EFunction.ESeries)
            {
                // A definition being edited is used in place of the stored one when its Id
                // matches, so unsaved changes are reflected.
                return modifiedSearchDefinition != null && modifiedSearchDefinition.Id == SearchDefinitionId
                    ? modifiedSearchDefinition.GetAlgoCodes(searchConfig)
                    : searchConfig.GetSearchDefinition(SearchDefinitionId).GetAlgoCodes(searchConfig);
            }

            var algoIndexLists = new List<Tuple<int, int>>();

            // Input2 is only considered when Input1 is set. Example: Input1 (5,0) and Input2 (5,0)
            // give [(5,0)], while Input2 (5,1) gives [(5,0),(5,1)] because the pairs differ by
            // index.
            if (Input1 != null)
            {
                algoIndexLists.Add(Tuple.Create(Input1.AlgoId, Input1.AlgoIndex));

                if (Input2 != null)
                {
                    if (Input2.AlgoId != Input1.AlgoId || Input2.AlgoIndex != Input1.AlgoIndex)
                        algoIndexLists.Add(Tuple.Create(Input2.AlgoId, Input2.AlgoIndex));
                }
            }

            return algoIndexLists;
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
            // Each input is checked on its own, so an Input2 above the gap moves even when
            // Input1 uses another algo or a lower index.
            if (Input1 != null && Input1.AlgoId == algoId && Input1.AlgoIndex > adjustedAlgoIndex)
            {
                // Example: algoId 7, adjustedAlgoIndex 1 and correction 1 move an input at (7,3)
                // to (7,2), while (7,1) and (7,0) stay, since only indexes strictly above the
                // adjusted one shift.
                Input1.AlgoIndex -= correction;
            }

            if (Input2 != null && Input2.AlgoId == algoId && Input2.AlgoIndex > adjustedAlgoIndex)
            {
                Input2.AlgoIndex -= correction;
            }
        }

        /// <summary>
        /// Unlike GetActiveAlgoCodes, this ignores algo indexes and Search/Series references. Two
        /// inputs on the same algo id at different indexes give a single id, and Input2 is ignored
        /// when Input1 is null.
        /// </summary>
        public List<int> GetActiveUniqueAlgoCodes()
        {
            var algoCodes = new List<int>();

            if (Input1 != null)
            {
                algoCodes.Add(Input1.AlgoId);

                if (Input2 != null && Input2.AlgoId != Input1.AlgoId)
                    algoCodes.Add(Input2.AlgoId);
            }
            return algoCodes;
        }

        /// <summary>
        /// Shallow copy: the clone shares Input1 and Input2 with this instance, so editing an input
        /// through either one changes both.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        public ClauseLhs DeepClone()
        {
            // Starts from a shallow copy for the value fields, then replaces each input with its
            // own copy. A null input stays null, so the clone and the source never share an input.
            var clauseLhs = (ClauseLhs)MemberwiseClone();

            clauseLhs.Input1 = null;
            if (Input1 != null)
                clauseLhs.Input1 = Input1.Clone() as ClauseLhsInput;

            clauseLhs.Input2 = null;
            if (Input2 != null)
                clauseLhs.Input2 = Input2.Clone() as ClauseLhsInput;

            return clauseLhs;
        }
        #endregion

        #region Virtual 
        /// <summary>
        /// The exact-type check means an instance of a derived type never equals a base instance,
        /// which keeps Equals symmetric.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ClauseLhs)obj);
        }

        public override int GetHashCode()
        {
            // Hashes only Function and the inputs. Instances that differ only in the reference,
            // interval or offset fields collide, which stays consistent with Equals.
            return (((((int)Function * 397) ^ (Input1 != null ? Input1.GetHashCode() : 0)) * 397) ^ (Input2 != null ? Input2.GetHashCode() : 0));
        }

        /// <summary>
        /// Builds the operand text first, then picks the format by Function. Lookups in
        /// LoadedAlgorithmInfosDictionary use the inputs' algo and parameter ids, so those ids must
        /// be loaded in reviewConfig.
        /// </summary>
        public string GetDisplayString(ISearchConfig searchConfig, IReviewConfig reviewConfig, bool addAlgo = false)
        {
            var showAlgoName = addAlgo;

            var useFunctionalSyntax = true;


            var algo1String = string.Empty;
            var algo2String = string.Empty;
            var paramString = string.Empty;
            var lhsString = string.Empty;
            var rhsString = string.Empty;

            // Initialize string with empty values
            algo1String = string.Empty;
            algo2String = string.Empty;

            // If alg name is to be shown then fetch it.
            if (showAlgoName)
            {
                // With addAlgo, each input's parameter name is prefixed by its algo's abbreviated
                // name and a colon.
                if (Input1 != null)
                    algo1String = reviewConfig.LoadedAlgorithmInfosDictionary[Input1.AlgoId].AbbreviatedName + ":";

                if (Input2 != null)
                    algo2String = reviewConfig.LoadedAlgorithmInfosDictionary[Input2.AlgoId].AbbreviatedName + ":";
            }

            if (Input1 != null)
            {
                // Fetch Lhs strings.
                paramString = EnumHelper<ERange>.GetDisplayShortName(Input1.Range) + Input1.RangeOffset.ToString(CultureInfo.InvariantCulture);

                // A negative ParamId leaves the left-hand text empty, while paramString is still
                // built for the Template case to use on its own.
                if (Input1.ParamId >= 0)
                {
                    lhsString = string.Concat(
                        algo1String,
                        reviewConfig.LoadedAlgorithmInfosDictionary[Input1.AlgoId].ParameterDictionary[Input1.ParamId].AbbreviatedName,
                        paramString);
                }
            }


            // Fetch string for Rhs.
            if (Input2 != null)
            {
                // The right-hand text has no ParamId check. It is built from the optional algo
                // prefix, the parameter abbreviation, the range short name, then the offset in
                // invariant culture so the digits never depend on the user's locale.
                rhsString = string.Concat(
                    algo2String,
                    reviewConfig.LoadedAlgorithmInfosDictionary[Input2.AlgoId].ParameterDictionary[Input2.ParamId].AbbreviatedName,
                    EnumHelper<ERange>.GetDisplayShortName(Input2.Range),
                    Input2.RangeOffset.ToString(CultureInfo.InvariantCulture)
                    );
            }

            switch (Function)
            {
                // Invalid and last-row clauses have nothing to show yet, so they display a prompt
                // instead.
                case EFunction.EInvalid:
                case EFunction.ELastRow:
                    return "Click here to define a new Condition";
                case EFunction.EChange:
                    return useFunctionalSyntax ? "Change(" + lhsString + ", " + rhsString + ")" : "|" + rhsString + " - " + lhsString + "|";
                case EFunction.EDecrease:
                    return useFunctionalSyntax ? "Decrease(" + lhsString + ", " + rhsString + ")" : lhsString + " - " + rhsString;
                case EFunction.EIncrease:
                    return useFunctionalSyntax ? "Increase(" + lhsString + ", " + rhsString + ")" : rhsString + " - " + lhsString;
                case EFunction.EPercChange:
                    return useFunctionalSyntax ? "%Change(" + lhsString + ", " + rhsString + ")" : "(|" + rhsString + " - " + lhsString + "|)/" + lhsString + " * 100";
                case EFunction.EPercDecrease:
                    return useFunctionalSyntax ? "%Decrease(" + lhsString + ", " + rhsString + ")" : "(" + lhsString + " - " + rhsString + ")/" + lhsString + " * 100";
                case EFunction.EPercIncrease:
                    return useFunctionalSyntax ? "%Increase(" + lhsString + ", " + rhsString + ")" : "(" + rhsString + " - " + lhsString + ")/" + lhsString + " * 100";
                case EFunction.ERealTime:
                    return "RealTime()";
                case EFunction.ESearch:
                    return "Search(cyc" + SearchOffset.ToString(CultureInfo.InvariantCulture) + ")";
                case EFunction.ETemplate:
                    // Template shows only Input1's range short name and offset, with no parameter
                    // name; the text is empty inside the brackets when Input1 is null.
                    return "Template" + "(" + paramString + ")";
                case EFunction.ESeries:
                    // Looks up the referenced definition by SearchDefinitionId to show its name
                    // next to the cycle interval.
                    var searchDefName = searchConfig.GetSearchDefinition(SearchDefinitionId).Name;
                    var intervalString = CycleInterval.ToString();
                    return "Series(" + searchDefName + ", " + intervalString + ")";
                case EFunction.EValue:
                    return useFunctionalSyntax ? "Value(" + lhsString + ")" : rhsString;
                // Any other function value yields an empty string.
                default:
                    return string.Empty;
            }
        }
        #endregion
    }
}
