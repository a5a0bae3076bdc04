/*
 * Loads the application log from the database into a list view when the window opens, and exports
 * a user-chosen date range of it to a spreadsheet. FillAppLog keeps the loaded DataSet in a field,
 * and Export_Click reuses that same DataSet instead of querying again. Export_Click finds the
 * earliest and latest RealTime, asks a dialog for the range and file name, then filters rows and
 * writes the workbook on a background task. RenderCells writes each row's values as text cells.
 */
using Garrezo.Objects;
using Garrezo.UI.Controls;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;

namespace Garrezo.UI.ApplicationLog
{
    /// <summary>
    /// Interaction logic for ApplicationLogWindow.xaml
    /// </summary>
    public partial class ApplicationLogWindow : Window
    {
        /// <summary>
        /// Shared by FillAppLog and Export_Click; if loading failed it stays null and export
        /// reports no entries.
        /// </summary>
        private DataSet dsAppLog = null;
        private GarrezoDatabase p3Db = new GarrezoDatabase();

        public ApplicationLogWindow()
        {
            InitializeComponent();
            // Runs before the version is shown, so a load error appears as a message box while the
            // window is still being built.
            FillAppLog();
            txtDbVersion.Text = p3Db.DbVersion.ToString();
        }

        private void FillAppLog()
        {
            lstApplicationLog.Items.Clear();

            try
            {
                dsAppLog = p3Db.GetApplicationLog();
                if (dsAppLog != null && dsAppLog.Tables.Count > 0)
                {
                    foreach (DataRow row in dsAppLog.Tables[0].Rows)
                    {
                        // Create the item.
                        var item = new ListViewTextItem();
                        // A row without RealTime gets no time, but its TimeZone is still appended
                        // with a leading space.
                        if (!row.IsNull("RealTime"))
                        {
                            item.Text = Convert.ToDateTime(row["RealTime"]).ToString("G");
                        }
                        // The time zone is part of the first column per requirements.
                        if (!row.IsNull("TimeZone"))
                        {
                            item.Text = item.Text + " " + row["TimeZone"].ToString();
                        }
                        // The two sub-items become the user and action columns after the time
                        // column.
                        item.SubItems = new string[2];
                        item.SubItems[0] = row["UserName"].ToString();
                        item.SubItems[1] = row["ApplicationAction"].ToString();
                        lstApplicationLog.Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening application log: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region Events
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            // Compute over an empty table returns DBNull rather than a DateTime, so the type check
            // below turns that case into the no-entries message.
            object minValue = dsAppLog != null && dsAppLog.Tables.Count > 0 ? dsAppLog.Tables[0].Compute("Min(RealTime)", "") : null;
            object maxValue = dsAppLog != null && dsAppLog.Tables.Count > 0 ? dsAppLog.Tables[0].Compute("Max(RealTime)", "") : null;
            if (!(minValue is DateTime) || !(maxValue is DateTime))
            {
                MessageBox.Show("There are no application log entries to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            DateTime min = (DateTime)minValue;
            DateTime max = (DateTime)maxValue;

            var dlg = new ExportDateRangeWindow();
            dlg.Owner = this;
            dlg.MinimumDate = min;
            dlg.MaximumDate = max;
            if (dlg.ShowDialog() == true)
            {
                var filename = dlg.Filename;
                // The picker values are read here on the UI thread because the background task
                // below must not touch the dialog's controls.
                DateTime start = dlg.dtpStart.Value;
                DateTime end = dlg.dtpEnd.Value;
                // The wait cursor stays until the awaited export finishes or fails, since disposal
                // waits for the await.
                using (var waitCursor = new WaitCursor())
                {
                    try
                    {
                    await Task.Run(() =>
                    {
                        // Invariant culture keeps the #...# date literals in a form the DataTable
                        // expression parser reads the same on any machine; both bounds are
                        // inclusive.
                        var rows = dsAppLog.Tables[0].Select(string.Format(CultureInfo.InvariantCulture, "RealTime >= #{0}# AND RealTime <= #{1}#",
                            start,
                            end));

                        using (var package = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Create(filename, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
                        {
                            package.RenderSheet("ApplicationLog", writer =>
                            {
                                writer.RenderRow(RenderCells,
                                        "Date",
                                        "UserName",
                                        "Action");

                                foreach (var row in rows)
                                {
                                    // Matches the list view's time format, except that a missing
                                    // TimeZone yields a trailing space.
                                    var date = string.Format("{0} {1}", Convert.ToDateTime(row["RealTime"]).ToString("G"), row["TimeZone"]);
                                    writer.RenderRow(RenderCells,
                                        date,
                                        row["UserName"],
                                        row["ApplicationAction"]
                                        );
                                }
                            });
                        }
                    });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error exporting application log: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Passed to RenderRow as the callback that writes one row's values in order; DBNull values
        /// come out as empty text.
        /// </summary>
        private void RenderCells(XmlWriter writer, IEnumerable<object> values)
        {
            foreach (var val in values)
            {
                writer.WriteTextCell(val.ToString());
            }
        }
        #endregion
    }
}
