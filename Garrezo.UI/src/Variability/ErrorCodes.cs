/*
 * Variability validation result: Success, or which input is missing or invalid.
 */
namespace Garrezo.UI.Variability
{
    public enum ErrorCodes
    {
        Success,
        GenericParametervalues,  
        NoAlgoSelected,   
        NoSubjectSelected,    
        NoParamaSelected,  
        NoTimingMarkSelected,
    }
}
