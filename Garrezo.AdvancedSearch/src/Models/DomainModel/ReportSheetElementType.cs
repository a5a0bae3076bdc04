/*
 * Elements a report sheet can hold: header and definition tables, results and match condition
 * tables, and a results graph. HeaderTable is 0.
 */
using System.ComponentModel.DataAnnotations;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public enum ReportSheetElementType
    {
        [Display(Name = "Header Table")]
        HeaderTable,
        [Display(Name = "Search Definition Table")]
        SearchDefinitionTable,
        [Display(Name = "Results Table")]
        ResultsTable,
        [Display(Name = "Match Condition Table")]
        MatchConditionTable,
        [Display(Name = "Results Graph")]
        ResultsGraph
    }
}
