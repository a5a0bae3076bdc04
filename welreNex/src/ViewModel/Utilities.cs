/*
 * Calibration validation rules. The cell rule writes the cell's field name to trace output and
 * returns a valid result for any value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

using welreNex.ViewModel;
using Xceed.Wpf.DataGrid;

namespace welreNex.ViewModel
{
    using welreNex.ViewModel;
    public class CalibrationCellValidationRule : Xceed.Wpf.DataGrid.ValidationRules.CellValidationRule
    {
        /// <summary>
        /// Because this property is static, one view model is shared by every rule instance;
        /// Validate does not read it.
        /// </summary>
        internal static GlucoseViewModel CurrentViewModel { get; set; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo culture, CellValidationContext context)
        {
            Trace.WriteLine(@"Validating cell: " + context.Cell.FieldName);

            // The row is fetched from the context, but the result below does not depend on it.
            Xceed.Wpf.DataGrid.DataRow currentRow = context.DataItem as Xceed.Wpf.DataGrid.DataRow;
            // use the row data item to validate the cell value

            return ValidationResult.ValidResult;
        }
    }

    public class CalibrationValidationRule : System.Windows.Controls.ValidationRule
    {
        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            throw new NotSupportedException();
        }
    }
}
