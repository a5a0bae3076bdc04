using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using Garrezo.Log;

namespace Garrezo.Objects
{
    /// <summary>
    /// The loaders, the subjects sheet and the signals progress of the results export.
    /// </summary>
    public partial class ResultsExporterUsingOpenXml
    {
        /// <summary>
        /// Static headers of the raw data sheet.
        /// </summary>
        private enum ColumnLabel
        {
            Live_rec,
            ID,
            Signal,
            StartTime,
            EndTime,
            Timestamp,
            SubjectID
        }

        /// <summary>
        /// Rows of the marks event table for WriteDatabaseRows: time ticks, then text columns.
        /// </summary>
        private const string SQL = "SELECT Tick, CAST(subjectId AS TEXT), CAST(eventIndex AS TEXT), eventName, '', NULL, NULL FROM event ORDER BY Tick";

        private string status;
        private int index;

        /// <summary>
        /// Keeps the signals sheet's share written (0..1) as a percentage in the counter.
        /// </summary>
        private void ReportProgress(ref int counter, decimal fraction)
        {
            counter = (int)(fraction * 100m);
        }

        private void WriteSubjects(IEnumerable<Subject> subjects, string sheetName)
        {
            CreateSheet(sheetName, writer => AddSubjectInfoRows(writer, subjects));
        }

        private IEnumerable<ExperimentLogEntry> ExperimentLogFromFileEnumerable(string logFilePath)
        {
            var log = new ExperimentLog();
            log.Open(logFilePath);
            try
            {
                foreach (var entry in log.GetEntries())
                    yield return entry;
            }
            finally
            {
                log.Close();
            }
        }

        private void LoadAverageData(int index, Subject[] subjects, IExportOptionsRetriever exportOptions, IEnumerable<AverageData>[] averageData, bool[] hasAverageData, int[] averageCounts)
        {
            var subject = subjects[index];
            hasAverageData[index] = _database.GetAverageDataExists(subject);
            if (hasAverageData[index])
                averageCounts[index] = _database.GetAverageDataIntervalCount(subject);
            averageData[index] = _database.ReadEnumerableAverageData(subject);
        }

        private void LoadAverageDataInDateRange(int index, Subject[] subjects, IExportOptionsRetriever exportOptions, IEnumerable<AverageData>[] averageData, bool[] hasAverageData, int[] averageCounts)
        {
            var subject = subjects[index];
            hasAverageData[index] = _database.GetAverageDataExists(subject, exportOptions.StartDateTime, exportOptions.EndDateTime);
            if (hasAverageData[index])
                averageCounts[index] = _database.GetAverageDataIntervalCount(subject, exportOptions.StartDateTime, exportOptions.EndDateTime);
            averageData[index] = _database.ReadEnumerableAverageData(subject, exportOptions.StartDateTime, exportOptions.EndDateTime);
        }

        private void LoadReductionData(int index, Subject[] subjects, IExportOptionsRetriever exportOptions, IEnumerable<ReductionData>[] reductionData, bool[] hasReductionData, int[] reductionCounts)
        {
            var subject = subjects[index];
            hasReductionData[index] = _database.GetReductionDataExists(subject);
            if (hasReductionData[index])
                reductionCounts[index] = _database.GetReductionDataIntervalCount(subject);
            reductionData[index] = _database.ReadEnumerableReductionData(subject);
        }

        private void LoadReductionDataInDateRange(int index, Subject[] subjects, IExportOptionsRetriever exportOptions, IEnumerable<ReductionData>[] reductionData, bool[] hasReductionData, int[] reductionCounts)
        {
            var subject = subjects[index];
            hasReductionData[index] = _database.GetReductionDataExists(subject, exportOptions.StartDateTime, exportOptions.EndDateTime);
            if (hasReductionData[index])
                reductionCounts[index] = _database.GetReductionDataIntervalCount(subject, exportOptions.StartDateTime, exportOptions.EndDateTime);
            reductionData[index] = _database.ReadEnumerableReductionData(subject, exportOptions.StartDateTime, exportOptions.EndDateTime);
        }
    }
}
