/*
 * Describes a search as a Guid Id, a name, a species, display color settings and an ordered list
 * of clauses, serialized as a data contract. Most methods loop over the clauses and gather what
 * each one reports, such as algo code pairs, referenced search ids and template indexes, or render
 * the clauses into text with parentheses taken from their nesting levels. Equality covers Id,
 * name, species and the clauses in order, and GetEffectOfChange classifies how an edited
 * definition differs from this one.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Garrezo.AdvancedSearch.Helpers;
using Garrezo.AdvancedSearch.Models.Configuration;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
	[DataContract]
	public class SearchDefinition : ICloneable
	{
		#region PROPERTIES

		/// <summary>
		/// Set only by the constructors, SetNewId and deserialization; Clone, DeepClone and Copy
		/// keep it unchanged.
		/// </summary>
		[DataMember]
		public Guid Id { get; private set; }
		[DataMember]
		public string Name { get; set; }
		[DataMember]
		public ESpecies Species { get; set; }
		[DataMember]
		public bool IsBackgroundColorDisplayed { get; set; }
		[DataMember]
		public int BackgroundColor { get; set; }
		[DataMember]
		public List<SearchClause> SearchClauses { get; set; }

		#endregion PROPERTIES

		#region INIT

		public SearchDefinition()
			: this("", null, ESpecies.Dog)
		{
		}

		/// <summary>
		/// A null clause list becomes an empty one, and every instance built here gets a fresh Id.
		/// </summary>
		public SearchDefinition(string searchName, List<SearchClause> searchClauses, ESpecies species)
		{
			if (searchClauses == null)
				searchClauses = new List<SearchClause>();

			Id = Guid.NewGuid();
			Name = searchName;
			SearchClauses = searchClauses;
			Species = species;
		}

		#endregion INIT

		#region PUBLIC FUNCTIONS

		/// <summary>
		/// The clause lists must match in length and pairwise in order, and the loop stops at the
		/// first unequal pair. BackgroundColor and IsBackgroundColorDisplayed are not compared.
		/// </summary>
		protected bool Equals(SearchDefinition other)
		{
			var clauseCompare = true;
			if (SearchClauses.Count == other.SearchClauses.Count)
			{
				for (var i = 0; i < SearchClauses.Count && clauseCompare; i++)
					clauseCompare &= SearchClauses[i].Equals(other.SearchClauses[i]);
			}
			else
			{
				clauseCompare = false;
			}

			return (Id.Equals(other.Id)
			        && string.Equals(Name, other.Name)
			        && Species == other.Species)
			       && clauseCompare;
		}

		public void SetNewId()
		{
			Id = Guid.NewGuid();
		}

		/// <summary>
		/// Gets all associated algo codes
		/// </summary>
		/// <param name="searchConfig"></param>
		/// <returns>Algo-code-version pairs</returns>
		public List<Tuple<int, int>> GetAlgoCodes(ISearchConfig searchConfig)
		{
			// Keeps each algo-code/version pair once, in first-seen order. Tuple compares by
			// value, so Contains catches repeats that come from different clauses.
			var retVal = new List<Tuple<int, int>>();

			foreach (var searchClause in SearchClauses)
			{
				var associatedAlgoCodes = searchClause.GetAlgoCodes(searchConfig);
				foreach (var algoCode in associatedAlgoCodes)
				{
					if (!retVal.Contains(algoCode))
						retVal.Add(algoCode);
				}
			}

			return retVal;
		}
		
		public void AdjustAlgoIndices(int algoId, int adjustedAlgoIndex, int correction)
		{
			foreach (var searchClause in SearchClauses)
			{
				searchClause.AdjustAlgoIndices(algoId, adjustedAlgoIndex, correction);
			}
		}

		public List<Guid> GetAssociatedSearchDefinitionIds(Guid excludeSearchId = default(Guid))
		{
			Guid retVal;
			var associatedIds = new List<Guid>();
			var canExcludeSearchId = excludeSearchId != Guid.Empty;

			foreach (var searchClause in SearchClauses)
			{
				// Skips clauses that are not search based or that give Guid.Empty. Only the first
				// match of excludeSearchId is dropped: references A, B, A with A excluded yield B,
				// A.
				if (!searchClause.IsClauseSearchBased(out retVal) || Guid.Empty == retVal)
					continue;
				if (canExcludeSearchId && retVal == excludeSearchId)
				{
					canExcludeSearchId = false;
					continue;
				}
				associatedIds.Add(retVal);
			}

			return associatedIds;
		}

		public List<int> GetTemplateAgoIndexes()
		{
			var templateAgoIndexes = new List<int>();
			int retIndex;
			foreach (var searchClause in SearchClauses)
			{
				if (!searchClause.IsClauseTemplateBased(out retIndex) || templateAgoIndexes.Contains(retIndex))
					continue;
				templateAgoIndexes.Add(retIndex);
			}
			return templateAgoIndexes;
		}
		#endregion PUBLIC FUNCTIONS

		#region GUID EQUALITY

		/// <summary>
		/// Uses only Id and Name, both of which Equals requires to match, so equal definitions get
		/// the same hash.
		/// </summary>
		public override int GetHashCode()
		{
			return (Id.GetHashCode() * 397) ^ (Name != null ? Name.GetHashCode() : 0);
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (ReferenceEquals(this, obj))
				return true;
			if (obj.GetType() != GetType())
				return false;
			return Equals((SearchDefinition)obj);
		}
		#endregion GUID EQUALITY

		/// <summary>
		/// Shallow copy: the clone has the same Id and shares the same SearchClauses list.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
		/// <summary>
		/// Keeps the Id but gives the clone its own list of deep-cloned clauses.
		/// </summary>
		public SearchDefinition DeepClone()
		{
			var clone = (SearchDefinition) MemberwiseClone();
			clone.SearchClauses = new List<SearchClause>();
			foreach (var clause in SearchClauses)
			{
				clone.SearchClauses.Add(clause.DeepClone());
			}
			return clone;
		}

		/// <summary>
		/// Copies everything except Id, and shares the source's clause list rather than copying it.
		/// </summary>
		public void Copy(SearchDefinition source)
		{
			Name = source.Name;
			Species = source.Species;
			SearchClauses = source.SearchClauses;
			IsBackgroundColorDisplayed = source.IsBackgroundColorDisplayed;
			BackgroundColor = source.BackgroundColor;
		}

		public bool HasRealTimeClause()
		{
			return SearchClauses.Any(c => c.ClauseLhs.Function == EFunction.ERealTime);
		}

		public bool HasSeriesClause()
		{
			return SearchClauses.Any(c => c.ClauseLhs.Function == EFunction.ESeries);
		}

		/// <summary>
		/// Each clause after the first first appends four spaces, its EboolAction display name and
		/// a newline, which end the previous line. Parentheses open by how much deeper the next
		/// clause nests and close by how much shallower it nests, with level 0 assumed after the
		/// last clause. Levels 0, 1, 0 give "(c0", then "c1)", then "c2" on three lines.
		/// </summary>
		public string GetDisplayString(ISearchConfig searchConfig, IReviewConfig reviewConfig)
		{
			var iClause = 0;
			var retVal = string.Empty;

			foreach (var curClause in SearchClauses)
			{

				var curNestedLevel = curClause.NestedLevel;
				var nextNestedLevel = 0;
				if (iClause < SearchClauses.Count - 1)
					nextNestedLevel = SearchClauses[iClause + 1].NestedLevel;

				if (iClause > 0)
				{
					retVal += "    " + EnumHelper<EBoolAction>.GetDisplayName(curClause.EboolAction);
					retVal += Environment.NewLine;
				}
				
				/* Open parenthesis */
				for (var i = 0; i < nextNestedLevel - curNestedLevel; ++i)
					retVal += "(";

				/* Body */
				retVal += curClause.GetDisplayString(searchConfig, reviewConfig);

				/* Close parenthesis */
				for (var i = 0; i < curNestedLevel - nextNestedLevel; ++i)
					retVal += ")";

				++iClause;
			}

			return retVal;
		}

		/// <summary>
		/// A species change gives RemoveAll and overrides everything else. A different clause count
		/// or a changed ClauseLhs gives Reset. Any other clause difference gives ReExecute.
		/// Otherwise a name or color change gives Redraw, and no change gives NoAction. Id is not
		/// compared.
		/// </summary>
		public SearchDefinitionChangeEffectType GetEffectOfChange(SearchDefinition searchDefinition)
		{
			var retVal = SearchDefinitionChangeEffectType.NoAction;

			if (Name != searchDefinition.Name
				|| IsBackgroundColorDisplayed != searchDefinition.IsBackgroundColorDisplayed
				|| BackgroundColor != searchDefinition.BackgroundColor)
				retVal = SearchDefinitionChangeEffectType.Redraw;

			if (Species != searchDefinition.Species)
				return SearchDefinitionChangeEffectType.RemoveAll;

			if (SearchClauses.Count != searchDefinition.SearchClauses.Count)
				return SearchDefinitionChangeEffectType.Reset;

			for (var i = 0; i < SearchClauses.Count; i++)
			{
				if (SearchClauses[i].Equals(searchDefinition.SearchClauses[i]))
					continue;
				if (!SearchClauses[i].ClauseLhs.Equals(searchDefinition.SearchClauses[i].ClauseLhs))
					return SearchDefinitionChangeEffectType.Reset;
				retVal = SearchDefinitionChangeEffectType.ReExecute;
			}

			return retVal;
		}
	}
}
