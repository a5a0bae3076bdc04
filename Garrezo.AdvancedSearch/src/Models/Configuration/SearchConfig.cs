using Garrezo.AdvancedSearch.Helpers;
using Garrezo.AdvancedSearch.Models.DomainModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

namespace Garrezo.AdvancedSearch.Models.Configuration
{
	/// <summary>
	/// Full configuration that is saved to a file.
	/// </summary>
	[DataContract]
	public class SearchConfig : ISearchConfig, IExtensibleDataObject
	{
		private object _lock = new object();

		private const int DefaultBinLength = 30;
		private const int DefaultDataPercentage = 25;
		private const bool DefaultShowHistogramTimeAxis = true;

		private IDictionary<long, List<Guid>> _channelIdToSearchDefinitionIdsDict;

		[DataMember]
		public IList<SearchDefinition> SearchDefinitions { get; private set; }

		[DataMember(Name = "ChannelSearchDefinitionAssociations")]
		public IDictionary<int, List<Guid>> ChannelIndexSearchDefinitionIdAssociations { get; private set; }

		[DataMember]
		public int BinLength { get; set; }

		[DataMember]
		public int DataPercentage { get; set; }

		[DataMember]
		public ReportConfig ReportConfig { get; set; }

		#region Window Info

		[DataMember]
		public int WindowLeft { get; set; }

		[DataMember]
		public int WindowTop { get; set; }

		[DataMember]
		public int WindowWidth { get; set; }

		[DataMember]
		public int WindowHeight { get; set; }

		[DataMember]
		public bool ShowHistogramTimeAxis { get; set; }

		#endregion // Window Info

		[DataMember]
		public IDictionary<long, List<Guid>> ChannelIdSearchDefinitionIdAssociations { get; private set; }

		public IList<Search> Searches { get; private set; }

		public ExtensionDataObject ExtensionData { get; set; }

		// Private Data Members
		private GarrezoVersion _p3Version;
		private string _origConfig;

		#region Constructors

		public SearchConfig()
		{
			Setup();

			SearchDefinitions = new List<SearchDefinition>();
			Searches = new List<Search>();
		}

		private void Setup()
		{
			lock (_lock)
			{
				_channelIdToSearchDefinitionIdsDict = new Dictionary<long, List<Guid>>();
				BinLength = DefaultBinLength;
				DataPercentage = DefaultDataPercentage;
				Searches = new List<Search>();
			}
		}

		#endregion // Constructors

		#region Serialization Callbacks

		/// <summary>
		/// DataContractSerializer does not run constructors or field initializers, so the lock
		/// object and the defaults from Setup have to be recreated here before the members are
		/// read.
		/// </summary>
		[OnDeserializing]
		private void OnDeserializing(StreamingContext context)
		{
			if (_lock == null)
				_lock = new object();

			Setup();
		}

		/// <summary>
		/// Migrates the saved channel index (legacy) or channel id associations
		/// into the channel id to search definition ids dictionary.
		/// </summary>
		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			// ToList replaces whatever collection type the serializer produced with a List, so
			// that Add and Remove work later.
			if (SearchDefinitions != null)
				SearchDefinitions = SearchDefinitions.ToList();


			// Upgrade properties
			if (ChannelIndexSearchDefinitionIdAssociations != null)
				_channelIdToSearchDefinitionIdsDict =
					ChannelIndexSearchDefinitionIdAssociations.
					ToDictionary(pair => (long)pair.Key, pair => pair.Value);
			else if (ChannelIdSearchDefinitionIdAssociations != null)
				_channelIdToSearchDefinitionIdsDict =
					ChannelIdSearchDefinitionIdAssociations.
					ToDictionary(pair => pair.Key, pair => pair.Value);
			ChannelIndexSearchDefinitionIdAssociations = null;
			ChannelIdSearchDefinitionIdAssociations = null;
		}

		#endregion // Serialization Callbacks

		#region Persistence

		/// <summary>
		/// Stores the version that picks the association format written by GetConfiguration, and
		/// the saved XML used as the baseline for change detection.
		/// </summary>
		public void Initialize(GarrezoVersion p3Version, string config)
		{
			_p3Version = p3Version;
			_origConfig = config;
		}

		/// <summary>
		/// Appends to the existing definitions without checking for duplicates, and resets the bin,
		/// percentage and time-axis settings to their defaults.
		/// </summary>
		public void LoadDefaults(IReviewConfig reviewConfig)
		{
			lock (_lock)
			{
				foreach (var definition in DefaultSearchDefinitions.GetInstance(reviewConfig).SearchDefinitions)
				{
					SearchDefinitions.Add(definition);
				}
			}

			BinLength = DefaultBinLength;
			DataPercentage = DefaultDataPercentage;
			ShowHistogramTimeAxis = DefaultShowHistogramTimeAxis;
		}

		/// <summary>
		/// Searches the specified XML file for a list of Searches that are not already present
		/// in the current ones. If any are found then these are added to the SearchConfig if 
		/// they satisfy the criteria of a SearchDefinition existing for the Subject type.
		/// </summary>
		/// <param name="xmlFile">Full path name to the file to load.</param>
		/// <param name="reviewConfig">Determines the subject type.</param>
		/// <returns>True if this was loaded successfully, false otherwise.</returns>
		public bool LoadSearchDefinitionsFromXmlFile(string xmlFile, IReviewConfig reviewConfig, out string result)
		{
			List<SearchDefinition> searchDefinitionsFromFile = DefaultSearchDefinitions.GetInstance(reviewConfig).LoadSearchDefinitionsFromXmlFile(xmlFile);
			List<SearchDefinition> importedSearchDefinitions = new List<SearchDefinition>();

			foreach (var importedSearchDefinition in searchDefinitionsFromFile)
			{
				// Only import the definition if a loaded subject has its species
				bool speciesFound = reviewConfig.LoadedSubjectsDictionary.Values // LoadedSubjectsDictionary guaranteed to be non-null
					.Any(x => x.SpeciesType == importedSearchDefinition.Species);

				if (speciesFound)
				{
					// Duplicates are checked only against definitions already present, not between
					// entries of the same file. Two identical entries in the file are both added.
					bool isDuplicate = SearchDefinitions.
						Any(x => x.Name == importedSearchDefinition.Name && x.Species == importedSearchDefinition.Species);

					if (isDuplicate)
					{
						result = String.Format("Unable to load definitions.\n\n" +
							"Duplicate Search name for species {0}: {1} is present " +
							"in an existing definition and in the import file", 
							EnumHelper<ESpecies>.GetDisplayName(importedSearchDefinition.Species),
							importedSearchDefinition.Name);
						return false;
					}

					importedSearchDefinitions.Add(importedSearchDefinition);
				}
			}

			// Adding only after the loop keeps the config unchanged when the import fails.
			lock (_lock)
			{
				foreach (var searchDefinition in importedSearchDefinitions)
				{
					SearchDefinitions.Add(searchDefinition);
				}
			}

			result = String.Format("Loaded {0} definition(s)", importedSearchDefinitions.Count);
			return true;
		}

