using Garrezo.AdvancedSearch.Helpers;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garrezo.AdvancedSearch.Models.Engine
{
	public class SearchHelper
	{
		/// <summary>
		/// Sentinel stored in the parameter arrays for a value that is not available. It is turned
		/// into NaN before any arithmetic, so every ordered comparison on it fails.
		/// </summary>
		public const float UnknownValue = 9.9999e15f;

		/// <summary>
		/// Evaluates every clause of the search against the prepared inputs, then combines the
		/// per-clause results by nesting level and AND/OR. searchInputs must have been built by
		/// GetSearchInputs for the same search, otherwise the lookups throw KeyNotFoundException.
		/// values receives the left-hand value of each clause except RealTime, Search, Template and
		/// Invalid, in clause order. If there are no clauses, the result is false and values is
		/// empty.
		/// </summary>
		public static bool CheckIfSearchConditionIsSatisfied(Search search, IDictionary<int, IDictionary<int, SearchInput>> searchInputs, float? logTimeInSecs, out IList<float> values)
		{
			var retVal = false;
			var searchDefinition = search.SearchDefinition;

			List<KeyValuePair<SearchClause, bool>> results = new List<KeyValuePair<SearchClause, bool>>();
			List<float> lhsValues = new List<float>();

			var primaryAlgoId = search.PrimaryChannel.AlgorithmId;
			foreach (var clause in searchDefinition.SearchClauses)
			{
				var evaluateClause = false;    // Hold if the search has satisfied the condition
				var lhsValueFloat = float.NaN; // Hold the float representation of LHS Variable
				float lhsCycleValue = float.NaN, lhsAvgValue = float.NaN;

				// Determine from the settings in the Clause LHS, the LHS value
				if (clause.ClauseLhs.Function != EFunction.ERealTime && clause.ClauseLhs.Function != EFunction.ESearch && clause.ClauseLhs.Function != EFunction.ESeries && clause.ClauseLhs.Function != EFunction.ETemplate && clause.ClauseLhs.Input1 != null && clause.ClauseLhs.Input1.ParamId >= 0)
				{
					var algoId = clause.ClauseLhs.Input1.AlgoId;
					var algoIndex = clause.ClauseLhs.Input1.AlgoIndex;

					switch (clause.ClauseLhs.Input1.Range)
					{
					case ERange.ECycle:
						lhsCycleValue = searchInputs[algoId][algoIndex].BeatDataDict[clause.ClauseLhs.Input1.RangeOffset][clause.ClauseLhs.Input1.ParamId];
						break;
					case ERange.ELogLineAvg:
						lhsCycleValue = searchInputs[algoId][algoIndex].AvgDataDict[clause.ClauseLhs.Input1.RangeOffset][clause.ClauseLhs.Input1.ParamId];
						break;
					case ERange.ELogLineSd:
						lhsCycleValue = searchInputs[algoId][algoIndex].StdDevDataDict[clause.ClauseLhs.Input1.RangeOffset][clause.ClauseLhs.Input1.ParamId];
						break;
					}

					// Exact float equality works here because the sentinel is stored as this same
					// float constant.
					if (lhsCycleValue == UnknownValue)
					{
						lhsCycleValue = float.NaN;
					}
				}

				// If the function requires 2 input values, fetch them
				if (clause.ClauseLhs.Input2 != null)
				{
					var algoId = clause.ClauseLhs.Input2.AlgoId;
					var algoIndex = clause.ClauseLhs.Input2.AlgoIndex;
					switch (clause.ClauseLhs.Input2.Range)
					{
					case ERange.ECycle:
						lhsAvgValue = searchInputs[algoId][algoIndex].BeatDataDict[clause.ClauseLhs.Input2.RangeOffset][clause.ClauseLhs.Input2.ParamId];
						break;
					case ERange.ELogLineAvg:
						lhsAvgValue = searchInputs[algoId][algoIndex].AvgDataDict[clause.ClauseLhs.Input2.RangeOffset][clause.ClauseLhs.Input2.ParamId];
						break;
					case ERange.ELogLineSd:
						lhsAvgValue = searchInputs[algoId][algoIndex].StdDevDataDict[clause.ClauseLhs.Input2.RangeOffset][clause.ClauseLhs.Input2.ParamId];
						break;
					}

					if (lhsAvgValue == UnknownValue)
					{
						lhsAvgValue = float.NaN;
					}
				}

				// Determine from the settings in the Clause LHS which function to apply to the LHS
				switch (clause.ClauseLhs.Function)
				{
				case EFunction.EChange:
					// Input1 is the reference value and Input2 the value compared with it. For
					// example, with cycle 80 and input2 100, Change gives 20, Decrease gives -20
					// and Increase gives 20.
					lhsValueFloat = Math.Abs(lhsAvgValue - lhsCycleValue);

					break;
				case EFunction.EDecrease:
					lhsValueFloat = lhsCycleValue - lhsAvgValue;

					break;
				case EFunction.EIncrease:
					lhsValueFloat = lhsAvgValue - lhsCycleValue;

					break;
				case EFunction.EPercChange:
					// With a zero reference value the result stays NaN, so the clause fails for
					// every operator. For example, cycle 80 and input2 100 give a %Change of 25.
					if (lhsCycleValue != 0)
					{
						lhsValueFloat = Math.Abs(lhsAvgValue - lhsCycleValue) / lhsCycleValue * 100;
					}

					break;
				case EFunction.EPercDecrease:
					if (lhsCycleValue != 0)
					{
						lhsValueFloat = ((lhsCycleValue - lhsAvgValue) / lhsCycleValue) * 100;
					}

					break;
				case EFunction.EPercIncrease:
					if (lhsCycleValue != 0)
					{
						lhsValueFloat = ((lhsAvgValue - lhsCycleValue) / lhsCycleValue) * 100;
					}

					break;
				case EFunction.ERealTime:
					if (logTimeInSecs.HasValue)
					{
						lhsValueFloat = (float) logTimeInSecs.Value;
					}
					else
					{
						throw new Exception("logTimeInSecs cannot be null");
					}

					break;
				case EFunction.ESearch:
					// We will search for the primary and then calculate the next offset
					lhsValueFloat = Convert.ToSingle(searchInputs[primaryAlgoId][0].SearchDataDict[clause.ClauseLhs.SearchDefinitionId][clause.ClauseLhs.SearchOffset]);
					break;
				case EFunction.ESeries:
					// Take out the value
					lhsValueFloat = searchInputs[primaryAlgoId][0].SeriesDataDict[clause.ClauseLhs.SearchDefinitionId][clause.ClauseLhs.CycleInterval][clause.Operator][Convert.ToInt32(clause.Value)];
					break;
				case EFunction.ETemplate:
					// Take out the template match of the input at its offset
					lhsValueFloat = Convert.ToSingle(searchInputs[clause.ClauseLhs.Input1.AlgoId][clause.ClauseLhs.Input1.AlgoIndex].TemplateDataDict[clause.ClauseLhs.TemplateTagId][clause.ClauseLhs.Input1.RangeOffset]);
					break;
				case EFunction.EValue:
					lhsValueFloat = lhsCycleValue;
					break;
				}

				// Determine from the settings in the Clause from the lhs, operator, and rhs to determine if the search clause has been satisfied
				switch (clause.Operator)
				{
				case EOperator.EEqualTo:
					evaluateClause = (lhsValueFloat == Convert.ToSingle(clause.Value));
					break;
				case EOperator.EGreaterThan:
					evaluateClause = lhsValueFloat > Convert.ToSingle(clause.Value);
					break;
				case EOperator.EGreaterThanEqualTo:
					evaluateClause = lhsValueFloat >= Convert.ToSingle(clause.Value);
					break;
				case EOperator.ELessThan:
					evaluateClause = lhsValueFloat < Convert.ToSingle(clause.Value);
					break;
				case EOperator.ELessThanEqualTo:
					evaluateClause = lhsValueFloat <= Convert.ToSingle(clause.Value);
					break;
				case EOperator.ENotEqualTo:
					// A NaN left-hand value compares false with every other operator, but would
					// compare true for not-equal. Without this check, missing data such as
					// UnknownValue or a zero divisor would satisfy every not-equal clause.
					evaluateClause = !float.IsNaN(lhsValueFloat) && lhsValueFloat != Convert.ToSingle(clause.Value);
					break;
				}

				results.Add(new KeyValuePair<SearchClause, bool>(clause, evaluateClause));

				// Add the resolved value to the list of values used to perform the search
				if (clause.ClauseLhs.Function != EFunction.ERealTime && clause.ClauseLhs.Function != EFunction.ESearch && clause.ClauseLhs.Function != EFunction.ETemplate && clause.ClauseLhs.Function != EFunction.EInvalid)
				{
					lhsValues.Add(lhsValueFloat);
				}
			}

			values = lhsValues;

			var potentialNestingExists = false;
			// Each pass folds a clause into its predecessor when it is nested at least as deep as
			// the one before it and deeper than the one after it, or when it is the last entry and
			// nested at least as deep as the one before it. Passes repeat until one result is
			// left, or until a pass keeps only level-zero clauses or reduces nothing, and what is
			// left is then combined left to right below.
			for (var j = results.Count; j > 1; j = results.Count)
			{
				var reduced = new List<KeyValuePair<SearchClause, bool>>();

				if (potentialNestingExists || results.Count <= 1)
				{
					break;
				}

				// Assumed true for this pass and cleared as soon as a kept entry has a nested
				// level other than zero, so the loop stops after a flat pass or one that reduces
				// nothing.
				potentialNestingExists = true;

				// Two pass:
				// 1. find out if nesting exists (at least one tuple is deeper than the 1st element)
				// 2. If nesting exist, reduce first, else reduce linear

				for (var i = 0; i < results.Count; i++)
				{
					if (i == 0)
					{
						reduced.Add(results[i]);
						// The first entry is always kept as is, because it has no predecessor to
						// fold into.
						potentialNestingExists = potentialNestingExists && results[i].Key.NestedLevel == 0;
						continue;
					}
					else
					{
						// if this is the last entry
						if (i == results.Count - 1)
						{
							// if this is deeper than the last checked one reduce with previous entry
							if (results[i].Key.NestedLevel >= results[i - 1].Key.NestedLevel)
							{
								// A fold combines with the previous entry's value from results,
								// not from reduced. When several deep clauses fold in a row, each
								// one combines only with its own predecessor.
								var currentValue = false;

								switch (results[i].Key.EboolAction)
								{
								case EBoolAction.ESearchAnd:
									currentValue = results[i - 1].Value && results[i].Value;
									break;
								case EBoolAction.ESearchOr:
									currentValue = results[i - 1].Value || results[i].Value;
									break;
								}

								var lastCount = reduced.Count;

								// reduce first
								reduced[lastCount - 1] = new KeyValuePair<SearchClause, bool>(reduced[lastCount - 1].Key, currentValue);
							}
							else
							{
								reduced.Add(results[i]);
								potentialNestingExists = potentialNestingExists && results[i].Key.NestedLevel == 0;
							}

							continue;
						}

						// if deeper than last one do:

						// if this is deeper than the next one reduce with previous entry
						if (results[i].Key.NestedLevel >= results[i - 1].Key.NestedLevel)
						{
							if (results[i].Key.NestedLevel > results[i + 1].Key.NestedLevel)
							{
								var currentValue = false;

								switch (results[i].Key.EboolAction)
								{
								case EBoolAction.ESearchAnd:
									currentValue = results[i - 1].Value && results[i].Value;
									break;
								case EBoolAction.ESearchOr:
									currentValue = results[i - 1].Value || results[i].Value;
									break;
								}

								var lastCount = reduced.Count;

								// reduce first
								reduced[lastCount - 1] = new KeyValuePair<SearchClause, bool>(reduced[lastCount - 1].Key, currentValue);
							}
							else
							{
								reduced.Add(results[i]);
								potentialNestingExists = potentialNestingExists && results[i].Key.NestedLevel == 0;
							}
						}
						else
						{
							reduced.Add(results[i]);
							potentialNestingExists = potentialNestingExists && results[i].Key.NestedLevel == 0;
						}
					}
				}

				potentialNestingExists = potentialNestingExists || reduced.Count == results.Count;
				results.Clear();
				results = reduced;
			}

			for (var i = 0; i < results.Count; i++)
			{
				if (i == 0)
				{
					retVal = results[i].Value;
				}
				else
				{
					switch (results[i].Key.EboolAction)
					{
					case EBoolAction.ESearchAnd:
						retVal = retVal && results[i].Value;
						break;
					case EBoolAction.ESearchOr:
						retVal = retVal || results[i].Value;
						break;
					}
				}
			}

			return retVal;
		}

		/// <summary>
		/// Builds the input tree of algorithm id, then algorithm index, then SearchInput, with one
		/// empty slot for every value the clauses will read. The evaluation step above indexes
		/// directly into these slots. Repeated clauses reuse existing entries instead of replacing
		/// them. Every algorithm id and index used must exist in search.AlgoChannelDict.
		/// </summary>
		public static IDictionary<int, IDictionary<int, SearchInput>> GetSearchInputs(Search search, IReviewConfig reviewConfig)
		{
			var retVal = new Dictionary<int, IDictionary<int, SearchInput>>();

			foreach (var clause in search.SearchDefinition.SearchClauses)
			{
				// RealTime reads the supplied log time, so it needs no channel data.
				if (clause.ClauseLhs.Function != EFunction.ERealTime)
				{
					if (clause.ClauseLhs.Function == EFunction.ETemplate)
					{
						var algoId = clause.ClauseLhs.Input1.AlgoId;
						var algoIndex = clause.ClauseLhs.Input1.AlgoIndex;
						var rangeOffset = clause.ClauseLhs.Input1.RangeOffset;

						// Check for existed algoinfo first
						if (retVal.TryGetValue(algoId, out IDictionary<int, SearchInput> searchInputDictionary))
						{
							// Check if exist, else add
							if (!searchInputDictionary.TryGetValue(algoIndex, out SearchInput searchInput))
							{
								// The assignment also updates the local variable, so the template
								// slot below is added to the stored SearchInput.
								searchInputDictionary[algoIndex] = searchInput = new SearchInput(algoId, algoIndex, search.AlgoChannelDict[algoId][algoIndex].Id);
							}

							// Check if exist, else add
							if (!searchInput.TemplateDataDict.TryGetValue(clause.ClauseLhs.TemplateTagId, out IDictionary<int, bool> templateValues))
							{
								searchInput.TemplateDataDict[clause.ClauseLhs.TemplateTagId] = templateValues = new Dictionary<int, bool>();
							}

							// Check if exist, else add
							if (!templateValues.TryGetValue(rangeOffset, out bool value))
							{
								// The flag starts false and is only a slot to be filled. It is
								// left alone if it already exists, so an earlier value is never
								// reset.
								templateValues[rangeOffset] = false;
							}
						}
						else
						{
							retVal[algoId] = new Dictionary<int, SearchInput>();
							retVal[algoId][algoIndex] = new SearchInput(algoId, algoIndex, search.AlgoChannelDict[algoId][algoIndex].Id);
							retVal[algoId][algoIndex].TemplateDataDict[clause.ClauseLhs.TemplateTagId] = new Dictionary<int, bool>();
							retVal[algoId][algoIndex].TemplateDataDict[clause.ClauseLhs.TemplateTagId][rangeOffset] = false;
						}
					}
					else if (clause.ClauseLhs.Function == EFunction.ESearch)
					{
						// Check for existed algoinfo first
						if (retVal.TryGetValue(search.PrimaryChannel.AlgorithmId, out IDictionary<int, SearchInput> searchInputDictionary))
						{
							// Check if exist, else add
							if (!searchInputDictionary.TryGetValue(0, out SearchInput searchInput))
							{
								searchInputDictionary[0] = searchInput = new SearchInput(search.PrimaryChannel.AlgorithmId, 0, search.AlgoChannelDict[search.PrimaryChannel.AlgorithmId][0].Id);
							}

							// Check if exist, else add
							if (!searchInput.SearchDataDict.TryGetValue(clause.ClauseLhs.SearchDefinitionId, out IDictionary<int, bool> searchValues))
							{
								searchInput.SearchDataDict[clause.ClauseLhs.SearchDefinitionId] = searchValues = new Dictionary<int, bool>();
							}

							// Check if exist, else add
							if (!searchValues.TryGetValue(clause.ClauseLhs.SearchOffset, out bool result))
							{
								searchValues[clause.ClauseLhs.SearchOffset] = false;
							}
						}
						else
						{
							retVal[search.PrimaryChannel.AlgorithmId] = new Dictionary<int, SearchInput>();
							retVal[search.PrimaryChannel.AlgorithmId][0] = new SearchInput(search.PrimaryChannel.AlgorithmId, 0, search.AlgoChannelDict[search.PrimaryChannel.AlgorithmId][0].Id);
							retVal[search.PrimaryChannel.AlgorithmId][0].SearchDataDict[clause.ClauseLhs.SearchDefinitionId] = new Dictionary<int, bool>();
							retVal[search.PrimaryChannel.AlgorithmId][0].SearchDataDict[clause.ClauseLhs.SearchDefinitionId][clause.ClauseLhs.SearchOffset] = false;
						}
					}
					else if (clause.ClauseLhs.Function == EFunction.ESeries)
					{
						// Check for existed algoinfo first
						if (retVal.TryGetValue(search.PrimaryChannel.AlgorithmId, out IDictionary<int, SearchInput> searchInputDictionary))
						{
							// Check if exist, else add
							if (!searchInputDictionary.TryGetValue(0, out SearchInput searchInput))
							{
								searchInputDictionary[0] = searchInput = new SearchInput(search.PrimaryChannel.AlgorithmId, 0, search.AlgoChannelDict[search.PrimaryChannel.AlgorithmId][0].Id);
							}

							// Check if exist, else add
							if (!searchInput.SeriesDataDict.TryGetValue(clause.ClauseLhs.SearchDefinitionId, out IDictionary<int, IDictionary<EOperator, IDictionary<int, int>>> serieValues))
							{
								searchInput.SeriesDataDict[clause.ClauseLhs.SearchDefinitionId] = serieValues = new Dictionary<int, IDictionary<EOperator, IDictionary<int, int>>>();
							}

							// Check if exist, else add
							if (!serieValues.TryGetValue(clause.ClauseLhs.CycleInterval, out IDictionary<EOperator, IDictionary<int, int>> serieValueDictionary))
							{
								serieValues[clause.ClauseLhs.CycleInterval] = serieValueDictionary = new Dictionary<EOperator, IDictionary<int, int>>();
							}

							// Check if exist, else add
							if (!serieValueDictionary.TryGetValue(clause.Operator, out IDictionary<int, int> value))
							{
								serieValueDictionary[clause.Operator] = value = new Dictionary<int, int>();
							}

							// Check if exist, else add
							if (!value.TryGetValue(Convert.ToInt32(clause.Value), out int count))
							{
								// The count starts at zero. Its key is the clause value truncated
								// to an integer, which is the same key the evaluation step uses.
								value[Convert.ToInt32(clause.Value)] = 0;
							}
						}
						else
						{
							retVal[search.PrimaryChannel.AlgorithmId] = new Dictionary<int, SearchInput>();
							retVal[search.PrimaryChannel.AlgorithmId][0] = new SearchInput(search.PrimaryChannel.AlgorithmId, 0, search.AlgoChannelDict[search.PrimaryChannel.AlgorithmId][0].Id);
							retVal[search.PrimaryChannel.AlgorithmId][0].SeriesDataDict[clause.ClauseLhs.SearchDefinitionId] = new Dictionary<int, IDictionary<EOperator, IDictionary<int, int>>>();
							retVal[search.PrimaryChannel.AlgorithmId][0].SeriesDataDict[clause.ClauseLhs.SearchDefinitionId][clause.ClauseLhs.CycleInterval] = new Dictionary<EOperator, IDictionary<int, int>>();
							retVal[search.PrimaryChannel.AlgorithmId][0].SeriesDataDict[clause.ClauseLhs.SearchDefinitionId][clause.ClauseLhs.CycleInterval][clause.Operator] = new Dictionary<int, int>();
							retVal[search.PrimaryChannel.AlgorithmId][0].SeriesDataDict[clause.ClauseLhs.SearchDefinitionId][clause.ClauseLhs.CycleInterval][clause.Operator][Convert.ToInt32(clause.Value)] = 0;
						}
					}
					else
					{
						// populate the input values (parameters)
						if (clause.ClauseLhs.Input1 != null)
						{

							var algoId = clause.ClauseLhs.Input1.AlgoId;
							var algoIndex = clause.ClauseLhs.Input1.AlgoIndex;
							// Each parameter array is sized to the algorithm's parameter count, so
							// ParamId is used directly as an index into it.
							var paramCount = reviewConfig.LoadedAlgorithmInfosDictionary[algoId].ParameterDictionary.Count;

							// Check for existed algoinfo first
							if (retVal.TryGetValue(algoId, out IDictionary<int, SearchInput> searchInputDictionary))
							{
								// Check if exist, else add
								if (!searchInputDictionary.TryGetValue(algoIndex, out SearchInput searchInput))
								{
									searchInputDictionary[algoIndex] = new SearchInput(algoId, algoIndex, search.AlgoChannelDict[algoId][algoIndex].Id);
								}

							}
							else
							{
								retVal[algoId] = new Dictionary<int, SearchInput>();
								retVal[algoId][algoIndex] = new SearchInput(algoId, algoIndex, search.AlgoChannelDict[algoId][algoIndex].Id);
							}

							switch (clause.ClauseLhs.Input1.Range)
							{
							case ERange.ECycle:
								// Check if exist, else add
								if (!retVal[algoId][algoIndex].BeatDataDict.TryGetValue(clause.ClauseLhs.Input1.RangeOffset, out float[] _))
								{
									retVal[algoId][algoIndex].BeatDataDict[clause.ClauseLhs.Input1.RangeOffset] = new float[paramCount];
								}
								break;
							case ERange.ELogLineAvg:
								// Check if exist, else add
								if (!retVal[algoId][algoIndex].AvgDataDict.TryGetValue(clause.ClauseLhs.Input1.RangeOffset, out float[] _))
								{
									retVal[algoId][algoIndex].AvgDataDict[clause.ClauseLhs.Input1.RangeOffset] = new float[paramCount];
								}
								break;
							case ERange.ELogLineSd:
								// Check if exist, else add
								if (!retVal[algoId][algoIndex].StdDevDataDict.TryGetValue(clause.ClauseLhs.Input1.RangeOffset, out float[] _))
								{
									retVal[algoId][algoIndex].StdDevDataDict[clause.ClauseLhs.Input1.RangeOffset] = new float[paramCount];
								}
								break;
							}
						}

						if (clause.ClauseLhs.Input2 != null)
						{
							var algoId = clause.ClauseLhs.Input2.AlgoId;
							var algoIndex = clause.ClauseLhs.Input2.AlgoIndex;
							var paramCount = reviewConfig.LoadedAlgorithmInfosDictionary[algoId].ParameterDictionary.Count;

							// Check for existed algoinfo first
							if (retVal.TryGetValue(algoId, out IDictionary<int, SearchInput> searchInputDictionary))
							{
								// Check if exist, else add
								if (!searchInputDictionary.TryGetValue(algoIndex, out SearchInput searchInput))
								{
									searchInputDictionary[algoIndex] = new SearchInput(algoId, algoIndex, search.AlgoChannelDict[algoId][algoIndex].Id);
								}

							}
							else
							{
								retVal[algoId] = new Dictionary<int, SearchInput>();
								retVal[algoId][algoIndex] = new SearchInput(algoId, algoIndex, search.AlgoChannelDict[algoId][algoIndex].Id);
							}

							switch (clause.ClauseLhs.Input2.Range)
							{
							case ERange.ECycle:
								// Check if exist, else add
								if (!retVal[algoId][algoIndex].BeatDataDict.TryGetValue(clause.ClauseLhs.Input2.RangeOffset, out float[] _))
								{
									retVal[algoId][algoIndex].BeatDataDict[clause.ClauseLhs.Input2.RangeOffset] = new float[paramCount];
								}
								break;
							case ERange.ELogLineAvg:
								// Check if exist, else add
								if (!retVal[algoId][algoIndex].AvgDataDict.TryGetValue(clause.ClauseLhs.Input2.RangeOffset, out float[] _))
								{
									retVal[algoId][algoIndex].AvgDataDict[clause.ClauseLhs.Input2.RangeOffset] = new float[paramCount];
								}
								break;
							case ERange.ELogLineSd:
								// Check if exist, else add
								if (!retVal[algoId][algoIndex].StdDevDataDict.TryGetValue(clause.ClauseLhs.Input2.RangeOffset, out float[] _))
								{
									retVal[algoId][algoIndex].StdDevDataDict[clause.ClauseLhs.Input2.RangeOffset] = new float[paramCount];
								}
								break;
							}
						}
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Builds the label for a clause's left-hand side. configId is always 0, so the names carry
		/// no algorithm prefix. _MetaMode is always true, so the function-call form is always
		/// chosen.
		/// </summary>
		public static string GetLhsDisplayString(ClauseLhs clauseLhs, IReviewConfig reviewConfig, ISearchConfig searchConfig)
		{
			var configId = 0;
			string lhsDisplayString;
			var _MetaMode = true;
			string input1Display, input2Display;
			string input1OutputString = string.Empty;
			string input2OutputString = string.Empty;
			string rangeString = string.Empty;

			if (configId != 0)
			{
				input1Display = reviewConfig.LoadedAlgorithmInfosDictionary[clauseLhs.Input1.AlgoId].AbbreviatedName + ":";
				input2Display = reviewConfig.LoadedAlgorithmInfosDictionary[clauseLhs.Input2.AlgoId].AbbreviatedName + ":";
			}
			else
			{
				input1Display = string.Empty;
				input2Display = string.Empty;
			}

			if (clauseLhs.Input1 != null)
			{
				// The range text is shared with the Template label, so it is built even when
				// ParamId is negative.
				rangeString = EnumHelper<ERange>.GetDisplayShortName(clauseLhs.Input1.Range) + clauseLhs.Input1.RangeOffset.ToString(CultureInfo.InvariantCulture);

				if (clauseLhs.Input1.ParamId >= 0)
				{
					input1OutputString = input1Display + reviewConfig.LoadedAlgorithmInfosDictionary[clauseLhs.Input1.AlgoId].ParameterDictionary[clauseLhs.Input1.ParamId].AbbreviatedName + rangeString;
				}
			}

			if (clauseLhs.Input2 != null)
			{
				input2OutputString = input2Display + reviewConfig.LoadedAlgorithmInfosDictionary[clauseLhs.Input2.AlgoId].ParameterDictionary[clauseLhs.Input2.ParamId].AbbreviatedName + EnumHelper<ERange>.GetDisplayShortName(clauseLhs.Input2.Range) + clauseLhs.Input2.RangeOffset.ToString(CultureInfo.InvariantCulture);
			}

			switch (clauseLhs.Function)
			{
			case EFunction.EInvalid:
			case EFunction.ELastRow:
				lhsDisplayString = "Click here to define a new Condition";
				break;
			case EFunction.EChange:
				if (_MetaMode == true)
				{
					lhsDisplayString = "Change(" + input1OutputString + ", " + input2OutputString + ")";
				}
				else
				{
					lhsDisplayString = "|" + input2OutputString + " - " + input1OutputString + "|";
				}
				break;
			case EFunction.EDecrease:
				if (_MetaMode == true)
				{
					lhsDisplayString = "Decrease(" + input1OutputString + ", " + input2OutputString + ")";
				}
				else
				{
					lhsDisplayString = input1OutputString + " - " + input2OutputString;
				}
				break;
			case EFunction.EIncrease:
				if (_MetaMode == true)
				{
					lhsDisplayString = "Increase(" + input1OutputString + ", " + input2OutputString + ")";
				}
				else
				{
					lhsDisplayString = input2OutputString + " - " + input1OutputString;
				}
				break;
			case EFunction.EPercChange:
				if (_MetaMode == true)
				{
					lhsDisplayString = "%Change(" + input1OutputString + ", " + input2OutputString + ")";
				}
				else
				{
					lhsDisplayString = "(|" + input2OutputString + " - " + input1OutputString + "|)/" + input1OutputString + " * 100";
				}
				break;
			case EFunction.EPercDecrease:
				if (_MetaMode == true)
				{
					lhsDisplayString = "%Decrease(" + input1OutputString + ", " + input2OutputString + ")";
				}
				else
				{
					lhsDisplayString = "(" + input1OutputString + " - " + input2OutputString + ")/" + input1OutputString + " * 100";
				}
				break;
			case EFunction.EPercIncrease:
				if (_MetaMode == true)
				{
					lhsDisplayString = "%Increase(" + input1OutputString + ", " + input2OutputString + ")";
				}
				else
				{
					lhsDisplayString = "(" + input2OutputString + " - " + input1OutputString + ")/" + input1OutputString + " * 100";
				}
				break;
			case EFunction.ERealTime:
				lhsDisplayString = "RealTime()";
				break;
			case EFunction.ESearch:
				// For example, a SearchOffset of -1 gives "Search(cyc-1)".
				lhsDisplayString = "Search(cyc" + clauseLhs.SearchOffset.ToString(CultureInfo.InvariantCulture) + ")";
				break;
			case EFunction.ETemplate:
				lhsDisplayString = "Template(" + rangeString + ")";
				break;
			case EFunction.ESeries:
				var searchDefinitionName = searchConfig.GetSearchDefinition(clauseLhs.SearchDefinitionId).Name;
				var op = clauseLhs.CycleInterval.ToString();
				lhsDisplayString = "Series(" + searchDefinitionName + ", " + op + ")";
				break;
			case EFunction.EValue:
				if (_MetaMode == true)
				{
					lhsDisplayString = "Value(" + input1OutputString + ")";
				}
				else
				{
					lhsDisplayString = input2OutputString;
				}
				break;
			default:
				lhsDisplayString = string.Empty;
				break;
			}

			return lhsDisplayString;
		}

		/// <summary>
		/// Returns, for each algorithm used by the definition, enough channels of that algorithm to
		/// cover its highest requested index. For the channel's own algorithm, the scan starts at
		/// that channel and wraps around, so the given channel comes first.
		/// </summary>
		public static List<Channel> GetAssociatedChannels(Channel channel, Subject subject, SearchDefinition searchDefinition, ISearchConfig searchConfig)
		{
			var retval = new List<Channel>();
			// In order to accurately associate channels, we need to know the LHS and RHS
			// However, we can only know the number for each algorithms so we still need to filter based on algo id
			var algoInfo = searchDefinition.GetAlgoCodes(searchConfig);
			var added = new List<int>();

			// Iterate thru requests to from unique requests
			foreach (var request in algoInfo)
			{
				var algoId = request.Item1;

				// Each algorithm id is handled once, however many index requests it has.
				if (!added.Contains(algoId))
				{
					// Determine how many unique channels are required by the algorithm
					var indexs = algoInfo.FindAll(x => x.Item1 == algoId); // all algo id with algoindex
					var highestRequestIndex = 0;

					foreach (var index in indexs)
					{
						if (highestRequestIndex < index.Item2)
						{
							highestRequestIndex = index.Item2;
						}
					}

					added.Add(algoId);
					var startIndex = 0;

					if (algoId == channel.AlgorithmId)
					{
						startIndex = subject.Channels.IndexOf(channel);
					}

					var count = 0;
					// The loop runs at most once per channel, so it ends even when the subject has
					// fewer matching channels than requested. In that case fewer channels are
					// returned.
					for (var i = 0; i < subject.Channels.Count; i++)
					{
						if (subject.Channels[startIndex].AlgorithmId == algoId)
						{
							retval.Add(subject.Channels[startIndex]);
							count++;

							// Indices start at zero, so a highest index of 2 needs three channels.
							if (count > highestRequestIndex)
							{
								break;
							}
						}
						startIndex += 1;

						if (startIndex >= subject.Channels.Count)
						{
							startIndex = 0;
						}
					}
				}
			}
			return retval;
		}

		/// <summary>
		/// Finds the subject that owns the primary channel. Starting after the channel used for
		/// algoIndex - 1, it then scans with wraparound for the first channel of algoId that the
		/// search does not already use. Returns null if no subject or no free channel is found.
		/// </summary>
		public static Channel GetNextAvailableChannel(int algoId, int algoIndex, Search search, IReviewConfig reviewConfig)
		{
			Channel retval = null;
			Subject subject = null;

			// Check if there is an existing input for the algorithm type, if so, populate the
			// variable, so that we don't add the same channel as RHS
			IDictionary<long, Channel> algoChannels = null;

			if (search.AlgoChannelDict.ContainsKey(algoId))
			{
				algoChannels = search.AlgoChannelDict[algoId];
			}

			// See if we can locate the subject
			foreach (var subjectx in reviewConfig.LoadedSubjectsDictionary.Values)
			{
				foreach (var channelx in subjectx.Channels)
				{
					// There is no break, so if the primary channel is shared, the last matching
					// subject is kept.
					if (channelx.Id == search.PrimaryChannel.Id)
					{
						subject = subjectx;
					}
				}
			}

			// If we can't locate the subject, we are in a lot of trouble
			if (subject == null)
			{
				return null;
			}

			// Now determine the first channel in the subject we can use
			var startIndex = 0;

			if (algoIndex > 0 && algoChannels != null)
			{
				// The entry for the previous index must already exist, otherwise the indexer
				// throws. Starting right after that channel keeps the inputs in channel order.
				var adjChannel = algoChannels[algoIndex - 1];
				startIndex = subject.Channels.IndexOf(adjChannel) + 1;
			}

			// Start iterating the channels
			for (var i = 0; i < subject.Channels.Count; i++)
			{

				// The wrap check comes before the read because startIndex can equal Count after
				// the previous-channel adjustment.
				if (startIndex >= subject.Channels.Count)
				{
					startIndex = 0;
				}

				// Look for the first channel after the start index that is the same model as the one we want
				// We already know the adjacent channel is not a match, we need to check if it has been used
				var channel = subject.Channels[startIndex];

				if (channel.AlgorithmId == algoId)
				{
					if (algoChannels == null || algoChannels.Values.Contains(channel) == false)
					{
						return channel;
					}
				}

				startIndex++;
			}

			return retval;
		}
	}
}
