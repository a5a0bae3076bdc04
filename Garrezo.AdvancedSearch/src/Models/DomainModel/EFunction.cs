/*
 * Functions a search can apply, each with a label, and the percent variants use a % short code.
 * Values are implicit from 0, so EInvalid is 11 and ELastRow is 12. Adding a member above
 * EInvalid, as the block comment asks, shifts both numbers.
 */
using System.ComponentModel.DataAnnotations;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public enum EFunction
    {
        [Display(Name = "Value", ShortName = "Value")]
        EValue,
        [Display(Name = "Increase", ShortName = "Increase")]
        EIncrease,
        [Display(Name = "Decrease", ShortName = "Decrease")]
        EDecrease,
        [Display(Name = "Change", ShortName = "Change")]
        EChange,
        [Display(Name = "Percent Increase", ShortName = "%Increase")]
        EPercIncrease,
        [Display(Name = "Percent Decrease", ShortName = "%Decrease")]
        EPercDecrease,
        [Display(Name = "Percent Change", ShortName = "%Change")]
        EPercChange,
        [Display(Name = "Template", ShortName = "Template")]
        ETemplate,
        [Display(Name = "Search", ShortName = "Search")]
        ESearch,
        [Display(Name = "Series", ShortName = "Series")]
        ESeries,
        [Display(Name = "Real Time", ShortName = "Real Time")]
        ERealTime,
        /*
         * Add new functions above this line, and update EInvalid value
         */
        [Display(Name = "Invalid")]
        EInvalid,
        /// <summary>
        /// ELastRow and EInvalid carry no ShortName, unlike the functions above them.
        /// </summary>
        [Display(Name = "LastRow")]
        ELastRow
    }
}
