/*
 * Two sheet kinds, Summary (0, the default) and Group, each with a display label.
 */
using System.ComponentModel.DataAnnotations;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public enum ReportSheetType
    {
        [Display(Name = "Summary Sheet")]
        Summary,
        [Display(Name = "Group Sheet")]
        Group
    }
}
