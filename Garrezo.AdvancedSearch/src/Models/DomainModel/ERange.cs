/*
 * Basis a value is measured over: per cycle, or a logged line's avg or sd. ECycle is 0 and
 * therefore the default.
 */
using System.ComponentModel.DataAnnotations;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public enum ERange
    {
        [Display(Name = "cycle", ShortName = "cyc")]
        ECycle,                      
        [Display(Name = "logged line - avg", ShortName = "avg")]
        ELogLineAvg,                                
        [Display(Name = "logged line - sd", ShortName = "sd")]
        ELogLineSd                      
    }
}