		public void LoadSearches(IReviewConfig reviewConfig)
		{
		}

		/// <summary>
		/// We can't rely on channel ids or subject ids remaining the same from load to load, even if we
		/// reverse one into the other. Therefore these will always need updated to be relative to the
		/// channel ids that exist in the reviewConfig loaded.
		/// </summary>
		/// <param name="channelIndexToIdMap">Channel Index to Id map.</param>
		public void Upgrade(IDictionary<int, long> channelIndexToIdMap)
		{
			lock (_lock)
			{
				// Upgrade ChannelId to Searches
				var updatedChannelIdSearchDefIdDict = new Dictionary<long, List<Guid>>();
				foreach (var associationPair in _channelIdToSearchDefinitionIdsDict)
				{
					// Keys are cast back to int to look them up as channel indexes. Associations
					// whose index is missing from the map are dropped, and when two indexes map to
					// the same id the last one wins.
					long channelId;

					if (channelIndexToIdMap.TryGetValue((int)associationPair.Key, out channelId))
					{
						updatedChannelIdSearchDefIdDict[channelId] = associationPair.Value;
					}
				}
				_channelIdToSearchDefinitionIdsDict = updatedChannelIdSearchDefIdDict;

				if (ReportConfig != null)
					ReportConfig.Upgrade();
			}
		}

		/// <summary>
		/// Only one of the two association properties is filled, chosen by the version passed to
		/// Initialize. The other stays null and is written as null. The result is compared as a
		/// string in HasConfigurationChanged, so anything that changes the XML output counts as a
		/// change.
		/// </summary>
		public string GetConfiguration()
		{
			lock (_lock)
			{
				// Update the channel search definition associations to save out.
				if (_p3Version == GarrezoVersion.Garrezo5X)
				{
					// Legacy files key associations by channel index as int. A channel id above
					// int.MaxValue would be truncated here.
					ChannelIndexSearchDefinitionIdAssociations =
						_channelIdToSearchDefinitionIdsDict.
						ToDictionary(pair => (int)pair.Key, pair => pair.Value);
				}
				else
				{
					ChannelIdSearchDefinitionIdAssociations =
						_channelIdToSearchDefinitionIdsDict.
						ToDictionary(pair => pair.Key, pair => pair.Value);
				}

				using (StringWriter sw = new StringWriter())
				{
					using (XmlTextWriter writer = new XmlTextWriter(sw))
					{
						new DataContractSerializer(typeof(SearchConfig)).WriteObject(writer, this);
						return sw.ToString();
					}
				}
			}
		}

		/// <summary>
		/// Returns false when Initialize was given a null config, even if the settings differ.
		/// </summary>
		public bool HasConfigurationChanged()
		{
			lock (_lock)
			{
				return _origConfig != null && !_origConfig.Equals(GetConfiguration());
			}
		}

		public void ConfigurationSaved()
		{
			lock (_lock)
			{
				_origConfig = GetConfiguration();
			}
		}

		#endregion // Persistence

		#region Search Definition Functions

		public IList<SearchDefinition> GetSearchDefinitions()
		{
			lock (_lock)
			{
				return SearchDefinitions.ToList();
			}
		}

		public SearchDefinition GetSearchDefinition(Guid searchDefId)
		{
			lock (_lock)
			{
				return SearchDefinitions.FirstOrDefault(search => search.Id == searchDefId);
			}
		}

		/// <summary>
		/// Walks the dependency tree down to its leaves and returns the algorithm types common to
		/// every leaf, as an intersection. Example: leaves with {A,B} and {B,C} give {B}. When
		/// there are no leaves, the result is empty.
		/// </summary>
		public IList<AlgorithmType> GetPermittedAlgoTypes(SearchDefinition searchDefinition, bool includeCurrentSearchDef, Guid excludeSearchId)
		{
			lock (_lock)
			{
				List<Guid> associatedSearchDefinitionIds;
				List<List<AlgorithmType>> dependentsAlgoTypeMasterList = new List<List<AlgorithmType>>();
				List<AlgorithmType> permittedAlgoTypes = new List<AlgorithmType>();

				SearchDefinition currentSearchDef = searchDefinition;
				// With includeCurrentSearchDef the walk starts at the definition itself, so a
				// definition with no dependents contributes its own algo types. Otherwise only its
				// associated definitions, minus excludeSearchId, are walked.
				List<Guid> dependentSearches =
					includeCurrentSearchDef ?
					new List<Guid>() { searchDefinition.Id } :
					currentSearchDef.GetAssociatedSearchDefinitionIds(excludeSearchId);
				// This is a work queue: children are appended and the head is removed. A cycle in
				// the associations would never end the loop, and an id with no definition is
				// skipped.
				while (dependentSearches.Count > 0)
				{
					currentSearchDef = GetSearchDefinition(dependentSearches[0]);
					if (currentSearchDef == null)
					{
						dependentSearches.Remove(dependentSearches[0]);
						continue;
					}
					associatedSearchDefinitionIds = currentSearchDef.GetAssociatedSearchDefinitionIds(Guid.Empty);

					if (associatedSearchDefinitionIds.Count > 0)
						dependentSearches.AddRange(associatedSearchDefinitionIds);
					else
					{
						var dependentAlgoTypes = new List<AlgorithmType>();
						foreach (var algoCode in currentSearchDef.GetAlgoCodes(this))
						{
							if (!dependentAlgoTypes.Contains((AlgorithmType)algoCode.Item1))
								dependentAlgoTypes.Add((AlgorithmType)algoCode.Item1);
						}
						dependentsAlgoTypeMasterList.Add(dependentAlgoTypes);
					}
					dependentSearches.Remove(dependentSearches[0]);
				}

				// If dependent algo types exist...
				if (dependentsAlgoTypeMasterList.Count > 0)
				{
					// The first list is also the list being filtered. The loop removes from it
					// only through a copy, so the intersection is computed in place.
					permittedAlgoTypes = dependentsAlgoTypeMasterList[0];

					// Take an algo type list from the master list...
					foreach (List<AlgorithmType> dependentAlgoTypeList in dependentsAlgoTypeMasterList)
					{
						foreach (var permittedAlgoType in new List<AlgorithmType>(permittedAlgoTypes))  // ...enumerating over a copy....
						{
							// ...checking the algo types against their dependents. If the AlgoType
							// doesn't exist in the list of dependent algo types, remove it
							if (!dependentAlgoTypeList.Contains(permittedAlgoType))
								permittedAlgoTypes.Remove(permittedAlgoType);
						}
					}
				}
				return permittedAlgoTypes;
			}
		}

