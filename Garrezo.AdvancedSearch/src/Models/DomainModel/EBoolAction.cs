/*
 * Logical joiner labelled AND or OR; ESearchNa is 0 and therefore the default, and its label is
 * blank.
 */
using System.ComponentModel.DataAnnotations;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public enum EBoolAction
    {
        [Display(Name = "")]
        ESearchNa,
        [Display(Name = "AND")]
        ESearchAnd,
        [Display(Name = "OR")]
        ESearchOr
    }
}
