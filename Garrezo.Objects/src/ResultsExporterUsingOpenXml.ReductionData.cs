/*
 * Loads each subject's average or reduction data in parallel, then writes it as a formatted
 * results sheet or only as rows of the "Pivot Data" sheet. For pivot-only reduction export, one
 * enumerator per subject is advanced in step, and each pass gathers the items that share an
 * interval and statistic into one row group. A shared _sheetIndex numbers the pivot rows across
 * calls. AddRow counts rows per sheet in _sheetStatistics and drops rows beyond MaxExcelRows while
 * still counting them. A stress routine writes a throttled test sheet to the user's documents
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Color = System.Drawing.Color;
using Font = DocumentFormat.OpenXml.Spreadsheet.Font;

namespace Garrezo.Objects
{
	public partial class ResultsExporterUsingOpenXml : IDisposable
	{
		private void ExportAverageData(Subject[] subjects, IExportOptionsRetriever exportOptions, IProgress<ExportStatus> progress, CancellationToken cancellationToken, bool pivotOnly)
		{
			int subjectCount = subjects.Length;
			// The result arrays have one slot per subject, and every parallel iteration receives
			// its own index into them.
			IEnumerable<AverageData>[] averageData = new IEnumerable<AverageData>[subjectCount];
			bool[] hasAverageData = new bool[subjectCount];
			int[] averageCounts = new int[subjectCount];

			if (exportOptions.ExportDateTimeFilter)
			{
				Parallel.For(0, subjectCount, index => LoadAverageDataInDateRange(index, subjects, exportOptions, averageData, hasAverageData, averageCounts));
			}
			else
			{
				Parallel.For(0, subjectCount, index => LoadAverageData(index, subjects, exportOptions, averageData, hasAverageData, averageCounts));
			}

			// Cancellation is checked only after all loading has finished and before anything is
			// written.
			ThrowIfCancelled(cancellationToken);

			// Pivot-only export passes no pivot-compatibility flag and returns early. Otherwise
			// average data is written only when subject sheets are requested.
			if (pivotOnly)
			{
				GetAverageDataForExport(averageData, averageCounts, subjects, "Average Data", progress, cancellationToken);
				return;
			}

			if (exportOptions.SubjectSheets)
			{
				GetAverageDataForExport(averageData, averageCounts, subjects, "Average Data", progress, cancellationToken, exportOptions.PivotCompatibleSheets);
			}
		}

		private void ExportReductionData(Subject[] subjects, IExportOptionsRetriever exportOptions, IProgress<ExportStatus> progress, CancellationToken cancellationToken, bool pivotOnly)
		{
			int subjectCount = subjects.Count();
			IEnumerable<ReductionData>[] reductionData = new IEnumerable<ReductionData>[subjectCount];
			bool[] hasReductionData = new bool[subjectCount];
			int[] reductionCounts = new int[subjectCount];

			if (!exportOptions.ExportDateTimeFilter)
			{
				Parallel.For(0, subjectCount, index => LoadReductionData(index, subjects, exportOptions, reductionData, hasReductionData, reductionCounts));
			}
			else
			{
				Parallel.For(0, subjectCount, index => LoadReductionDataInDateRange(index, subjects, exportOptions, reductionData, hasReductionData, reductionCounts));
			}

			// When no subject has reduction data, no sheet is created at all.
			if (hasReductionData.Any(hasData => hasData))
			{
				if (pivotOnly)
				{
					WriteReductionDataPivotOnly(reductionData, reductionCounts, subjects, "Reduction Data", progress, cancellationToken);
					return;
				}
				WriteReductionDataSheet(reductionData, reductionCounts, subjects, "Reduction Data", progress, cancellationToken, exportOptions.PivotCompatibleSheets);
			}
		}

		private void WriteReductionDataSheet(IEnumerable<IEnumerable<ReductionData>> reductionData, IEnumerable<int> reductionCounts, IEnumerable<Subject> subjects, string sheetName, IProgress<ExportStatus> progress, CancellationToken cancellationToken, bool pivotCompatible)
		{
			MergeCells mergeCells = new MergeCells();
			CreateSheet(sheetName,
				writer => WriteResultsSheet(writer, subjects, mergeCells, reductionData, reductionCounts, cancellationToken, pivotCompatible, progress, sheetName),
				writer => WriteMergeCells(writer, mergeCells));
		}

		private void WriteReductionDataPivotOnly(IEnumerable<IEnumerable<ReductionData>> reductionData, IEnumerable<int> reductionCounts, IEnumerable<Subject> subjects, string sheetName, IProgress<ExportStatus> progress, CancellationToken cancellationToken)
		{
			List<Subject> subjectList = subjects.ToList();
			// Data columns start at 7 because WriteReductionRow first writes six fixed cells:
			// statistic, interval label, and two cells each for start and end time. For example,
			// two channels with three labels each take columns 7 to 12.
			int column = 7;
			Dictionary<ChannelParameterLabel, int> columnIndexes = new Dictionary<ChannelParameterLabel, int>();

			foreach (Subject subject in subjectList)
			{
				foreach (SubjectChannel channel in subject.Channels)
				{
					foreach (ChannelParameterLabel label in ChannelParameterLabels(channel))
					{
						// Dictionary.Add throws if an equal label was already added by an earlier
						// channel or subject.
						columnIndexes.Add(label, column);
						column++;
					}
				}
			}

			List<System.Tuple<IEnumerator<ReductionData>, bool[]>> enumerators = new List<System.Tuple<IEnumerator<ReductionData>, bool[]>>();
			List<ReductionData> rowData = new List<ReductionData>();

			foreach (IEnumerable<ReductionData> data in reductionData)
			{
				IEnumerator<ReductionData> enumerator = data.GetEnumerator();
				// Each enumerator is primed so that Current holds its first item. The one-element
				// bool array is a mutable exhausted flag carried inside the read-only Tuple.
				enumerator.MoveNext();
				enumerators.Add(System.Tuple.Create(enumerator, new bool[1]));
			}

			long totalCount = reductionCounts.Aggregate(0L, (sum, count) => sum + count);
			long intervalCount = 0L;
			long rowCount = 0L;

			try
			{
				do
				{
					rowData.Clear();
					foreach (System.Tuple<IEnumerator<ReductionData>, bool[]> entry in enumerators)
					{
						// Takes items from one subject while interval and statistic stay the same.
						// For example, (I1,S1),(I1,S1),(I1,S2) yields two items, and the (I1,S2)
						// item stays Current for the next pass. A null Current or an exhausted
						// sequence also ends the loop.
						while (!entry.Item2[0])
						{
							ReductionData current = entry.Item1.Current;
							if (current == null)
							{
								break;
							}

							long intervalId = current.ReductionIntervalID;
							long statisticId = current.StatisticID;
							rowData.Add(current);

							if (!entry.Item1.MoveNext())
							{
								entry.Item2[0] = true;
								break;
							}

							current = entry.Item1.Current;
							if (current.ReductionIntervalID != intervalId)
							{
								// intervalCount rises once per subject whose sequence moves to a
								// new interval, not once per written row.
								intervalCount++;
								break;
							}

							if (current.StatisticID != statisticId)
							{
								break;
							}
						}
					}

					if (cancellationToken.IsCancellationRequested)
					{
						// Returning here still runs the finally block, so the enumerators are
						// disposed.
						return;
					}

					if (rowData.Count > 0)
					{
						WriteReductionPivotRows(rowData, columnIndexes);
						rowCount++;
					}

					if (intervalCount % 100L == 0L)
					{
						// The percentage divides intervals by total items. For example, 100
						// intervals against 4000 items gives 2.5, truncated to 2.
						int percent = (int)((double)intervalCount / totalCount * 100d);
						ReportScaledProgress(progress, string.Format("{0}: {1} ({2}%)", sheetName, rowCount, percent), percent, null, null);
					}
				} while (rowData.Count > 0);
			}
			finally
			{
				foreach (IEnumerator<ReductionData> enumerator in enumerators.Select(entry => entry.Item1))
				{
					enumerator.Dispose();
				}
			}
		}

		private void WriteReductionRow(XmlWriter writer, List<ReductionData> reductionData, Dictionary<ChannelParameterLabel, int> columnIndexes, bool pivotCompatible)
		{
			if (reductionData == null || reductionData.Count == 0)
			{
				return;
			}

			writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);
			ReductionData first = reductionData.First();
			OpenXmlExtensions.WriteTextCell(writer, first.StatName);
			OpenXmlExtensions.WriteTextCell(writer, first.IntervalLabel);

			// Times are converted to UTC before ApplyTimeZone, so the stored DateTimeKind does not
			// shift the result.
			DateTime startTime = ApplyTimeZone(first.StartTime.ToUniversalTime());
			DateTime endTime = ApplyTimeZone(first.EndTime.ToUniversalTime());
			// Each timestamp is written twice with two different style indexes, filling four of
			// the six fixed columns.
			OpenXmlExtensions.WriteDateTimeCell(writer, startTime, 7u);
			OpenXmlExtensions.WriteDateTimeCell(writer, startTime, 8u);
			OpenXmlExtensions.WriteDateTimeCell(writer, endTime, 7u);
			OpenXmlExtensions.WriteDateTimeCell(writer, endTime, 8u);

			int column = 7;
			foreach (ReductionData data in reductionData)
			{
				// This is a linear search over all keys for each item. An item with no matching
				// label is skipped entirely.
				ChannelParameterLabel label = columnIndexes.Keys.FirstOrDefault(key => MatchesLabel(key, data));
				if (label != null && columnIndexes.ContainsKey(label))
				{
					// Empty cells are padded up to the label's column so values line up with their
					// headers. When the target column is not ahead of the current one, nothing is
					// padded and the value takes the current position.
					for (int targetColumn = columnIndexes[label]; column < targetColumn; column++)
					{
						OpenXmlExtensions.WriteTextCell(writer, string.Empty);
					}

					object value = data.Value;
					// Start and end time statistics hold tick counts as doubles, so they are shown
					// as local date-time text with milliseconds. Other values are written as
					// numbers with style 9.
					if (IsTimeStatistic(data.StatName) && data.Value is double)
					{
						DateTime time = TicksToDateTime(Convert.ToInt64((double)data.Value), DateTimeKind.Local);
						value = FormatDateTimeWithMilliseconds(time);
						OpenXmlExtensions.WriteTextCell(writer, FormatDateTimeWithMilliseconds(time));
					}
					else
					{
						OpenXmlExtensions.WriteNumberCell(writer, data.Value, 9u);
					}
					column++;

					// Each written value also adds one "Pivot Data" row, numbered with the same
					// _sheetIndex as the sheet row.
					if (pivotCompatible)
					{
						int rowIndex = _sheetIndex;
						Subject subject = Experiment.CurrExperiment.Subjects.Find(item => MatchesSubject(item, data));
						// A subject that cannot be found, or has no gender, gives empty text in
						// those columns.
						string subjectName = subject != null ? subject.Name : string.Empty;
						string gender;
						if (subject == null || !subject.Gender.HasValue)
						{
							gender = string.Empty;
						}
						else
						{
							gender = subject.Gender.Value.ToString();
						}
						string duration = CreateTimeCellValue(first.EndTime.Subtract(first.StartTime));
						string parameter = string.Format("{0} {1}", label.ParameterName, label.ChannelLabel);
						AddRow("Pivot Data", new object[] { rowIndex, subjectName, gender, first.IntervalLabel, first.StatName, GetDate(startTime), GetTime(startTime), GetDate(endTime), GetTime(endTime), duration, parameter, value });
					}
				}
			}

			// _sheetIndex advances once per row group, even when no item matched a label.
			_sheetIndex++;
			writer.WriteEndElement();
		}

		/// <summary>
		/// Builds the same pivot rows as WriteReductionRow but writes no results-sheet row, for the
		/// pivot-only path.
		/// </summary>
		private void WriteReductionPivotRows(List<ReductionData> reductionData, Dictionary<ChannelParameterLabel, int> columnIndexes)
		{
			if (reductionData == null || reductionData.Count == 0)
			{
				return;
			}

			ReductionData first = reductionData.First();
			DateTime startTime = ApplyTimeZone(first.StartTime.ToUniversalTime());
			DateTime endTime = ApplyTimeZone(first.EndTime.ToUniversalTime());

			foreach (ReductionData data in reductionData)
			{
				ChannelParameterLabel label = columnIndexes.Keys.FirstOrDefault(key => MatchesLabel(key, data));
				if (label != null)
				{
					if (columnIndexes.ContainsKey(label))
					{
						object value = data.Value;
						int rowIndex = _sheetIndex;
						Subject subject = Experiment.CurrExperiment.Subjects.Find(item => MatchesSubject(item, data));
						string subjectName = subject != null ? subject.Name : string.Empty;
						string gender;
						if (subject == null || !subject.Gender.HasValue)
						{
							gender = string.Empty;
						}
						else
						{
							gender = subject.Gender.Value.ToString();
						}
						string duration = CreateTimeCellValue(first.EndTime.Subtract(first.StartTime));
						string parameter = string.Format("{0} {1}", label.ParameterName, label.ChannelLabel);
						AddRow("Pivot Data", new object[] { rowIndex, subjectName, gender, first.IntervalLabel, first.StatName, GetDate(startTime), GetTime(startTime), GetDate(endTime), GetTime(endTime), duration, parameter, value });
					}
				}
			}

			_sheetIndex++;
		}

		private bool IsTimeStatistic(string statName)
		{
			// The comparison ignores case by upper-casing with the current culture. A null name
			// throws.
			string upperName = statName.ToUpper();
			if (upperName == "START TIME" || upperName == "END TIME")
			{
				return true;
			}
			return false;
		}

		private DateTime TicksToDateTime(long ticks, DateTimeKind kind)
		{
			// Ticks at or beyond either DateTime limit return DateTime.MinValue instead of
			// throwing in the constructor.
			if (ticks <= DateTime.MinValue.Ticks || ticks >= DateTime.MaxValue.Ticks)
			{
				return DateTime.MinValue;
			}

			// Ticks are read as UTC and converted to local time only when Local is requested.
			DateTime dateTime = new DateTime(ticks, DateTimeKind.Utc);
			if (kind == DateTimeKind.Local)
			{
				return dateTime.ToLocalTime();
			}
			return dateTime;
		}

		private string FormatDateTimeWithMilliseconds(DateTime dateTime)
		{
			DateTimeFormatInfo formatInfo = CultureInfo.CurrentCulture.DateTimeFormat;
			// Inserts milliseconds after the seconds in the culture's long time pattern. For
			// example, "h:mm:ss tt" becomes "h:mm:ss.fff tt". A pattern without "ss" gets no
			// milliseconds.
			string format = string.Format("{0} {1}", formatInfo.ShortDatePattern, formatInfo.LongTimePattern.Replace("ss", "ss.fff"));
			return dateTime.ToString(format);
		}

		private string GetParameterName(ChannelParameterLabel label)
		{
			return label.ParameterName;
		}

		static public void DoStressTestExcelExport()
		{
			// Any earlier test file is deleted so each run starts from a new workbook.
			string strPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TestExcelExport.xlsx");
			if (File.Exists(strPath))
			{
				File.Delete(strPath);
			}

			int time = 0;
			int itemsWritten = 0;
			Action<XmlWriter> writeBodyFunc = (XmlWriter xmlWriter) =>
			{
				// Writes 300 identical rows. The time counter counts rows, not elapsed
				// milliseconds.
				while (time < 300)
				{
					itemsWritten++;
					xmlWriter.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, "row", OpenXmlExtensions.XLSX_NS);

					OpenXmlExtensions.WriteCell(xmlWriter, "Channel Data:Ch03:1_p35/v1:Mean", CellValues.InlineString, 1);

					OpenXmlExtensions.WriteCell(xmlWriter, "2017-02-20:12:00:45", CellValues.Date, 2);

					OpenXmlExtensions.WriteCell(xmlWriter, "11", CellValues.Number);

					OpenXmlExtensions.WriteCell(xmlWriter, "8", CellValues.Number);

					OpenXmlExtensions.WriteCell(xmlWriter, "3", CellValues.Number);

					OpenXmlExtensions.WriteCell(xmlWriter, "2", CellValues.Number);

					OpenXmlExtensions.WriteCell(xmlWriter, "1", CellValues.Number);
					xmlWriter.WriteEndElement();

					// The wait limits the row rate to 1000 rows per 1 seconds. But note that the time it 
					// takes to write one row varries up from 1.0 down to 0.3 ms.
					Thread.Sleep(1);
					time++;
				}
			};
			using (ResultsExporterUsingOpenXml exporterUsingOpenXml = new ResultsExporterUsingOpenXml(strPath))
			{
				// The sheet is named "0", and no trailing writer is passed.
				exporterUsingOpenXml.CreateSheet(string.Format("{0}", 0), writeBodyFunc, null);
			}
		}

		public void AddSheet(string sheetName)
		{
			// The lock keeps sheet creation and the name list in step when sheets are added from
			// several threads.
			lock (_lock)
			{
				CreateSheet(spreadsheetDocument, sheetName);
				_sheetNames.Add(sheetName);
			}
		}

		public void AddRow(string sheetName, params object[] values)
		{
			var sheetWriter = _sheetStatistics[sheetName];
			// The count rises even for rows that are dropped, so RowCount records every requested
			// row, including those past MaxExcelRows.
			++sheetWriter.RowCount;
			if (_sheetStatistics[sheetName].RowCount <= MaxExcelRows)
			{
				AddRowHelper(sheetName, values);
			}
		}

		void AddRowHelper(string sheetName, params object[] values)
		{
			var sheetWriterData = _sheetStatistics[sheetName];
			var writer = sheetWriterData.Writer;

			// Locking the sheet's writer keeps one row's start tag, cells and end tag together
			// when several callers write to the same sheet.
			lock (writer)
			{
				writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);
				WriteValuesRecursively(writer, values);
				writer.WriteEndElement();
			}
		}

		private void WriteValuesRecursively(XmlWriter writer, IEnumerable<object> values)
		{
			// Nested IEnumerable<object> values are flattened into the same row. For example, {1,
			// {"a", null}} writes a number, the text "a" and an empty text cell. A string is not
			// IEnumerable<object>, because char is a value type, so it is written as one text
			// cell.
			foreach (var value in values)
			{
				if (value == null)
				{
					OpenXmlExtensions.WriteCell(writer, string.Empty, CellValues.String);
				}
				else if (value is IEnumerable<object>)
				{
					WriteValuesRecursively(writer, value as IEnumerable<object>);
				}
				else if (IsNumericType(value))
				{
					OpenXmlExtensions.WriteCell(writer, value.ToString(), CellValues.Number, 9u);
				}
				else
				{
					OpenXmlExtensions.WriteCell(writer, value.ToString(), CellValues.String);
				}
			}
		}
	}
}
