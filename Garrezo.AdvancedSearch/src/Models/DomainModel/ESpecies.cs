/*
 * Species choices with lowercase display labels; values are implicit, so Mouse is 0 and the
 * default.
 */
using System.ComponentModel.DataAnnotations;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public enum ESpecies
    {
        [Display(Name = "mouse")]
        Mouse,
        [Display(Name = "rat")]
        Rat,
        [Display(Name = "monkey")]
        Monkey,
        [Display(Name = "dog")]
        Dog
    }
}
