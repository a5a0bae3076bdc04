/*
 * Report outcome as bit flags: 0 is plain success and exceeded limits combine, e.g. 1 | 4 = 5.
 */
using System;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    [Flags]
    public enum ReportGenerationStatusType
    {
        Sucess = 0,
        SuccessTableRowCountExceeded = 1,
        SuccessSheetRowCountExceeded = 2,
        SuccessWorkbookRowCountExceeded = 4
    }
}