		/// <summary>
		/// A candidate is kept when it is valid for the loaded subjects, is neither the definition
		/// itself nor one of its ancestors, and shares at least one algo type with the definition's
		/// permitted types. An empty permitted set allows every candidate.
		/// </summary>
		public IList<SearchDefinition> GetIndependentSearchDefinitions(IReviewConfig reviewConfig, SearchDefinition searchDefinition, Guid excludeSearchId)
		{
			lock (_lock)
			{
				List<SearchDefinition> independentSearchDefinitionsList = new List<SearchDefinition>();
				var searchDefList = GetValidSearchDefinitions(reviewConfig);
				var permittedAlgoTypes = GetPermittedAlgoTypes(searchDefinition, false, excludeSearchId);

				// Go through each search definition (By Name)
				// If NO algo types match the permitted algo Types...
				// ...then it is safe to add that search definition...
				// ...to the independentSearchDefinitionsList

				foreach (var candidateSearchDef in searchDefList)
				{
					List<Guid> dependentSearchDefinitionIds = new List<Guid>();
					// The list returned by GetAssociatedSearchDefinitionIds is used as a queue and
					// consumed here, and its contents are also copied into
					// dependentSearchDefinitionIds.
					List<Guid> dependentsToTest = candidateSearchDef.GetAssociatedSearchDefinitionIds(Guid.Empty);
					dependentSearchDefinitionIds.AddRange(dependentsToTest);
					while (dependentsToTest.Count > 0)
					{
						var appendedDependentIds = GetSearchDefinition(dependentsToTest[0])?.GetAssociatedSearchDefinitionIds(Guid.Empty) ?? new List<Guid>();
						dependentsToTest.AddRange(appendedDependentIds);
						dependentSearchDefinitionIds.AddRange(appendedDependentIds);
						dependentsToTest.Remove(dependentsToTest[0]);
					}

					// We don't want to check the presence of our one dependent search search...
					// .. just the presence of the dependents higher up the chain ("Big Fish")

					if (!dependentSearchDefinitionIds.Contains(searchDefinition.Id) && candidateSearchDef.Id != searchDefinition.Id)
					{
						// We don't want the current dependent (this one) chain to block selection of multiple 
						// search definitions it's parent tho, so we exclude this one (and ascendants) from the search for the parent def.
						// Therefore, if a dependent is checking its siblings...
						// ...then "Big Fish" from above will fail this test.
						bool canBeAdded = false;
						var testedPermittedAlgoTypes = GetPermittedAlgoTypes(candidateSearchDef, true, Guid.Empty);
						if (permittedAlgoTypes.Count == 0) canBeAdded = true;
						else
						{
							foreach (var testedPermittedAlgoType in testedPermittedAlgoTypes)
							{
								if (permittedAlgoTypes.Contains(testedPermittedAlgoType))
								{
									canBeAdded = true;
									break;
								}
							}
						}

						if (canBeAdded)
						{
							independentSearchDefinitionsList.Add(candidateSearchDef);
						}

					}
				}

				return independentSearchDefinitionsList;
			}
		}

		/// <summary>
		/// A definition is valid when every (algorithm id, instance number) pair it uses occurs on
		/// some channel of a loaded subject of its species, and every plain parameter input indexes
		/// into its algorithm's parameter table.
		/// </summary>
		public IList<SearchDefinition> GetValidSearchDefinitions(IReviewConfig reviewConfig)
		{
			lock (_lock)
			{
				var validSearchDefinitions = new List<SearchDefinition>();

				foreach (var searchDef in SearchDefinitions)
				{
					var subjectsForSearchDef =
						from subject in reviewConfig.LoadedSubjectsDictionary.Values
						where subject.SpeciesType == searchDef.Species
						select subject;

					// Gather list of possible values for a channel
					var channelParamsList = new List<Tuple<int, int>>();   // List of < AlgoId , InstanceNumber >

					foreach (var subject in subjectsForSearchDef)
					{
						var algoList = new List<int>();
						foreach (var channel in subject.Channels)
						{
							// The instance number counts the earlier channels of the same
							// algorithm on this subject. Example: channels with algos 5, 5, 7 give
							// (5,0), (5,1), (7,0).
							int instanceNumber = algoList.FindAll(x => x == channel.AlgorithmId).Count;
							if (false == channelParamsList.Contains(new Tuple<int, int>(channel.AlgorithmId, instanceNumber)))
							{
								channelParamsList.Add(new Tuple<int, int>(channel.AlgorithmId, instanceNumber));
							}
							algoList.Add(channel.AlgorithmId);
						}
					}

					// Go through search def object
					bool isSearchDefValid = true;
					foreach (var algoInstancePair in searchDef.GetAlgoCodes(this))
					{
						// For Each product type specific algorithm...
						// Make sure it's in ChannelAlgoParamsList
						if (!channelParamsList.Contains(algoInstancePair))
						{
							isSearchDefValid = false;
						}
					}

					if (isSearchDefValid)
					{
						// Check the clauses
						bool areClausesValid = true;
						foreach (var clause in searchDef.SearchClauses)
						{
							// Real-time, search, series and template functions carry no algorithm
							// parameter inputs, so their parameter ids are not range-checked.
							if (clause.ClauseLhs.Function != EFunction.ERealTime &&
								clause.ClauseLhs.Function != EFunction.ESearch &&
								clause.ClauseLhs.Function != EFunction.ESeries &&
								clause.ClauseLhs.Function != EFunction.ETemplate)
							{
								if (clause.ClauseLhs.Input1 != null)
								{
									int paramId = clause.ClauseLhs.Input1.ParamId;
									int algoId = clause.ClauseLhs.Input1.AlgoId;
									// The dictionary indexer throws KeyNotFoundException when the
									// algorithm is not loaded. It does not count as invalid.
									if (paramId < 0 || paramId >= reviewConfig.LoadedAlgorithmInfosDictionary[algoId].ParameterDictionary.Count)
									{
										areClausesValid = false;
										break;
									}
								}
								if (clause.ClauseLhs.Input2 != null)
								{
									int paramId = clause.ClauseLhs.Input2.ParamId;
									int algoId = clause.ClauseLhs.Input2.AlgoId;
									if (paramId < 0 || paramId >= reviewConfig.LoadedAlgorithmInfosDictionary[algoId].ParameterDictionary.Count)
									{
										areClausesValid = false;
										break;
									}
								}
							}
						}

						// If the algorithms match and the params are valid...
						// add it to the "valid" list
						if (areClausesValid)
						{
							validSearchDefinitions.Add(searchDef);
						}
					}
				}
				return validSearchDefinitions;
			}
		}

