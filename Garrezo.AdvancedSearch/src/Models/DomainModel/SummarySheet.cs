/*
 * Models the sheets of a report layout and the tables and graphs placed on them, all serializable
 * as data contracts. SummarySheet and GroupSheet each hold lists of element descriptors, and their
 * GetDefault factories create one element of each supported kind, passing the sheet's own list so
 * the element can choose its name. Every element factory follows the same pattern: a name helper
 * scans existing names of the form "<prefix> N" and returns the next number, then fields are taken
 * from enum values and filtered by Garrezo version or sheet kind. Results tables and graphs also
 * group search definition ids by primary channel id. HeaderTable.Upgrade brings older header field
 * lists into the current layout.
 */
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    [DataContract]
    public class SummarySheet
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public List<HeaderTable> HeaderTables { get; set; }
        [DataMember]
        public List<SearchDefinitionTable> SearchDefinitionTables { get; set; }
        [DataMember]
        public List<ResultsTable> ResultTables { get; set; }
        [DataMember]
        public List<ResultsGraph> ResultGraphs { get; set; }

        /// <summary>
        /// Every list is created here so factories and callers can Add without null checks.
        /// </summary>
        public SummarySheet()
        {
            this.Name = "Summary Sheet";
            this.HeaderTables = new List<HeaderTable>();
            this.SearchDefinitionTables = new List<SearchDefinitionTable>();
            this.ResultTables = new List<ResultsTable>();
            this.ResultGraphs = new List<ResultsGraph>();
        }

        /// <summary>
        /// Each element is named against the sheet's list while that list is still empty, so every
        /// default name ends in 1. The results table is built with forSummarySheet true.
        /// </summary>
        public static SummarySheet GetDefaultSummarySheet(ISearchConfig searchConfig, IReviewConfig reviewConfig)
        {
            SummarySheet summarySheet = new SummarySheet();
            summarySheet.HeaderTables.Add(HeaderTable.GetDefaultHeaderTable(summarySheet, summarySheet.HeaderTables, searchConfig, reviewConfig));
            summarySheet.SearchDefinitionTables.Add(SearchDefinitionTable.GetDefaultSearchDefinitionTable(summarySheet.SearchDefinitionTables, searchConfig, reviewConfig));
            summarySheet.ResultTables.Add(ResultsTable.GetDefaultResultsTable(summarySheet.ResultTables, searchConfig, reviewConfig, true));
            summarySheet.ResultGraphs.Add(ResultsGraph.GetDefaultResultsGraph(summarySheet.ResultGraphs, searchConfig, reviewConfig));
            return summarySheet;
        }
    }

    [DataContract]
    public class GroupSheet
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public List<HeaderTable> HeaderTables { get; set; }
        [DataMember]
        public List<SearchDefinitionTable> SearchDefinitionTables { get; set; }
        [DataMember]
        public List<ResultsTable> ResultTables { get; set; }
        [DataMember]
        public List<MatchConditionsTable> MatchConditionTables { get; set; }
        [DataMember]
        public List<ResultsGraph> ResultGraphs { get; set; }

        /// <summary>
        /// Same shape as SummarySheet plus a list of match condition tables, which only the group
        /// sheet has.
        /// </summary>
        public GroupSheet()
        {
            this.Name = "Group Sheet";
            this.HeaderTables = new List<HeaderTable>();
            this.SearchDefinitionTables = new List<SearchDefinitionTable>();
            this.ResultTables = new List<ResultsTable>();
            this.MatchConditionTables = new List<MatchConditionsTable>();
            this.ResultGraphs = new List<ResultsGraph>();
        }

        /// <summary>
        /// Garrezo5X shows the stored Name; Garrezo6X and any other version always show "Subject
        /// Sheet", whatever Name holds.
        /// </summary>
        public string GetName(GarrezoVersion p3Version)
        {
            switch (p3Version)
            {
                case GarrezoVersion.Garrezo5X:
                    return this.Name;
                case GarrezoVersion.Garrezo6X:
                default:
                    return "Subject Sheet";
            }
        }

        /// <summary>
        /// Mirrors GetDefaultSummarySheet, but builds the results table with forSummarySheet false,
        /// which keeps BinValueX, and adds an empty match conditions table.
        /// </summary>
        public static GroupSheet GetDefaultGroupSheet(ISearchConfig searchConfig, IReviewConfig reviewConfig)
        {
            GroupSheet groupSheet = new GroupSheet();
            groupSheet.HeaderTables.Add(HeaderTable.GetDefaultHeaderTable(groupSheet, groupSheet.HeaderTables, searchConfig, reviewConfig));
            groupSheet.SearchDefinitionTables.Add(SearchDefinitionTable.GetDefaultSearchDefinitionTable(groupSheet.SearchDefinitionTables, searchConfig, reviewConfig));
            groupSheet.ResultTables.Add(ResultsTable.GetDefaultResultsTable(groupSheet.ResultTables, searchConfig, reviewConfig, false));
            groupSheet.MatchConditionTables.Add(MatchConditionsTable.GetDefaultMatchConditionTable(groupSheet.MatchConditionTables, searchConfig, reviewConfig));
            groupSheet.ResultGraphs.Add(ResultsGraph.GetDefaultResultsGraph(groupSheet.ResultGraphs, searchConfig, reviewConfig));
            return groupSheet;
        }
    }

    [DataContract]
    public class HeaderTable
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public ReportSheetElementType Type { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public List<HeaderTableFieldType> Fields { get; set; }

        /// <summary>
        /// Each new header table gets a fresh Guid and an empty field list.
        /// </summary>
        public HeaderTable()
        {
            this.Id = Guid.NewGuid();
            this.Fields = new List<HeaderTableFieldType>();
        }

        /// <summary>
        /// Fields are added in the order EnumHelper returns them, minus those the version excludes.
        /// Garrezo5X drops StartTime, EndTime and ParserSegmentsEnabled. Garrezo6X and unknown
        /// versions drop RawFileName, and drop RawFileLength only when parentSheet is a
        /// SummarySheet. parentSheet is typed object so either sheet class can be passed.
        /// </summary>
        public static HeaderTable GetDefaultHeaderTable(object parentSheet, IList<HeaderTable> existingHeaderTables, ISearchConfig searchConfig, IReviewConfig reviewConfig)
        {
            HeaderTable table = new HeaderTable();
            // The name is chosen from the list passed in, before the caller adds this table to it.
            table.Name = GetNextHeaderTableName(existingHeaderTables);
            table.Type = ReportSheetElementType.HeaderTable;
            foreach (var fieldType in EnumHelper<HeaderTableFieldType>.GetValues())
            {
                switch (reviewConfig.P3Version)
                {
                    case GarrezoVersion.Garrezo5X:
                        if (fieldType == HeaderTableFieldType.StartTime || fieldType == HeaderTableFieldType.EndTime)
                        {
                            continue;
                        }
                        if (fieldType == HeaderTableFieldType.ParserSegmentsEnabled)
                        {
                            continue;
                        }                        
                        break;
                    case GarrezoVersion.Garrezo6X:
                    default:
                        // RawFileLength stays on a GroupSheet, the same rule Upgrade applies
                        // through ReportSheetType.
                        if (fieldType == HeaderTableFieldType.RawFileName ||
                            (fieldType == HeaderTableFieldType.RawFileLength && parentSheet is SummarySheet))
                        {
                            continue;
                        }
                        break;
                }
                table.Fields.Add(fieldType);
            }
            return table;
        }
        /// <summary>
        /// Finds the highest N among names of the form "Header Table N" and returns N+1, or 1 when
        /// none parse. For example, "Header Table 1", "Header Table 3" and "Totals" give "Header
        /// Table 4", and an empty list gives "Header Table 1". Gaps are not refilled, so "Header
        /// Table 2" is not reused there.
        /// </summary>
        private static string GetNextHeaderTableName(IList<HeaderTable> existingTables)
        {
            // int.MinValue marks that no numbered name has been found yet.
            int lastTableName = int.MinValue;
            foreach (HeaderTable ht in existingTables)
            {
                int parsedId;
                // The text after the prefix is trimmed before parsing, so "Header Table 2" with
                // extra spaces still counts as 2. A bare "Header Table" leaves an empty string
                // that fails to parse and is ignored.
                if (ht.Name.StartsWith("Header Table") &&
                    int.TryParse(ht.Name.Substring("Header Table".Length).Trim(), out parsedId))
                {
                    if (parsedId > lastTableName)
                    {
                        lastTableName = parsedId;
                    }
                }
            }
            // If no name parsed, the sentinel is still in place and numbering starts at 1;
            // otherwise the result is one above the highest number, even if lower numbers are
            // free.
            if (lastTableName == int.MinValue)
            {
                lastTableName = 1;
            }
            else
            {
                lastTableName++;    //Default to increment by 1 for next highest number in the naming series
            }
            return string.Format("{0} {1}", "Header Table", lastTableName);
        }

        /// <summary>
        /// Converts a stored field list to the current layout. It removes RawFileName on every
        /// sheet and RawFileLength on the summary sheet, then appends StartTime, EndTime and
        /// ParserSegmentsEnabled if they are absent. Each add checks membership first, so a field
        /// already present is not added again. Appended fields go to the end of the list, wherever
        /// they sit in the enum order.
        /// </summary>
        public void Upgrade(ReportSheetType parentSheetType)
        {
            if (this.Fields.Contains(HeaderTableFieldType.RawFileName))
            {
                this.Fields.Remove(HeaderTableFieldType.RawFileName);
            }
            if (parentSheetType == ReportSheetType.Summary)
            {
                if (this.Fields.Contains(HeaderTableFieldType.RawFileLength))
                {
                    this.Fields.Remove(HeaderTableFieldType.RawFileLength);
                }
            }

            if (!this.Fields.Contains(HeaderTableFieldType.StartTime))
            {
                this.Fields.Add(HeaderTableFieldType.StartTime);
            }
            if (!this.Fields.Contains(HeaderTableFieldType.EndTime))
            {
                this.Fields.Add(HeaderTableFieldType.EndTime);
            }

            if (!this.Fields.Contains(HeaderTableFieldType.ParserSegmentsEnabled))
            {
                this.Fields.Add(HeaderTableFieldType.ParserSegmentsEnabled);
            }
        }
    }

    [DataContract]
    public class SearchDefinitionTable
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public ReportSheetElementType Type { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public List<Guid> SearchDefs { get; set; }

        public SearchDefinitionTable()
        {
            this.SearchDefs = new List<Guid>();
        }

        /// <summary>
        /// Lists the id of every definition that
        /// searchConfig.GetValidSearchDefinitions(reviewConfig) yields, in that order. Which
        /// definitions count as valid is decided there.
        /// </summary>
        public static SearchDefinitionTable GetDefaultSearchDefinitionTable(IList<SearchDefinitionTable> existingTables, ISearchConfig searchConfig, IReviewConfig reviewConfig)
        {
            SearchDefinitionTable table = new SearchDefinitionTable();
            table.Name = GetNextSearchDefinitionTableName(existingTables);
            table.Type = ReportSheetElementType.SearchDefinitionTable;
            foreach (SearchDefinition searchDef in searchConfig.GetValidSearchDefinitions(reviewConfig))
            {
                table.SearchDefs.Add(searchDef.Id);
            }

            return table;
        }
        /// <summary>
        /// Same numbering rule as header tables with the prefix "Search Definition Table": "Search
        /// Definition Table 2" alone gives "Search Definition Table 3".
        /// </summary>
        private static string GetNextSearchDefinitionTableName(IList<SearchDefinitionTable> existingTables)
        {
            int lastTableName = int.MinValue;
            foreach (SearchDefinitionTable ht in existingTables)
            {
                int parsedId;
                if (ht.Name.StartsWith("Search Definition Table") &&
                    int.TryParse(ht.Name.Substring("Search Definition Table".Length).Trim(), out parsedId))
                {
                    if (parsedId > lastTableName)
                    {
                        lastTableName = parsedId;
                    }
                }
            }
            if (lastTableName == int.MinValue)
            {
                lastTableName = 1;
            }
            else
            {
                lastTableName++;    //Default to increment by 1 for next highest number in the naming series
            }
            return string.Format("{0} {1}", "Search Definition Table", lastTableName);
        }
    }

    [DataContract]
    public class ResultsTable
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public ReportSheetElementType Type { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public List<ResultsTableFieldType> Fields { get; set; }
        /// <summary>
        /// Maps a primary channel id to the search definition ids shown for that channel.
        /// </summary>
        [DataMember]
        public IDictionary<long, List<Guid>> SearchFields { get; set; }

        public ResultsTable()
        {
            this.Fields = new List<ResultsTableFieldType>();
            this.SearchFields = new Dictionary<long, List<Guid>>();
        }

        /// <summary>
        /// The field set depends on the sheet. The summary sheet drops BinValueX, BinDataLengthX,
        /// BinDataPercentageX and TemplateLibrary, while the group sheet keeps BinValueX and drops
        /// the other three. TemplateLibrary is therefore never in a default table.
        /// </summary>
        public static ResultsTable GetDefaultResultsTable(IList<ResultsTable> existingTables, ISearchConfig searchConfig, IReviewConfig reviewConfig, bool forSummarySheet)
        {
            ResultsTable table = new ResultsTable();
            table.Name = GetNextResultsTableName(existingTables);
            table.Type = ReportSheetElementType.ResultsTable;
            foreach (var fieldType in EnumHelper<ResultsTableFieldType>.GetValues())
            {
                if (forSummarySheet)
                {
                    if (fieldType == ResultsTableFieldType.BinValueX ||
                        fieldType == ResultsTableFieldType.BinDataLengthX ||
                        fieldType == ResultsTableFieldType.BinDataPercentageX ||
                        fieldType == ResultsTableFieldType.TemplateLibrary)
                    {
                        continue;
                    }
                    table.Fields.Add(fieldType);
                }
                else
                {
                    if (fieldType == ResultsTableFieldType.BinDataLengthX ||
                        fieldType == ResultsTableFieldType.BinDataPercentageX ||
                        fieldType == ResultsTableFieldType.TemplateLibrary)
                    {
                        continue;
                    }
                    table.Fields.Add(fieldType);
                }
            }
            // Groups each search's definition id under its primary channel id, creating the list
            // the first time a channel appears. Searches (channel 2, A), (channel 2, B) and
            // (channel 5, C) give {2: [A, B], 5: [C]}; a definition used twice on one channel is
            // listed twice.
            foreach (var search in searchConfig.GetSearches())
            {
                List<Guid> channelSearches;
                if (!table.SearchFields.TryGetValue(search.PrimaryChannel.Id, out channelSearches))
                {
                    table.SearchFields[search.PrimaryChannel.Id] = new List<Guid>();
                }
                table.SearchFields[search.PrimaryChannel.Id].Add(search.SearchDefinition.Id);
            }
            return table;
        }
        /// <summary>
        /// Same numbering rule with the prefix "Results Table".
        /// </summary>
        private static string GetNextResultsTableName(IList<ResultsTable> existingTables)
        {
            int lastTableName = int.MinValue;
            foreach (ResultsTable ht in existingTables)
            {
                int parsedId;
                if (ht.Name.StartsWith("Results Table") &&
                    int.TryParse(ht.Name.Substring("Results Table".Length).Trim(), out parsedId))
                {
                    if (parsedId > lastTableName)
                    {
                        lastTableName = parsedId;
                    }
                }
            }
            if (lastTableName == int.MinValue)
            {
                lastTableName = 1;
            }
            else
            {
                lastTableName++;    //Default to increment by 1 for next highest number in the naming series
            }
            return string.Format("{0} {1}", "Results Table", lastTableName);
        }
    }

    [DataContract]
    public class MatchConditionsTable
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public ReportSheetElementType Type { get; set; }
        [DataMember]
        public string Name { get; set; }
        //[long channelId, {Guid searchDefId, List<String> matchConditionList}
        [DataMember]
        public IDictionary<long, IDictionary<Guid, List<string>>> MatchConditionFields { get; set; }

        public MatchConditionsTable()
        {
            this.MatchConditionFields = new Dictionary<long, IDictionary<Guid, List<string>>>();
        }

        /// <summary>
        /// Only the name and type are set; MatchConditionFields stays empty, so a default table
        /// lists no conditions.
        /// </summary>
        public static MatchConditionsTable GetDefaultMatchConditionTable(IList<MatchConditionsTable> existingTables, ISearchConfig searchConfig, IReviewConfig reviewConfig)
        {
            MatchConditionsTable table = new MatchConditionsTable();
            table.Name = GetNextMatchConditionTableName(existingTables);
            table.Type = ReportSheetElementType.MatchConditionTable;
            return table;
        }
        /// <summary>
        /// Same numbering rule with the prefix "Match Conditions Table". Names using the singular
        /// "Match Condition Table" do not start with that prefix and are ignored.
        /// </summary>
        private static string GetNextMatchConditionTableName(IList<MatchConditionsTable> existingTables)
        {
            int lastTableName = int.MinValue;
            foreach (MatchConditionsTable ht in existingTables)
            {
                int parsedId;
                if (ht.Name.StartsWith("Match Conditions Table") &&
                    int.TryParse(ht.Name.Substring("Match Conditions Table".Length).Trim(), out parsedId))
                {
                    if (parsedId > lastTableName)
                    {
                        lastTableName = parsedId;
                    }
                }
            }
            if (lastTableName == int.MinValue)
            {
                lastTableName = 1;
            }
            else
            {
                lastTableName++;    //Default to increment by 1 for next highest number in the naming series
            }
            return string.Format("{0} {1}", "Match Conditions Table", lastTableName);
        }
    }

    [DataContract]
    public class ResultsGraph
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public ReportSheetElementType Type { get; set; }
        [DataMember]
        public string Name { get; set; }
        /// <summary>
        /// Same channel-to-definition mapping as ResultsTable.SearchFields.
        /// </summary>
        [DataMember]
        public IDictionary<long, List<Guid>> SearchFields { get; set; }

        public ResultsGraph()
        {
            this.SearchFields = new Dictionary<long, List<Guid>>();
        }

        /// <summary>
        /// Builds the same per-channel grouping as GetDefaultResultsTable, but a graph has no field
        /// list to filter.
        /// </summary>
        public static ResultsGraph GetDefaultResultsGraph(IList<ResultsGraph> existingGraphs, ISearchConfig searchConfig, IReviewConfig reviewConfig)
        {
            ResultsGraph graph = new ResultsGraph();
            graph.Name = GetNextResultsGraphName(existingGraphs);
            graph.Type = ReportSheetElementType.ResultsGraph;
            foreach (var search in searchConfig.GetSearches())
            {
                List<Guid> channelSearches;
                if (!graph.SearchFields.TryGetValue(search.PrimaryChannel.Id, out channelSearches))
                {
                    graph.SearchFields[search.PrimaryChannel.Id] = new List<Guid>();
                }
                graph.SearchFields[search.PrimaryChannel.Id].Add(search.SearchDefinition.Id);
            }
            return graph;
        }
        /// <summary>
        /// Same numbering rule with the prefix "Results Graph"; results table names such as
        /// "Results Table 5" do not affect graph numbers.
        /// </summary>
        private static string GetNextResultsGraphName(IList<ResultsGraph> existingGraphs)
        {
            int lastTableName = int.MinValue;
            foreach (ResultsGraph ht in existingGraphs)
            {
                int parsedId;
                if (ht.Name.StartsWith("Results Graph") &&
                    int.TryParse(ht.Name.Substring("Results Graph".Length).Trim(), out parsedId))
                {
                    if (parsedId > lastTableName)
                    {
                        lastTableName = parsedId;
                    }
                }
            }
            if (lastTableName == int.MinValue)
            {
                lastTableName = 1;
            }
            else
            {
                lastTableName++;    //Default to increment by 1 for next highest number in the naming series
            }
            return string.Format("{0} {1}", "Results Graph", lastTableName);
        }
    }
}
