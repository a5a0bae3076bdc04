/*
 * Columns a report results table can show, each with its printed label. The last three members end
 * in X, and their labels contain a literal "x".
 */
using System.ComponentModel.DataAnnotations;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public enum ResultsTableFieldType
    {
        [Display(Name = "Good Data Length")]
        GoodDataLength,
        [Display(Name = "Number of Cycles/Log Lines")]
        NumCyclesOrLogLines,
        [Display(Name = "Template Library")]
        TemplateLibrary,
        [Display(Name = "Match Count")]
        MatchCount,
        [Display(Name = "Match Percentage")]
        MatchPercentage,
        [Display(Name = "Max Bin Value")]
        MaxBinValue,
        [Display(Name = "Max Bin Percentage")]
        MaxBinPercentage,
        [Display(Name = "Bin x Value")]
        BinValueX,
        [Display(Name = "Bin x Data Length")]
        BinDataLengthX,
        [Display(Name = "Bin x Data Percentage")]
        BinDataPercentageX
    }
}
