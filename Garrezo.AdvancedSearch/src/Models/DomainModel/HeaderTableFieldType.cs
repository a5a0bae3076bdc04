/*
 * Fields a report header table can show, each paired with the label printed for it.
 */
using System.ComponentModel.DataAnnotations;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public enum HeaderTableFieldType
    {
        [Display(Name = "User Name")]
        UserName,
        [Display(Name = "Report Date/Time")]
        ReportDateTime,
        [Display(Name = "Workstation Name")]
        WorkstationName,
        [Display(Name = "Review File Name")]
        ReviewFileName,
        [Display(Name = "RAW File Name")]
        RawFileName,
        /// <summary>
        /// RawFileLength is labelled "Data Length", which does not follow its member name.
        /// </summary>
        [Display(Name = "Data Length")]
        RawFileLength,
        /// <summary>
        /// The label sets the unit of BinLength to minutes.
        /// </summary>
        [Display(Name = "Bin Length (Minutes)")]
        BinLength,
        [Display(Name = "Logging Rate")]
        LoggingRate,
        [Display(Name = "Start Time")]
        StartTime,
        [Display(Name = "End Time")]
        EndTime,
        [Display(Name = "Parser Segments Enabled")]
        ParserSegmentsEnabled
    }
}
