/*
 * Comparison operators whose Display Name is the symbol shown; implicit values run from 0 to 5, so
 * EGreaterThan is the default.
 */
using System.ComponentModel.DataAnnotations;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public enum EOperator
    {
        [Display(Name = ">")]
        EGreaterThan,
        [Display(Name = ">=")]
        EGreaterThanEqualTo,
        [Display(Name = "<")]
        ELessThan,
        [Display(Name = "<=")]
        ELessThanEqualTo,
        [Display(Name = "=")]
        EEqualTo,
        [Display(Name = "!=")]
        ENotEqualTo
    }
}