		public void AddSearchDefinition(SearchDefinition searchDefinition)
		{
			lock (_lock)
			{
				SearchDefinitions.Add(searchDefinition);
			}
		}

		public void RemoveSearchDefinition(SearchDefinition searchDefinition)
		{
			lock (_lock)
			{
				SearchDefinitions.Remove(searchDefinition);
			}
		}

		#endregion // Search Definition Functions

		#region Search Functions

		/// <summary>
		/// Adds a search to the Search List.
		/// </summary>
		/// <param name="search"></param>
		public void AddSearch(Search search)
		{
			// The channel-to-definition association is kept even after the search is removed or
			// cleared. It records which definitions were assigned to a channel, for saving.
			lock (_lock)
			{
				List<Guid> searchDefId;

				// Try to get a search def association with this channel
				// If present, add the search def id to the list.
				if (_channelIdToSearchDefinitionIdsDict.TryGetValue(search.PrimaryChannel.Id, out searchDefId))
				{
					if (!searchDefId.Contains(search.SearchDefinition.Id))
						searchDefId.Add(search.SearchDefinition.Id);
				}
				else
				{
					_channelIdToSearchDefinitionIdsDict[search.PrimaryChannel.Id] = new List<Guid>() { search.SearchDefinition.Id };
				}


				Searches.Add(search);
			}
		}

		public void RemoveSearch(Search search)
		{
			lock (_lock)
			{
				if (search != null)
				{
					// The channel's entry stays in the dictionary even when its list becomes
					// empty. The indexer throws if the channel was never added.
					_channelIdToSearchDefinitionIdsDict[search.PrimaryChannel.Id].Remove(search.SearchDefinition.Id);
					Searches.Remove(search);
				}
			}
		}

		public Search GetSearch(Guid searchId)
		{
			lock (_lock)
			{
				Search searchToReturn = null;

				foreach (var search in Searches)
				{
					if (search.Id == searchId)
					{
						searchToReturn = search;
						break;
					}
				}
				return searchToReturn;
			}
		}

		public IList<Search> GetSearches(Guid searchDefId)
		{
			lock (_lock)
			{
				List<Search> searchList = new List<Search>();

				foreach (var search in Searches)
				{
					if (search.SearchDefinition != null && search.SearchDefinition.Id == searchDefId)
						searchList.Add(search);
				}
				return searchList;
			}
		}

		/// <summary>
		/// Returns the status of the first search for this definition that is not completed, in
		/// list order. Completed is returned only when every matching search is completed, and Idle
		/// when none match.
		/// </summary>
		public SearchStatus GetAggregateStatusForSearchDefinition(Guid searchDefId)
		{
			lock (_lock)
			{
				if (Searches.Count <= 0)
					return SearchStatus.Idle;

				bool found = false;
				foreach (var search in Searches)
				{
					if (search.SearchDefinition != null && search.SearchDefinition.Id == searchDefId)
					{
						found = true;
						if (search.Status != SearchStatus.Completed)
							return search.Status;
					}
				}

				if (found == false)
					return SearchStatus.Idle;

				return SearchStatus.Completed;
			}
		}

		public IList<Search> GetSearches(long channelId)
		{
			lock (_lock)
			{
				List<Search> searchList = new List<Search>();

				foreach (var search in Searches)
				{
					if (search.PrimaryChannel.Id == channelId)
						searchList.Add(search);
				}
				return searchList;
			}
		}

		/// <summary>
		/// Matches on the hash code of the definition id, so two different ids with equal hashes
		/// would both match.
		/// </summary>
		public IList<Search> GetSearches(long channelId, int searchDefHashCode)
		{
			lock (_lock)
			{
				List<Search> searchList = new List<Search>();

				foreach (var search in Searches)
				{
					if (search.PrimaryChannel.Id == channelId)
					{
						if (search.SearchDefinition.Id.GetHashCode() == searchDefHashCode)
							searchList.Add(search);
					}
				}
				return searchList;
			}
		}


		/// <summary>
		/// Gets the search corresponding the the specified channel Id and SearchDefinition Id from the Config.
		/// Should be called from the UI Thread.
		/// Returns null if the search was not found.
		/// </summary>
		/// <param name="channelId"></param>
		/// <param name="searchDefId"></param>
		/// <returns></returns>
		public Search GetSearch(long channelId, Guid searchDefId)
		{
			lock (_lock)
			{
				foreach (var search in Searches)
				{
					if (search.PrimaryChannel.Id == channelId && search.SearchDefinition.Id == searchDefId)
						return search;
				}
				return null;
			}
		}

