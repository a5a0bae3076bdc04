/*
 * Accepted (0, the default) is shown as "Results", and Rejected as "Rejected Results".
 */
using System.ComponentModel.DataAnnotations;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public enum MatchResultType
    {
        [Display(Name = "Results")]
        Accepted,
        [Display(Name = "Rejected Results")]
        Rejected
    }
}
