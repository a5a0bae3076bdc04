/*
 * Loads the default advanced searches once per process from an XML file beside the application,
 * seeding that file from an embedded resource when it is missing. Each Search element becomes a
 * SearchDefinition after its Clause elements and their Input children are parsed, with enum
 * display names, algorithm abbreviations, template names and earlier searches' names resolved to
 * codes or ids. A malformed search is logged and skipped without affecting the others, and a
 * search whose nesting levels fail the check is dropped. GetInstance builds and caches the
 * instance; ClearDefaultSearchDefinitions drops it so the next call reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Garrezo.AdvancedSearch.Helpers;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Resources;
using Garrezo.Logger;

namespace Garrezo.AdvancedSearch.Models.Configuration
{
	public class DefaultSearchDefinitions
	{
		public const string DefaultSearchFile = "AdvancedSearch_DefaultSearches.XML";
		/// <summary>
		/// Cached instance shared by all callers; it is set by GetInstance and cleared only by
		/// ClearDefaultSearchDefinitions.
		/// </summary>
		private static DefaultSearchDefinitions _defaultSearchDefs;
		/// <summary>
		/// Used during loading to turn algorithm abbreviations into codes and to validate and look
		/// up algorithm parameters.
		/// </summary>
		private readonly IReviewConfig _reviewConfig;

		public List<SearchDefinition> SearchDefinitions { get; private set; }

		/// <summary>
		/// Computed when the instance is created; BaseDirectory normally ends with a separator, so
		/// the file name is simply appended.
		/// </summary>
		public string DefaultSearchFileFullName = AppDomain.CurrentDomain.BaseDirectory + DefaultSearchFile;

		private DefaultSearchDefinitions(IReviewConfig reviewConfig)
		{
			_reviewConfig = reviewConfig;
			SearchDefinitions = new List<SearchDefinition>();
		}

		/// <summary>
		/// Only the first call's reviewConfig is used, because later arguments are ignored until
		/// the cache is cleared. The whole file read and XML parse happen inside that first call.
		/// </summary>
		public static DefaultSearchDefinitions GetInstance(IReviewConfig reviewConfig)
		{
			if (_defaultSearchDefs == null)
			{
				_defaultSearchDefs = new DefaultSearchDefinitions(reviewConfig);
				_defaultSearchDefs.LoadSearchDefinitions();
			}
			return _defaultSearchDefs;
		}

		/// <summary>
		/// The next GetInstance builds a new instance and rereads the file; instances already
		/// handed out keep their loaded lists.
		/// </summary>
		public static void ClearDefaultSearchDefinitions()
		{
			_defaultSearchDefs = null;
		}

		private void LoadSearchDefinitions()
		{
			List<SearchDefinition> searchDefinitions;

			//Attempt to load search definitions from a user file, if it does not exist, use the code defaults.
			if (File.Exists(DefaultSearchFileFullName))
			{
				// A file that exists but cannot be read or parsed yields null, which leaves the
				// list empty instead of falling back to the embedded defaults.
				searchDefinitions = LoadSearchDefinitionsFromXmlFile(DefaultSearchFileFullName);
			}
			else
			{
				//Load the hardcoded default search definitions
				searchDefinitions = LoadSearchDefinitionsFromString(Resource1.DefaultSearches);
				// Writes the embedded text out so later loads read the file; a failed write is
				// only logged, and the parsed defaults are still used.
				WriteSearchDefinitionsToFile();
			}

			//Consume the loaded search definitions
			if (searchDefinitions != null)
			{
				// The list starts empty from the constructor and is filled once per instance.
				SearchDefinitions.AddRange(searchDefinitions);
			}
		}

		/// <summary>
		/// Only IOException is caught and turned into a null result, so other failures, such as
		/// denied access, reach the caller.
		/// </summary>
		public List<SearchDefinition> LoadSearchDefinitionsFromXmlFile(string fileName)
		{
			string xmlString = null;
			try
			{
				using (var xmlStreamReader = new StreamReader(fileName))
				{
					xmlString = xmlStreamReader.ReadToEnd();
				}
			}
			catch (IOException e)
			{
				GarrezoLogger.WarningFormat("AdvancedSearchConfig : {0}() Unable to read {1} ({2}) ", "LoadSearchesFromXmlFile", fileName, e.Message);
			}
			if (xmlString == null)
			{
				return null;
			}
			return LoadSearchDefinitionsFromString(xmlString);
		}

		/// <summary>
		/// Bad content never throws out of here: unparsable XML returns null, and a faulty search
		/// is logged and skipped. Searches are handled in document order, which matters because a
		/// clause can refer only to searches accepted before it.
		/// </summary>
		private List<SearchDefinition> LoadSearchDefinitionsFromString(string xmlString)
		{
			// These three values identify the current search in the error log, and they are reset
			// for each search so a failure reports that search's name, species and clause number.
			string attribute = "Unknown Search";
			string species = "Unknown Species";
			int clauseIndex = 0;
			var searches = new List<SearchDefinition>();
			XDocument xDoc;
			try
			{
				xDoc = XDocument.Parse(xmlString);
			}
			catch (XmlException e)
			{
				GarrezoLogger.Warning(string.Format("AdvancedSearchConfig : {0}() : Error parsing XML: {1} ", "LoadSearchesFromString", e.Message));
				return null;
			}

			var templateDefDictionary = DefaultTemplateDefinitions.GetInstance().TemplateDictionary;
			// For each species, maps the ids of already accepted searches to their names, so a
			// SearchName reference only resolves to an earlier valid search of the same species.
			IDictionary<ESpecies, Dictionary<Guid, string>> speciesIdDictionary = new Dictionary<ESpecies, Dictionary<Guid, string>>();
			foreach (var search in xDoc.Descendants("Search"))
			{
				try
				{
					List<SearchClause> searchClauses = new List<SearchClause>();
					clauseIndex = 0;
					attribute = "Unknown Search";
					species = "Unknown Species";
					string sAttrib;
					string error;
					// The chained assignment keeps the attribute name in error, so the exception
					// message says which attribute was missing or invalid.
					if (search.Attribute(error = sAttrib = "Name") == null)
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}
					attribute = search.Attribute(sAttrib).Value;

					if (search.Attribute(error = sAttrib = "Species") == null)
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}
					// The value is lowercased before it is matched against ESpecies display names;
					// error still holds Species if no match is found.
					species = search.Attribute(sAttrib).Value.ToLower();
					ESpecies specie;
					if (!EnumHelper<ESpecies>.GetValueFromDisplayName(species, out specie))
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}
					Dictionary<Guid, string> searchIdDictionary;
					if (!speciesIdDictionary.TryGetValue(specie, out searchIdDictionary))
					{
						speciesIdDictionary[specie] = searchIdDictionary = new Dictionary<Guid, string>();
					}

					// clauseIndex counts from 1, so a failure inside a clause is logged with that
					// clause's position.
					foreach (var clause in search.Elements("Clause"))
					{
						clauseIndex++;
						searchClauses.Add(GetClauseFromXmlElement(clause, out error, searchIdDictionary, templateDefDictionary));
					}

					var searchDef = new SearchDefinition(attribute, searchClauses, specie);
					// A search with bad nesting is skipped before it is registered, so later
					// SearchName references to it fail to resolve.
					if (!VerifySearch(searchDef))
					{
						GarrezoLogger.Warning("AdvancedSearchConfig : LoadSearchesFromString() Invalid Search Configuration");
						continue;
					}
					// Registered only after validation, keyed by the id that the SearchDefinition
					// carries.
					searchIdDictionary[searchDef.Id] = searchDef.Name;
					searches.Add(searchDef);
				}
				catch (InvalidDataException e)
				{
					string strError = string.Format("AdvancedSearchConfig : {0}() : Error parsing XML: {1} (Search Name={2}, Species={3}, Clause Index={4})", "LoadSearchesFromString", e.Message, attribute, species, clauseIndex);
					GarrezoLogger.Warning(strError);
				}
			}
			return searches;
		}

		/// <summary>
		/// Recomputes the path because it is static and has no instance field; any exception is
		/// logged and swallowed, so loading continues with the embedded defaults.
		/// </summary>
		private static void WriteSearchDefinitionsToFile()
		{
			try
			{
				string combinedFile = AppDomain.CurrentDomain.BaseDirectory + DefaultSearchFile;

				using (var sWriter = new StreamWriter(combinedFile))
				{
					sWriter.Write(Resource1.DefaultSearches);
				}
			}
			catch (Exception e)
			{
				GarrezoLogger.WarningFormat("AdvancedSearchConfig : {0}() Unable to write {1} ({2}) ", "WriteDefaultSearchesToFile", DefaultSearchFile, e.Message);
			}
		}

		/// <summary>
		/// Make sure that nesting levels are proper ( only increasing by 1, and returning to previously used nesting levels in sequence)
		/// and that the nesting levels is nonnegative.
		/// </summary>
		/// <param name="search"></param>
		/// <returns></returns>
		private static bool VerifySearch(SearchDefinition search)
		{
			// nestedLevel counts the open levels. Trace 0,1,2,0: levels 1 and 2 each open one,
			// giving 1 then 2, and the drop of 2 back to 0 closes both, so the search passes. For
			// 0,2,0, the jump to 2 opens only one level, so the drop of 2 exceeds the single open
			// level and the search fails.
			int clauseCount = 0;
			int nestedLevel = 0;
			int prevNestedLevel = 0;
			foreach (var clause in search.SearchClauses)
			{
				// The first clause must sit at level 0, and this rejection is not logged.
				if (clauseCount == 0 && clause.NestedLevel != 0) return false;
				if (clause.NestedLevel < 0)
				{
					GarrezoLogger.Warning("AdvancedSearchConfig : VerifySearch() : Search contains a negative nesting level");
					return false;
				}
				if (clause.NestedLevel > prevNestedLevel)
				{
					nestedLevel++;
				}
				if (prevNestedLevel - clause.NestedLevel > nestedLevel)
				{
					GarrezoLogger.Warning("AdvancedSearchConfig : VerifySearch() : Search contains an illegal nesting sequence");
					return false;
				}
				if (clause.NestedLevel < prevNestedLevel)
				{
					nestedLevel -= (prevNestedLevel - clause.NestedLevel);
				}
				// Resynchronizes the counter so that a clause above level 0 always counts as at
				// least one open level, as in 0,2,1.
				if (nestedLevel == 0 && clause.NestedLevel > 0)
				{
					nestedLevel = 1;
				}
				if (clauseCount == search.SearchClauses.Count && nestedLevel != clause.NestedLevel)
				{
					GarrezoLogger.Warning("AdvancedSearchConfig : VerifySearch() : Search contains an illegal nesting sequence");
					return false;
				}
				prevNestedLevel = clause.NestedLevel;
				clauseCount++;
			}
			return true;
		}

		/// <summary>
		/// Builds one clause and throws InvalidDataException naming the first missing or invalid
		/// attribute. Fields that a function does not use keep their defaults: Guid.Empty ids and
		/// zero interval and offset.
		/// </summary>
		private SearchClause GetClauseFromXmlElement(XElement clause, out string error,
												IDictionary<Guid, string> searchIdDictionary,
												IDictionary<Guid, string> templateTags)
		{
			//compose ClauseLHSInput
			ClauseLhsInput algorithmOne = null;
			ClauseLhsInput algorithmTwo = null;
			Guid searchId = Guid.Empty;
			Guid templateId = Guid.Empty;
			int cycleInterval = 0;
			int searchOffset = 0;
			// Descendants finds Input elements at any depth. Only the first two are used, and if
			// there are none, both inputs stay null and no error is raised.
			var inputElements = clause.Descendants("Input");
			// Materializes the query once so the Any, Count and ElementAt calls do not
			// re-enumerate it.
			var inputs = inputElements as IList<XElement> ?? inputElements.ToList();

			if (inputs.Any())
			{	//at least 1
				// A null result means GetInputFromXmlElement rejected the input, and its error
				// names the attribute it was checking.
				if ((algorithmOne = GetInputFromXmlElement(inputs.ElementAt(0), out error)) == null)
				{
					throw new InvalidDataException(string.Format("Attribute={0}", error));
				}
			}
			if (inputs.Count() > 1)
			{	//optional 2
				if ((algorithmTwo = GetInputFromXmlElement(inputs.ElementAt(1), out error)) == null)
				{
					throw new InvalidDataException(string.Format("Attribute={0}", error));
				}
			}

			EFunction function;
			string sAttrib;
			if (clause.Attribute(error = sAttrib = "Function") == null)
			{
				throw new InvalidDataException(string.Format("Attribute={0}", error));
			}
			if (!EnumHelper<EFunction>.GetValueFromDisplayName(clause.Attribute(sAttrib).Value, out function))
			{
				throw new InvalidDataException(string.Format("Attribute={0}", error));
			}

			int nestedLevel;
			if (clause.Attribute(error = sAttrib = "NestedLevel") == null)
			{
				throw new InvalidDataException(string.Format("Attribute={0}", error));
			}
			if (!int.TryParse(clause.Attribute(sAttrib).Value, out nestedLevel))
			{
				throw new InvalidDataException(string.Format("Attribute={0}", error));
			}
			
			EBoolAction booleanAction;
			if (clause.Attribute(error = sAttrib = "And_Or") == null)
			{
				throw new InvalidDataException(string.Format("Attribute={0}", error));
			}
			// And_Or is uppercased before matching, whereas Function and Operator must match their
			// display names as written.
			if (!EnumHelper<EBoolAction>.GetValueFromDisplayName(clause.Attribute(sAttrib).Value.ToUpper(), out booleanAction))
			{
				throw new InvalidDataException(string.Format("Attribute={0}", error));
			}
			
			EOperator op;
			if (clause.Attribute(error = sAttrib = "Operator") == null)
			{
				throw new InvalidDataException(string.Format("Attribute={0}", error));
			}
			if (!EnumHelper<EOperator>.GetValueFromDisplayName(clause.Attribute(sAttrib).Value, out op))
			{
				throw new InvalidDataException(string.Format("Attribute={0}", error));
			}

			// The function decides which extra attributes are read and what the right-hand value
			// is. Value and change functions and series take a number, ERealTime takes a converted
			// time of day, and search and template references take true. Any other function yields
			// null.
			switch (function)
			{
				case EFunction.EValue:
				case EFunction.EIncrease:
				case EFunction.EDecrease:
				case EFunction.EChange:
				case EFunction.EPercIncrease:
				case EFunction.EPercDecrease:
				case EFunction.EPercChange:
					{
						//parse value
						float value;
						if (clause.Attribute(error = sAttrib = "Value") == null)
						{
							throw new InvalidDataException(string.Format("Attribute={0}", error));
						}
						// float.TryParse without a format provider uses the current culture, so
						// the accepted decimal separator follows the machine's settings.
						if (!float.TryParse(clause.Attribute(sAttrib).Value, out value))
						{
							throw new InvalidDataException(string.Format("Attribute={0}", error));
						}
						//compose clauselhs
						var lhs = new ClauseLhs(function, algorithmOne, algorithmTwo, searchId, templateId, cycleInterval, searchOffset);
						//compose searchclause
						var sc = new SearchClause(nestedLevel, booleanAction, lhs, op, value);
						return sc;
					}

				case EFunction.ERealTime:
					{
						//parse value
						float value;
						if (clause.Attribute(error = sAttrib = "Value") == null)
						{
							throw new InvalidDataException(string.Format("Attribute={0}", error));
						}
						// The time string is validated first, and only then converted by
						// TimeHelper into the float the clause compares against.
						if (!TimeHelper.IsTimeOfDayFormatValid(clause.Attribute(sAttrib).Value))
						{
							throw new InvalidDataException(string.Format("Attribute={0}", error));
						}
						value = TimeHelper.GetFloatFromRealTimeString(clause.Attribute(sAttrib).Value);
						//compose clauselhs
						var lhs = new ClauseLhs(function, algorithmOne, algorithmTwo, searchId, templateId, cycleInterval, searchOffset);
						//compose searchclause
						var sc = new SearchClause(nestedLevel, booleanAction, lhs, op, value);
						return sc;
					}

				case EFunction.ESearch:
					//parse search name
					if (clause.Attribute(error = sAttrib = "SearchName") == null)
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}
					string attrb = sAttrib;
					// Resolves the name to the id of an earlier accepted search of this species;
					// an unknown name yields the default key Guid.Empty and is rejected.
					searchId = searchIdDictionary.FirstOrDefault(x => x.Value == clause.Attribute(attrb).Value).Key;
					if (Guid.Empty == searchId)
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}

					//parse search offset
					if (clause.Attribute(error = sAttrib = "SearchOffset") == null)
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}
					if (!int.TryParse(clause.Attribute(sAttrib).Value, out searchOffset))
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}
					//compose clauselhs
					var searchLhs = new ClauseLhs(function, algorithmOne, algorithmTwo, searchId, templateId, cycleInterval, searchOffset);
					//compose searchclause
					var searchClause = new SearchClause(nestedLevel, booleanAction, searchLhs, op, true);
					return searchClause;

				case EFunction.ETemplate:
					//parse template name
					if (clause.Attribute(error = sAttrib = "TemplateName") == null)
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}
					// Template names resolve through the shared template dictionary in the same
					// way, with Guid.Empty meaning no match.
					templateId = templateTags.FirstOrDefault(x => x.Value == clause.Attribute(sAttrib).Value).Key;
					if (Guid.Empty == templateId)
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}
					//compose clauselhs
					var templateLhs = new ClauseLhs(function, algorithmOne, algorithmTwo, searchId, templateId, cycleInterval, searchOffset);
					//compose searchclause
					var templateClause = new SearchClause(nestedLevel, booleanAction, templateLhs, op, true);
					return templateClause;

				// A series clause needs a numeric Value, a resolvable SearchName and an integer
				// CycleInterval; SearchOffset is not read and stays 0.
				case EFunction.ESeries:
					//parse value
					float seriesValue;
					if (clause.Attribute(error = sAttrib = "Value") == null)
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}
					if (!float.TryParse(clause.Attribute(sAttrib).Value, out seriesValue))
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}
					//parse search name
					if (clause.Attribute(error = sAttrib = "SearchName") == null)
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}
					string attrb1 = sAttrib;
					searchId = searchIdDictionary.FirstOrDefault(x => x.Value == clause.Attribute(attrb1).Value).Key;
					if (Guid.Empty == searchId)
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}
					//parse cycle interval
					if (clause.Attribute(error = sAttrib = "CycleInterval") == null)
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}
					if (!int.TryParse(clause.Attribute(sAttrib).Value, out cycleInterval))
					{
						throw new InvalidDataException(string.Format("Attribute={0}", error));
					}
					//compose clauselhs
					var seriesLhs = new ClauseLhs(function, algorithmOne, algorithmTwo, searchId, templateId, cycleInterval, searchOffset);
					//compose searchclause
					var seriesClause = new SearchClause(nestedLevel, booleanAction, seriesLhs, op, seriesValue);
					return seriesClause;


				default:
					return null;
			}
		}

		/// <summary>
		/// Returns null instead of throwing on any missing or invalid attribute, and leaves error
		/// set to the attribute being checked; an empty Algorithm also returns null with error set
		/// to Algorithm.
		/// </summary>
		private ClauseLhsInput GetInputFromXmlElement(XElement input, out string error)
		{
			string sAttrib;
			if (input.Attribute(error = sAttrib = "Algorithm") == null)
			{
				return null;
			}
			if (string.Empty == input.Attribute(sAttrib).Value)
			{
				return null;
			}
			string algStr = input.Attribute(sAttrib).Value;
			int algCode = _reviewConfig.GetAlgorithmCodeFromAbbreviation(algStr);

			int dataIndex;
			if (input.Attribute(error = sAttrib = "AlgorithmIndex") == null)
			{
				return null;
			}
			if (!int.TryParse(input.Attribute(sAttrib).Value, out dataIndex))
			{
				return null;
			}

			if (input.Attribute(error = sAttrib = "Param") == null)
			{
				return null;
			}
			string paramStr = input.Attribute(sAttrib).Value;
			// paramCode stays 0 when algCode is -1, so Param is required but not checked in that
			// case.
			int paramCode = 0;
			if (algCode != -1) //-1 is for quick searches, which do not have ALOC params
			{
				if (!_reviewConfig.LoadedAlgorithmInfosDictionary[algCode].IsParameterValid(paramStr))
				{
					return null;
				}
				paramCode = _reviewConfig.LoadedAlgorithmInfosDictionary[algCode].GetParameterId(paramStr);
			}

			ERange range;
			if (input.Attribute(error = sAttrib = "Range") == null)
			{
				return null;
			}
			// Range is matched against the short display names of ERange, not the full ones.
			if (!EnumHelper<ERange>.GetValueFromDisplayShortName(input.Attribute(sAttrib).Value, out range))
			{
				return null;
			}

			int rangeDataIndex;
			if (input.Attribute(error = sAttrib = "RangeOffset") == null)
			{
				return null;
			}
			if (!int.TryParse(input.Attribute(sAttrib).Value, out rangeDataIndex))
			{
				return null;
			}

			return new ClauseLhsInput(algCode, dataIndex, paramCode, range, rangeDataIndex);
		}
	}
}