		/// <summary>
		/// Template names are only looked up here. The results are not used, so the call is made
		/// only for its effect on the template definitions.
		/// </summary>
		public void ScanTemplateNames()
		{
			foreach (var searchDefinition in SearchDefinitions)
			{
				foreach (var searchClause in searchDefinition.SearchClauses)
				{
					if (searchClause.ClauseLhs.Function == EFunction.ETemplate)
						DefaultTemplateDefinitions.GetInstance().GetTemplateName(searchClause.ClauseLhs.TemplateTagId);
				}
			}
		}

		#endregion // Search Functions

		#region Related Searches

		/// <summary>
		/// A bubble-style reorder. Each pass moves the first pair it finds in the wrong order and
		/// starts again, until a full pass moves nothing. Only searches on the same primary channel
		/// are related. With isBaseSearchFirst the referenced search ends up before the one that
		/// references it. Cyclic references would loop forever.
		/// </summary>
		public IList<Search> OrganizeSearches(IList<Search> searchList, bool isBaseSearchFirst)
		{
			List<Search> organizedSearches = new List<Search>();

			// Set the organized list to the orig
			foreach (var search in searchList)
			{
				organizedSearches.Add(search);
			}

			// Loop until list is sorted
			bool searchDefsAreSorted = true;
			while (searchDefsAreSorted)
			{
				searchDefsAreSorted = false;
				foreach (var testSearch in organizedSearches.ToList())
				{
					// Iterate through the search clauses
					foreach (SearchClause searchClause in testSearch.SearchDefinition.SearchClauses)
					{
						// Check for search clause relationship
						if (searchClause.ClauseLhs.Function == EFunction.ESearch)
						{
							// Get the index of testSearch
							int testSearchIndex = organizedSearches.FindIndex((Search x) =>
								{
									return x.PrimaryChannel.Id == testSearch.PrimaryChannel.Id &&
										x.SearchDefinition.Id == testSearch.SearchDefinition.Id;
								});

							// Get the index of the related algo
							int relatedSearchIndex = organizedSearches.FindIndex((Search x) =>
								{
									return x.PrimaryChannel.Id == testSearch.PrimaryChannel.Id &&
										x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId;
								});

							// If relative algo index is ahead of base algo index, move them out of order
							if (relatedSearchIndex >= 0)
							{
								// This comparison equals the flag when the referenced search is on
								// the wrong side. Example: base first, test at index 0 and related
								// at index 2, so the related search moves to index 0.
								if ((testSearchIndex < relatedSearchIndex) == isBaseSearchFirst)
								{
									Search searchObject = organizedSearches[relatedSearchIndex];
									organizedSearches.RemoveAt(relatedSearchIndex);
									organizedSearches.Insert(testSearchIndex, searchObject);
									searchDefsAreSorted = true;
									break;
								}
							}
						}
						else if (searchClause.ClauseLhs.Function == EFunction.ESeries)
						{
							// Get the index of testSearch
							int testSearchIndex = organizedSearches.FindIndex((Search x) =>
							{
								return
									x.PrimaryChannel.Id == testSearch.PrimaryChannel.Id
									&& x.SearchDefinition.Id == testSearch.SearchDefinition.Id;
							});

							// Get the index of the related algo
							int relatedSearchIndex = organizedSearches.FindIndex((Search x) =>
							{
								return
									x.PrimaryChannel.Id == testSearch.PrimaryChannel.Id
									&& x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId;
							});

							// If relative algo index is ahead of base algo index, move them out of order
							if (relatedSearchIndex >= 0)
							{
								if ((testSearchIndex < relatedSearchIndex) == isBaseSearchFirst)
								{
									Search searchObject = organizedSearches[relatedSearchIndex];
									organizedSearches.RemoveAt(relatedSearchIndex);
									organizedSearches.Insert(testSearchIndex, searchObject);
									searchDefsAreSorted = true;
									break;
								}
							}
						}
					}
					if (searchDefsAreSorted)
						break;
				}
			}
			return organizedSearches;
		}

		/// <summary>
		/// Finds, by fixed-point iteration on the same channel, every search whose search or series
		/// clause refers to a search already in the list. The base search sits at index 0 as a seed
		/// and is removed before returning.
		/// </summary>
		public IList<Search> GetDecendentSearches(Search baseSearch)
		{
			List<Search> decendentList = new List<Search>();
			int newEntries = 0;
			decendentList.Add(baseSearch);

			// Loop if new dependent searches were added...
			// ...copy list because we will be appending
			while (true)
			{
				foreach (var affectedSearch in decendentList.ToList())
				{
					foreach (var combSearch in Searches)
					{
						if (combSearch.PrimaryChannel.Id == affectedSearch.PrimaryChannel.Id &&
							combSearch.SearchDefinition.Id != affectedSearch.SearchDefinition.Id)
						{
							foreach (SearchClause searchClause in combSearch.SearchDefinition.SearchClauses)
							{
								if ((searchClause.ClauseLhs.Function == EFunction.ESearch &&
									searchClause.ClauseLhs.SearchDefinitionId == affectedSearch.SearchDefinition.Id) ||
									(searchClause.ClauseLhs.Function == EFunction.ESeries &&
										searchClause.ClauseLhs.SearchDefinitionId == affectedSearch.SearchDefinition.Id))
								{
									if (false == decendentList.Exists(x =>
										{
											return
												x.PrimaryChannel.Id == combSearch.PrimaryChannel.Id
												&& x.SearchDefinition.Id == combSearch.SearchDefinition.Id;
										}))
									{
										decendentList.Add(combSearch);
										newEntries++;
									}
								}

							}
						}
					}
				}
				if (newEntries > 0)
				{
					newEntries = 0;
					continue;
				}
				break;
			}

			decendentList.RemoveAt(0);
			return decendentList;
		}

		/// <summary>
		/// Follows search and series clauses upward on the same channel. First throws
		/// InvalidOperationException when a referenced search is absent, so the null check never
		/// fires. The seed at index 0 is removed at the end.
		/// </summary>
		public IList<Search> GetAncestorSearches(Search search)
		{
			List<Search> ancestorList = new List<Search>();
			int newEntries = 0;
			ancestorList.Add(search);

			// Loop if new dependent searches were added...
			// ...copy list because we will be appending
			while (true)
			{
				foreach (var affectedSearch in ancestorList.ToList())
				{
					// Only test if the search definition exists
					if (affectedSearch.SearchDefinition != null)
					{
						foreach (SearchClause searchClause in affectedSearch.SearchDefinition.SearchClauses)
						{
							if (searchClause.ClauseLhs.Function == EFunction.ESearch)
							{

								if (false ==
									ancestorList.Exists(x =>
										{
											return
												x.PrimaryChannel.Id == affectedSearch.PrimaryChannel.Id
												&& x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId;
										}))
								{
									Search ancestorSearch = Searches.First(x =>
										{
											return
												x.PrimaryChannel.Id == affectedSearch.PrimaryChannel.Id
												&& x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId;
										});

									if (ancestorSearch == null)
										throw (new Exception("Entry not found"));
									else
									{
										ancestorList.Add(ancestorSearch);
										newEntries++;
									}
								}
							}

							if (searchClause.ClauseLhs.Function == EFunction.ESeries)
							{
								if (false ==
									ancestorList.Exists(x =>
									{
										return
											x.PrimaryChannel.Id == affectedSearch.PrimaryChannel.Id
											&& x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId;
									}))
								{
									Search ancestorSearch = Searches.First(x =>
									{
										return
											x.PrimaryChannel.Id == affectedSearch.PrimaryChannel.Id
											&& x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId;
									});

									if (ancestorSearch == null)
										throw (new Exception("Entry not found"));
									else
									{
										ancestorList.Add(ancestorSearch);
										newEntries++;
									}
								}
							}
						}
					}
				}
				if (newEntries > 0)
				{
					newEntries = 0;
					continue;
				}
				break;
			}

			ancestorList.RemoveAt(0);
			return ancestorList;
		}

		/// <summary>
		/// Returns a list of all search definitions that have been assigned to
		/// at least 1 channel for this subject.
		/// </summary>
		/// <returns></returns>
		public IList<SearchDefinition> GetAssociatedSearchDefinitions()
		{
			lock (_lock)
			{
				List<SearchDefinition> associatedSearchDefinitions = new List<SearchDefinition>();

				foreach (var search in Searches)
				{
					// Does not contain search def
					if (false == associatedSearchDefinitions.Exists(x => x.Id == search.SearchDefinition.Id))
					{
						associatedSearchDefinitions.Add(search.SearchDefinition);
					}
				}
				return associatedSearchDefinitions;
			}
		}

		/// <summary>
		/// Same walk as the single-search overload, but seeded with several searches. When
		/// includeParentSearches is false, every seed is filtered out by channel and definition id.
		/// </summary>
		public IList<Search> GetDecendentSearches(IList<Search> searches, bool includeParentSearches)
		{
			lock (_lock)
			{
				List<Search> decendentList = new List<Search>();
				int newEntries = 0;

				foreach (var search in searches)
				{
					decendentList.Add(search);
				}

				// Loop if new dependent searches were added...
				// ...copy list because we will be appending
				while (true)
				{
					foreach (var affectedSearch in decendentList.ToList())
					{
						// Only test if the search definition exists
						if (affectedSearch.SearchDefinition != null)
						{
							Guid affectedSearchDefId = affectedSearch.SearchDefinition.Id;

							// Go through each search...
							// ...see if the Search Definition is a dependent of any...
							// ...search definitions of the searches of the same channels...
							// ...Add to list if it is
							foreach (var combSearch in Searches)
							{
								if (combSearch.PrimaryChannel.Id == affectedSearch.PrimaryChannel.Id &&
									combSearch.SearchDefinition.Id != affectedSearch.SearchDefinition.Id)
								{
									foreach (SearchClause searchClause in combSearch.SearchDefinition.SearchClauses)
									{
										if ((searchClause.ClauseLhs.Function == EFunction.ESearch &&
											searchClause.ClauseLhs.SearchDefinitionId == affectedSearchDefId) ||
											(searchClause.ClauseLhs.Function == EFunction.ESeries &&
												searchClause.ClauseLhs.SearchDefinitionId == affectedSearchDefId))
										{
											if (false == decendentList.Exists(x =>
												{
													return
														x.PrimaryChannel.Id == combSearch.PrimaryChannel.Id
														&& x.SearchDefinition.Id == combSearch.SearchDefinition.Id;
												}))
											{
												decendentList.Add(combSearch);
												newEntries++;
											}
										}
									}
								}
							}
						}
					}

					// If new entries loop again
					if (newEntries > 0)
					{
						newEntries = 0;
						continue;
					}
					break;
				}

				if (includeParentSearches)
					return decendentList;
				else
				{
					var returnList = new List<Search>();

					foreach (var search in decendentList)
					{
						if (false == searches.ToList().Exists(x =>
							{
								return
									x.PrimaryChannel.Id == search.PrimaryChannel.Id
									&& x.SearchDefinition.Id == search.SearchDefinition.Id;
							}))
						{
							returnList.Add(search);
						}
					}
					return returnList;
				}
			}
		}

		/// <summary>
		/// Seeds with several searches and follows references upward. When includeChildSearches is
		/// false, the seeds are removed from the result by channel and definition id.
		/// </summary>
		public IList<Search> GetAncestorSearches(IList<Search> searches, bool includeChildSearches)
		{
			lock (_lock)
			{
				List<Search> ancestorList = new List<Search>();
				int newEntries = 0;

				foreach (var search in searches)
				{
					ancestorList.Add(search);
				}

				// Loop if new dependent searches were added...
				// ...copy list because we will be appending
				while (true)
				{
					foreach (var affectedSearch in ancestorList.ToList())
					{
						// Only test if the search definition exists
						if (affectedSearch.SearchDefinition != null)
						{
							foreach (SearchClause searchClause in affectedSearch.SearchDefinition.SearchClauses)
							{
								if (searchClause.ClauseLhs.Function == EFunction.ESearch)
								{

									if (false == ancestorList.Exists(x =>
											{
												return
													x.PrimaryChannel.Id == affectedSearch.PrimaryChannel.Id
													&& x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId;
											}))
									{
										Search ancestorSearch = Searches.First(x =>
											{
												return
													x.PrimaryChannel.Id == affectedSearch.PrimaryChannel.Id
													&& x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId;
											});

										if (ancestorSearch == null)
											throw (new Exception("Entry not found"));
										else
										{
											ancestorList.Add(ancestorSearch);
											newEntries++;
										}
									}
								}

								if (searchClause.ClauseLhs.Function == EFunction.ESeries)
								{

									if (false == ancestorList.Exists(x =>
										{
											return
												x.PrimaryChannel.Id == affectedSearch.PrimaryChannel.Id
												&& x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId;
										}))
									{
										Search ancestorSearch = Searches.First(x =>
											{
												return
													x.PrimaryChannel.Id == affectedSearch.PrimaryChannel.Id
													&& x.SearchDefinition.Id == searchClause.ClauseLhs.SearchDefinitionId;
											});

										if (ancestorSearch == null)
											throw (new Exception("Entry not found"));
										else
										{
											ancestorList.Add(ancestorSearch);
											newEntries++;
										}
									}
								}
							}
						}
					}
					if (newEntries > 0)
					{
						newEntries = 0;
						continue;
					}
					break;
				}

				if (includeChildSearches)
					return ancestorList;
				else
				{
					var returnList = new List<Search>();

					foreach (var search in ancestorList)
					{
						if (false == searches.ToList().Exists(x =>
							{
								return
									x.PrimaryChannel.Id == search.PrimaryChannel.Id
									&& x.SearchDefinition.Id == search.SearchDefinition.Id;
							}))
						{
							returnList.Add(search);
						}
					}
					return returnList;
				}
			}
		}

		/// <summary>
		/// Works on definitions rather than searches, so there is no channel restriction. The seed
		/// stays at index 0 and is dropped when includeParentSearchDef is false.
		/// </summary>
		public IList<SearchDefinition> GetDecendentSearchDefinitions(SearchDefinition searchDefinition, bool includeParentSearchDef)
		{
			lock (_lock)
			{
				List<SearchDefinition> decendentList = new List<SearchDefinition>();
				int newEntries = 0;
				decendentList.Add(searchDefinition);

				// Loop if new dependent searches were added...
				// ...copy list because we will be appending
				while (true)
				{
					foreach (var affectedSearchDef in decendentList.ToList())
					{
						foreach (var combSearchDef in SearchDefinitions)
						{
							if (combSearchDef.Id != affectedSearchDef.Id)
							{
								foreach (SearchClause searchClause in combSearchDef.SearchClauses)
								{
									if ((searchClause.ClauseLhs.Function == EFunction.ESearch &&
										searchClause.ClauseLhs.SearchDefinitionId == affectedSearchDef.Id) ||
										(searchClause.ClauseLhs.Function == EFunction.ESeries &&
											searchClause.ClauseLhs.SearchDefinitionId == affectedSearchDef.Id))
									{
										if (false == decendentList.Exists(x => x.Id == combSearchDef.Id))
										{
											decendentList.Add(combSearchDef);
											newEntries++;
										}
									}

								}
							}
						}
					}
					if (newEntries > 0)
					{
						newEntries = 0;
						continue;
					}
					break;
				}

				if (includeParentSearchDef)
					return decendentList;
				else
				{
					decendentList.RemoveAt(0);
					return decendentList;
				}
			}
		}

		/// <summary>
		/// This sort may have a hole in it. It fixes base/relative relationship for
		/// Search functions, but what if it's a series? We're only testing at the channel level here.
		/// </summary>
		/// <param name="searchDefs"></param>
		/// <param name="isBaseSearchDefFirst"></param>
		/// <returns></returns>
		public IList<SearchDefinition> OrganizeSearchDefinitions(IList<SearchDefinition> searchDefs, bool isBaseSearchDefFirst)
		{
			List<SearchDefinition> organizedSearchDefs = new List<SearchDefinition>();

			// Set the organized list to the orig
			foreach (var searchDef in searchDefs)
			{
				organizedSearchDefs.Add(searchDef);
			}

			// Loop until list is sorted
			bool searchDefsAreSorted = true;
			while (searchDefsAreSorted)
			{
				searchDefsAreSorted = false;
				foreach (var testSearchDef in organizedSearchDefs.ToList())
				{
					// Iterate through the search clauses
					foreach (SearchClause searchClause in testSearchDef.SearchClauses)
					{
						// Check for search clause relationship
						if (searchClause.ClauseLhs.Function == EFunction.ESearch)
						{
							// Get the index of testSearch
							int testSearchDefIndex = organizedSearchDefs.FindIndex((SearchDefinition x) =>
								{
									return x.Id == testSearchDef.Id;
								});

							// Get the index of the related algo
							int relatedSearchIndex = organizedSearchDefs.FindIndex((SearchDefinition x) =>
								{
									return x.Id == searchClause.ClauseLhs.SearchDefinitionId;
								});

							// If related index > 0 and relative algo index is ahead of base algo index, move them out of order
							if (relatedSearchIndex >= 0)
							{
								if ((testSearchDefIndex < relatedSearchIndex) == isBaseSearchDefFirst)
								{
									SearchDefinition searchDefinition = organizedSearchDefs[relatedSearchIndex];
									organizedSearchDefs.RemoveAt(relatedSearchIndex);
									organizedSearchDefs.Insert(testSearchDefIndex, searchDefinition);
									searchDefsAreSorted = true;
									break;
								}
							}
						}
						else if (searchClause.ClauseLhs.Function == EFunction.ESeries)
						{
							// Get the index of testSearch
							int testSearchDefIndex = organizedSearchDefs.FindIndex((SearchDefinition x) =>
							{
								return x.Id == testSearchDef.Id;
							});

							// Get the index of the related algo
							int relatedSearchIndex = organizedSearchDefs.FindIndex((SearchDefinition x) =>
							{
								return x.Id == searchClause.ClauseLhs.SearchDefinitionId;
							});

							// If related index > 0 and relative algo index is ahead of base algo index, move them out of order
							if (relatedSearchIndex >= 0)
							{
								if ((testSearchDefIndex < relatedSearchIndex) == isBaseSearchDefFirst)
								{
									SearchDefinition searchDefinition = organizedSearchDefs[relatedSearchIndex];
									organizedSearchDefs.RemoveAt(relatedSearchIndex);
									organizedSearchDefs.Insert(testSearchDefIndex, searchDefinition);
									searchDefsAreSorted = true;
									break;
								}
							}
						}
					}
					if (searchDefsAreSorted)
						break;
				}
			}
			return organizedSearchDefs;
		}

		/// <summary>
		/// A definition counts as associated when any current search uses it. Stored channel
		/// associations are not consulted.
		/// </summary>
		public bool IsSearchDefinitionAssociated(Guid searchDefId)
		{
			lock (_lock)
			{
				foreach (var search in Searches)
				{
					if (search.SearchDefinition.Id == searchDefId)
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Tries name_Copy, then name_Copy2, name_Copy3 and so on, rescanning after each clash.
		/// Example: if "A_Copy" and "A_Copy2" exist, the result is "A_Copy3".
		/// </summary>
		public string GetUniqueCopyName(string name)
		{
			bool foundMatch;

			string newName = name + "_Copy";
			int copyCount = 1;

			do
			{
				foundMatch = false;
				foreach (var def in SearchDefinitions)
				{
					if (def.Name == newName)
					{
						foundMatch = true;
						copyCount++;

						newName = name + "_Copy" + copyCount;
					}
				}
			} while (foundMatch == true);

			return newName;
		}

		#endregion // Related Searches

		#region Display

		/// <summary>
		/// Should be used on the UI Thread
		/// </summary>
		/// <returns></returns>
		public IList<Search> GetSearches()
		{
			lock (_lock)
			{
				return Searches.ToList();
			}
		}


		/// <summary>
		/// Returns a list of all search definitions that have been associated with a channel
		/// of the current review config.
		/// </summary>
		/// <returns></returns>
		public IList<SearchDefinition> GetActiveSearchDefinitions()
		{
			lock (_lock)
			{
				List<SearchDefinition> activeSearchDefinitions = new List<SearchDefinition>();

				foreach (var search in Searches)
				{
					if (false == activeSearchDefinitions.Exists(x => x.Id == search.SearchDefinition.Id))
					{
						activeSearchDefinitions.Add(search.SearchDefinition);
					}
				}
				return activeSearchDefinitions;
			}
		}

		public IList<SearchDefinition> GetDisplayableSearchDefinitions(long channelId)
		{
			lock (_lock)
			{
				List<SearchDefinition> activeSearchDefinitions = new List<SearchDefinition>();

				foreach (var search in Searches.Where(x => x.PrimaryChannel.Id == channelId && x.SearchDefinition.IsBackgroundColorDisplayed))
				{
					if (false == activeSearchDefinitions.Exists(x => x.Id == search.SearchDefinition.Id))
					{
						activeSearchDefinitions.Add(search.SearchDefinition);
					}
				}
				return activeSearchDefinitions;
			}
		}

		#endregion // Display

		#region Blank Subject

		public void ClearSearches()
		{
			lock (_lock)
			{
				Searches.Clear();
			}
		}

		#endregion // Blank Subject

		#region Channel SearchDefinition Association

		/// <summary>
		/// Returns null rather than an empty list when there are no associations, when the channel
		/// is not loaded, or when the channel has no entry. Callers must handle the null.
		/// </summary>
		public IList<Guid> GetValidChannelAssociatedSearchDefinitions(long channelId, IReviewConfig reviewConfig)
		{
			lock (_lock)
			{
				List<Guid> guids;

				// Do the valid checks
				if (_channelIdToSearchDefinitionIdsDict.Count > 0)
				{
					// Is channel in config?
					if (reviewConfig.GetChannels().ToList().Exists(x => x.Id == channelId))
					{
						// Get channel's associations
						if (_channelIdToSearchDefinitionIdsDict.TryGetValue(channelId, out guids))
						{
							// Add valid
							List<SearchDefinition> validSearchDefs = GetValidSearchDefinitions(reviewConfig).ToList();
							List<Guid> ret = new List<Guid>();
							foreach (Guid searchDefId in guids)
							{
								if (validSearchDefs.Exists(x => x.Id == searchDefId))
								{
									ret.Add(searchDefId);
								}
							}

							return ret;
						}
					}
				}
				return null;
			}
		}

		public bool IsChannelSearchDefinitionAssociationPartOfConfig(long channelId, Guid searchDefId)
		{
			lock (_lock)
			{
				List<Guid> guids;

				// Do the valid checks
				if (_channelIdToSearchDefinitionIdsDict.Count > 0)
					if (_channelIdToSearchDefinitionIdsDict.TryGetValue(channelId, out guids))
						if (guids != null)
							return guids.Contains(searchDefId);

				return false;
			}
		}

		/// <summary>
		/// A channel is listed only when it is loaded and at least one of its associated
		/// definitions is valid for the current subjects.
		/// </summary>
		public IList<long> GetChannelsWithValidAssociations(IReviewConfig reviewConfig)
		{
			lock (_lock)
			{
				List<long> channelIds = new List<long>();

				var channels = reviewConfig.GetChannels().ToList();
				var searchDefs = GetValidSearchDefinitions(reviewConfig).ToList();
				foreach (var channelSearchDefinitionAssociationsPair in _channelIdToSearchDefinitionIdsDict)
				{
					// Make sure channel is still there
					if (channels.Exists(x => x.Id == channelSearchDefinitionAssociationsPair.Key))
					{
						// Make sure search def is still there
						bool foundSearchDef = false;
						foreach (var searchDefId in channelSearchDefinitionAssociationsPair.Value)
						{
							if (searchDefs.Exists(x => x.Id == searchDefId))
							{
								foundSearchDef = true;
								break;
							}
						}
						if (foundSearchDef)
							channelIds.Add(channelSearchDefinitionAssociationsPair.Key);
					}
				}

				return channelIds;
			}
		}

		#endregion // Channel SearchDefinition Association
	}
}
