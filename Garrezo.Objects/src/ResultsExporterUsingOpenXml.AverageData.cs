/*
 * Builds an Excel workbook and streams averaged results into it as raw sheet XML, one row per
 * averaged interval. PrepareDocument creates the package, workbook, sheet list and stylesheet. The
 * two copy helpers pass a sheet's XML through a reader and writer, stopping inside sheetData and
 * later resuming after it, so rows can be written in between. The first GetAverageDataForExport
 * overload gives each enabled channel parameter label a column, writes two header rows, then
 * merges several per-source AverageData sequences by AveragedIntervalID and hands each group to
 * WriteAverageDataRow. The second overload and its row writer only feed grouped values to AddRow.
 * Both row writers read the shared _runs marks, _timeZero and the current experiment's subjects.
 */
namespace Garrezo.Objects
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SQLite;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Xml;

	using DocumentFormat.OpenXml;
	using DocumentFormat.OpenXml.Packaging;
	using DocumentFormat.OpenXml.Spreadsheet;

	using Garrezo.Logger;


	public partial class ResultsExporterUsingOpenXml : IDisposable
	{

		/// <summary>
		/// Creates an Excel SpreadSheet document using OpenXML
		/// </summary>
		private void PrepareDocument()
		{
			// Create the Excel Workbook
			this.spreadsheetDocument = SpreadsheetDocument.Create(this._filename, SpreadsheetDocumentType.Workbook);

			// Add a WorkbookPart to the document
			var workbookPart = this.spreadsheetDocument.WorkbookPart;
			// A package freshly made by SpreadsheetDocument.Create has no workbook part, so in
			// practice this branch always runs here.
			if (workbookPart == null)
			{
				workbookPart = this.spreadsheetDocument.AddWorkbookPart();
				workbookPart.Workbook = new Workbook();
				// Removes the "r" prefix declaration from the workbook root element before the
				// first save.
				workbookPart.Workbook.RemoveNamespaceDeclaration("r");
				workbookPart.Workbook.Save();
			}

			// Add a WorkSheet to the document
			var sheets = workbookPart.Workbook.Sheets;
			if (sheets == null)
			{
				// Assigns the new Sheets to both the workbook and the local, so later sheet
				// additions can go through either reference.
				workbookPart.Workbook.Sheets = sheets = new Sheets();
			}

			// Add a Stylesheet Part for Excel styles
			var dataWorkbookStylesPart = this.spreadsheetDocument.WorkbookPart.AddNewPart<WorkbookStylesPart>();
			// The stylesheet comes from DerivedDataExport, so any style index passed to the cell
			// writers refers to the cell formats defined there.
			dataWorkbookStylesPart.Stylesheet = DerivedDataExport.GenerateStyleSheet();
			dataWorkbookStylesPart.Stylesheet.Save();

			workbookPart.Workbook.Save();

		}


		private static void CopyNonSheetDataElement(XmlReader reader, XmlWriter writer)
		{
			// Copies nodes until the opening sheetData tag. It writes that tag and stops there,
			// leaving the writer open inside sheetData so the caller can stream rows into it. Only
			// element, text, CDATA and end-element nodes are copied, so whitespace, comments and
			// processing instructions are dropped.
			while (reader.Read())
			{
				if (reader.LocalName == OpenXmlExtensions.XLSX_SHEETDATA)
				{
					// A closing sheetData tag met here is skipped rather than copied, so the
					// writer never closes an element it did not open.
					if (reader.NodeType == XmlNodeType.EndElement) { continue; }
					writer.WriteStartElement(reader.Prefix, OpenXmlExtensions.XLSX_SHEETDATA, reader.NamespaceURI);
					break;
				}

				if (reader.NodeType == XmlNodeType.Element)
				{
					writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
					writer.WriteAttributes(reader, true);
					// A self-closing element produces no EndElement node from the reader, so it
					// must be closed at once or the writer's nesting would drift.
					if (reader.IsEmptyElement)
					{
						writer.WriteEndElement();
					}
				}
				else if (reader.NodeType == XmlNodeType.Text)
				{
					writer.WriteString(reader.Value);
				}
				else if (reader.NodeType == XmlNodeType.CDATA)
				{
					writer.WriteCData(reader.Value);
				}
				else if (reader.NodeType == XmlNodeType.EndElement)
				{
					writer.WriteFullEndElement();
				}
			}
		}

		/// <summary>
		/// Meant to follow CopyNonSheetDataElement: it closes the sheetData element left open
		/// there, lets the caller write sibling XML right after it, then copies the rest of the
		/// reader's nodes.
		/// </summary>
		private static void CopyLeftoverData(XmlReader reader, XmlWriter writer, Action<XmlWriter> elementInsert)
		{
			writer.WriteEndElement();
			// The insert callback may be null, in which case nothing is written between sheetData
			// and the remaining content.
			elementInsert?.Invoke(writer);

			while (reader.Read())
			{
				// Any node named sheetData is skipped here, including the source's own closing
				// tag, because sheetData was already closed above.
				if (reader.LocalName != OpenXmlExtensions.XLSX_SHEETDATA)
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
						writer.WriteAttributes(reader, true);
						if (reader.IsEmptyElement)
						{
							writer.WriteEndElement();
						}
					}
					else if (reader.NodeType == XmlNodeType.Text)
					{
						writer.WriteString(reader.Value);
					}
					else if (reader.NodeType == XmlNodeType.CDATA)
					{
						writer.WriteCData(reader.Value);
					}
					else if (reader.NodeType == XmlNodeType.EndElement)
					{
						writer.WriteFullEndElement();
					}
				}
			}
		}

		/// <summary>
		/// Each call goes through ChannelParameterLabels, which reads the labels from the database
		/// again for every channel. Callers that also enumerate the labels afterwards read them a
		/// second time.
		/// </summary>
		private int SubjectChannelParameterLabelCount(Subject subject)
		{
			var returnValue = 0;
			foreach (var channel in subject.Channels)
			{
				returnValue += ChannelParameterLabels(channel).Count();
			}
			return returnValue;
		}



		private IEnumerable<ChannelParameterLabel> ChannelParameterLabels(SubjectChannel channel)
		{
			// Materialized here so the index lookups below work on a fixed list.
			var parameterLabels = this._database.ReadIndividualChannelParameterLabelsForExport(channel).ToList();

			// Maps each enabled derived parameter's Index into the label list and keeps the
			// DerivedParameters order, dropping indices outside the list. Example: labels [A, B,
			// C] with enabled indices 2, 0, 5 give C, A. The result is lazy, so each enumeration
			// reruns the filter over DerivedParameters.
			var channelParameterLabels = channel.AlgorithmInfo.DerivedParameters.Where(p => p.IsEnabled).Select(p => p.Index).Where(index => index >= 0 && index < parameterLabels.Count).Select(index => parameterLabels[index]);

			return channelParameterLabels;
		}



		#region GetAverageDataForExport

		private void GetAverageDataForExport(IEnumerable<IEnumerable<AverageData>> averageData, IEnumerable<int> averageIntervalIndices, IEnumerable<Subject> currentSubjects, string label, IProgress<ExportStatus> progress, CancellationToken cancellationToken, bool includeGender)
		{
			// Materialized because the subjects are walked twice, once for the column map and once
			// for the second header row, and both walks must see the same order.
			var subjects = currentSubjects.ToList();

			// Nothing in this method adds cells to this collection, so the closing callback writes
			// mergeCells only if children are added elsewhere.
			var mergeCells = new MergeCells();

			CreateSheet(label, writer =>
			{
				// First set of column headers
				writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);

				OpenXmlExtensions.WriteIntegerHeaderCell(writer, "SubjectID", 0);
				OpenXmlExtensions.WriteIntegerHeaderCell(writer, "SortKey", 1);
				OpenXmlExtensions.WriteIntegerHeaderCell(writer, "EventSortKey", 2);
				OpenXmlExtensions.WriteIntegerHeaderCell(writer, "IntervalNumber", 3);
				OpenXmlExtensions.WriteIntegerHeaderCell(writer, "EventNumber", 4);

				OpenXmlExtensions.WriteTextHeaderCell(writer, "Cage Number", 5);
				OpenXmlExtensions.WriteTextHeaderCell(writer, "Animal ID", 6);

				OpenXmlExtensions.WriteDateTimeHeaderCell(writer, "Start DateTime", 7);
				OpenXmlExtensions.WriteDateTimeHeaderCell(writer, "start Time", 8);

				OpenXmlExtensions.WriteDateTimeHeaderCell(writer, "End DateTime", 7);
				OpenXmlExtensions.WriteDateTimeHeaderCell(writer, "end Time", 8);


				writer.WriteEndElement();

				// The value columns follow the ten leading cells of the second header row.
				int columnIndex = 9;
				// Maps each label to its sheet column. WriteAverageDataRow later uses this map to
				// place values and, through its key set, to find the label for a value.
				Dictionary<ChannelParameterLabel, int> columnIndexByChannelParameterLabel = new Dictionary<ChannelParameterLabel, int>();

				foreach (var subject in subjects)
				{
					var columnCount = this.SubjectChannelParameterLabelCount(subject);

					// Each subject that has at least one visible parameter reserves one extra
					// column before its parameters. That column holds the subject's event-mark
					// text written in WriteAverageDataRow. Example: two subjects with 3 and 2
					// parameters give columns 10 to 12 and 14 to 15, with 9 and 13 reserved.
					if (columnCount > 0) { columnIndex++; }

					foreach (var channel in subject.Channels)
					{
						var relevantChannelParameterLabels = this.ChannelParameterLabels(channel);

						foreach (var channelParameterLabel in relevantChannelParameterLabels)
						{
							// Dictionary.Add throws on a duplicate key, so two labels that compare
							// equal would abort the export.
							columnIndexByChannelParameterLabel.Add(channelParameterLabel, columnIndex);
							columnIndex++;
						}
					}
				}


				// Second set of column headers
				writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);

				OpenXmlExtensions.WriteTextHeaderCell(writer, "Subject Name", 0);

				if (includeGender)
				{
					OpenXmlExtensions.WriteTextHeaderCell(writer, "Subject Sex", 1);
				}
				else
				{
					OpenXmlExtensions.WriteTextHeaderCell(writer, "Reference", 1);
				}

				OpenXmlExtensions.WriteDateTimeHeaderCell(writer, "Date", 2);
				OpenXmlExtensions.WriteDateTimeHeaderCell(writer, "Time", 3);

				OpenXmlExtensions.WriteTextHeaderCell(writer, "Time Zone", 4);
				OpenXmlExtensions.WriteTextHeaderCell(writer, $"Elapsed time of experiment (from start @ {Experiment.CurrExperiment.TimeZero})", 5);

				OpenXmlExtensions.WriteTextHeaderCell(writer, "MarksEvent", 6);

				OpenXmlExtensions.WriteTextHeaderCell(writer, "", 7);

				OpenXmlExtensions.WriteTextHeaderCell(writer, "Variable", 8);
				OpenXmlExtensions.WriteTextHeaderCell(writer, $"*Parameter*{Environment.NewLine}Mean", 9);

				// Example with the existing layout: with labels mapped to 10–12 and 14–15, this
				// loop writes headers at 10–12, a blank header at 13 for the second subject's
				// event-mark column, then 14–15.
				int headerColumn = 10;
				foreach (var subject in subjects)
				{
					foreach (var channel in subject.Channels)
					{
						var relevantChannelParameterLabels = this.ChannelParameterLabels(channel);

						foreach (var channelParameterLabel in relevantChannelParameterLabels)
						{
							var columnHeaderText = $"{channelParameterLabel.ParameterName}{Environment.NewLine}{channelParameterLabel.ChannelLabel}";

							int index;
							// The lookup always succeeds for labels collected in the first pass,
							// provided ChannelParameterLabels returns the same labels both times.
							if (columnIndexByChannelParameterLabel.TryGetValue(channelParameterLabel, out index))
							{
								// Cells carry no column reference, so blank cells pad up to the value's column.
								for (; headerColumn < index; headerColumn++)
								{
									OpenXmlExtensions.WriteTextHeaderCell(writer, string.Empty, (uint)headerColumn);
								}
								OpenXmlExtensions.WriteTextHeaderCell(writer, columnHeaderText, (uint)index);
								headerColumn++;
							}
						}
					}
				}

				writer.WriteEndElement();

				// Write the values rows
				var enumerators = new List<System.Tuple<IEnumerator<AverageData>, bool[]>>();
				// Each enumerator is advanced once so that Current holds the source's first item
				// before grouping starts. The one-element bool array is a mutable finished flag,
				// because the Tuple's items cannot be reassigned.
				foreach (var av in averageData)
				{
					var enumerator = av.GetEnumerator();
					enumerator.MoveNext();
					var isFinished = new bool[1];
					enumerators.Add(new System.Tuple<IEnumerator<AverageData>, bool[]>(enumerator, isFinished));
				}

				// The expected row count is the sum of the given interval counts and is used only
				// for the progress percentage.
				var totalRows = averageIntervalIndices.Aggregate<int, long>(0, (accum, i) => accum + i);

				long nRows = 0;
				try
				{
					List<AverageData> grouped = new List<AverageData>();

					do
					{
						grouped.Clear();

						foreach (var enumerator in enumerators)
						{
							// Takes this source's consecutive items sharing one
							// AveragedIntervalID. On a break, Current already holds the first item
							// of the next interval, which the next round starts from. An ID of
							// long.MinValue does not end the group, so such items keep joining it.
							// Example: sources A = 1,1,2 and B = 1,2 give a first row of three
							// items (A's two and B's one), a second row of two, then an empty
							// round that ends the loop.
							while (!enumerator.Item2[0])
							{
								var current = enumerator.Item1.Current;
								if (current == null) { break; }

								var id = current.AveragedIntervalID;
								grouped.Add(current);

								if (!enumerator.Item1.MoveNext())
								{
									enumerator.Item2[0] = true;
									break;
								}
								current = enumerator.Item1.Current;
								if (current == null) { break; }

								var newid = current.AveragedIntervalID;
								if (newid != id && id != long.MinValue)
								{
									break;
								}
							}
						}

						// Cancellation is checked once per grouped row. Returning here still runs
						// the finally block, so every enumerator is disposed.
						if (cancellationToken.IsCancellationRequested)
						{
							return;
						}

						if (grouped.Count > 0)
						{
							this.WriteAverageDataRow(writer, grouped, columnIndexByChannelParameterLabel, includeGender);
							nRows += 1;
						}

						// Also true while nRows is still zero, so an empty first round reports 0%.
						if (nRows % 100 == 0)
						{
							var portion = (int)((double)nRows / totalRows * 100);
							ReportScaledProgress(progress, string.Format("Exporting data for results {0} row {1} ({2}%)", label, nRows, portion), portion, null, null);
						}

					} while (grouped.Count > 0);
				}
				finally
				{
					foreach (var enumerator in enumerators.Select(e => e.Item1))
					{
						enumerator.Dispose();
					}
				}
			},
			writer =>
			{
				if (mergeCells.HasChildren)
				{
					writer.WriteRaw(mergeCells.OuterXml);
				}
			});
		}

		private void GetAverageDataForExport(IEnumerable<IEnumerable<AverageData>> averageData, IEnumerable<int> averageIntervalIndices, IEnumerable<Subject> currentSubjects, string label, IProgress<ExportStatus> progress, CancellationToken cancellationToken)
		{
			var subjects = currentSubjects.ToList();

			// Mirrors the first overload's column layout but starts from 7. Here the map only
			// decides which values are passed on, because no cells are written.
			var nextColumn = 7;
			var columnIndexes = new Dictionary<ChannelParameterLabel, int>();

			foreach (var subject in subjects)
			{
				if (this.SubjectChannelParameterLabelCount(subject) > 0) { nextColumn++; }

				foreach (var channel in subject.Channels)
				{
					foreach (var channelParameterLabel in this.ChannelParameterLabels(channel))
					{
						columnIndexes.Add(channelParameterLabel, nextColumn);
						nextColumn++;
					}
				}
			}

			var rowData = new List<AverageData>();
			var sources = new List<System.Tuple<IEnumerator<AverageData>, bool[]>>();
			foreach (var source in averageData)
			{
				var sourceEnumerator = source.GetEnumerator();
				sourceEnumerator.MoveNext();
				sources.Add(System.Tuple.Create(sourceEnumerator, new bool[1]));
			}

			var expectedRows = averageIntervalIndices.Aggregate(0L, (sum, count) => sum + count);

			long writtenRows = 0;
			try
			{
				do
				{
					rowData.Clear();

					foreach (var source in sources)
					{
						var sourceEnumerator = source.Item1;
						var done = source.Item2;

						// Same grouping rule as the first overload: consume items until the
						// interval ID changes (unless it is long.MinValue) or the source ends. The
						// leftover Current carries into the next round.
						while (!done[0] && sourceEnumerator.Current != null)
						{
							var intervalId = sourceEnumerator.Current.AveragedIntervalID;
							rowData.Add(sourceEnumerator.Current);

							if (!sourceEnumerator.MoveNext())
							{
								done[0] = true;
								break;
							}

							if (sourceEnumerator.Current == null
								|| (sourceEnumerator.Current.AveragedIntervalID != intervalId && intervalId != long.MinValue))
							{
								break;
							}
						}
					}

					if (cancellationToken.IsCancellationRequested)
					{
						return;
					}

					if (rowData.Count > 0)
					{
						// This overload's row writer only calls AddRow and writes no XML, so
						// writtenRows counts interval groups, not sheet rows.
						this.WriteAverageDataRow(rowData, columnIndexes);
						writtenRows++;
					}

					if (writtenRows % 100 == 0)
					{
						var percent = (int)((double)writtenRows / expectedRows * 100);
						ReportScaledProgress(progress, string.Format("Exporting data for results {0} row {1} ({2}%)", label, writtenRows, percent), percent, null, null);
					}
				} while (rowData.Count > 0);
			}
			finally
			{
				foreach (var source in sources)
				{
					source.Item1.Dispose();
				}
			}
		}

		/// <summary>
		/// All items in a group share one interval, so the first item's start and end times stand
		/// for the whole row.
		/// </summary>
		private void WriteAverageDataRow(XmlWriter writer, List<AverageData> averageData, Dictionary<ChannelParameterLabel, int> channelParameterLabelColumnIndexes, bool includeGender)
		{
			if (averageData == null || averageData.Count == 0) { return; }

			writer.WriteStartElement(OpenXmlExtensions.XLSX_PREFIX, OpenXmlExtensions.XLSX_ROW, OpenXmlExtensions.XLSX_NS);

			var time = averageData.First();

			var rowStartTime = ApplyTimeZone(time.StartTime.ToUniversalTime());
			var rowEndTime = ApplyTimeZone(time.EndTime.ToUniversalTime());

			OpenXmlExtensions.WriteDateTimeCell(writer, rowStartTime, 7);
			OpenXmlExtensions.WriteDateTimeCell(writer, rowStartTime, 8);

			OpenXmlExtensions.WriteDateTimeCell(writer, rowEndTime, 7);
			OpenXmlExtensions.WriteDateTimeCell(writer, rowEndTime, 8);

			OpenXmlExtensions.WriteTextCell(writer, string.Format("TZ: {0}", Experiment.CurrExperiment.GlobalSettings.ExperimentTimeZoneID));

			// Elapsed time is measured from _timeZero to the interval's end, with both sides in
			// UTC.
			var timeSpan = time.EndTime.ToUniversalTime().Subtract(this._timeZero);
			OpenXmlExtensions.WriteTextCell(writer, CreateTimeCellValue(timeSpan));

			// the column of the next cell: six are written above
			int columnIndex = 6;
			long lastSubjectId = long.MinValue;
			string eventText = string.Empty;

			foreach (var ca in averageData)
			{
				// An event-mark cell opens each subject's block of values, so the cells assume
				// items for one subject arrive together. Example: the first subject's marks land
				// in column 6, blank cells fill 7–9, and its first value lands in column 10.
				if (lastSubjectId != ca.SubjectID)
				{
					eventText = string.Empty;
					if (this._runs.ContainsKey(ca.SubjectID))
					{
						if (this._runs[ca.SubjectID].Any())
						{
							// Only marks that are not null and not grouped are listed; their
							// characters are joined with commas, as in "A,B".
							foreach (var me in this._runs[ca.SubjectID].FindAll(m => m != null && !m.IsGrouped))
							{
								if (me != null)
								{
									// eventText is reset for each subject, so each subject's
									// cell contains only that subject's marks.
									if (!string.IsNullOrEmpty(eventText)) { eventText += ","; }
									eventText += me.Character.ToString();
								}
							}
						}
					}

					OpenXmlExtensions.WriteTextCell(writer, eventText);
					columnIndex++;
				}
				lastSubjectId = ca.SubjectID;

				// Linear search over all keys for each value: a label matches by subject channel
				// and parameter ID. A value with no matching label writes no cell and leaves
				// columnIndex unchanged.
				var channelParameterLabel = channelParameterLabelColumnIndexes.Keys.FirstOrDefault(c =>
						c.SubjectChannelId == ca.SubjectChannelID
						&& c.ParameterId == ca.ParameterID);

				if (channelParameterLabel != null)
				{
					if (channelParameterLabelColumnIndexes.ContainsKey(channelParameterLabel))
					{
						var index = channelParameterLabelColumnIndexes[channelParameterLabel];
						// Blank cells are written up to the value's column because cells carry no
						// explicit reference. If the target column is already behind columnIndex,
						// the value is written at the current position.
						while (columnIndex < index)
						{
							OpenXmlExtensions.WriteTextCell(writer, string.Empty);
							columnIndex++;
						}


						OpenXmlExtensions.WriteNumberCell(writer, ca.Value, 9);
						columnIndex++;

						if (includeGender)
						{
							var subject = Experiment.CurrExperiment.Subjects.Find(s => s.SubjectId == ca.SubjectID);
							var subjectName = subject != null ? subject.Name : string.Empty;
							var subjectGender = subject != null && subject.Gender.HasValue ? subject.Gender.Value.ToString() : string.Empty;

							var variableName = string.Format("{0} {1}", channelParameterLabel.ParameterName, channelParameterLabel.ChannelLabel);

							// Besides the sheet cell, each placed value also becomes a flat "Data"
							// row holding the subject's name and sex, the interval end's date and
							// time, the marks and the value with its unit.
							this.AddRow("Data",
								subjectName,
								subjectGender,
								GetDate(rowEndTime),
								GetTime(rowEndTime),
								eventText,
								"",
								variableName,
								ca.Value,
								channelParameterLabel.ParameterUnit
								);
						}
					}
				}
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// Walks the group like the XML row writer but emits only AddRow calls. Its columnIndex
		/// stepping does not affect the output.
		/// </summary>
		private void WriteAverageDataRow(List<AverageData> averageData, Dictionary<ChannelParameterLabel, int> channelParameterLabelColumnIndexes)
		{
			if (averageData == null || averageData.Count == 0) { return; }

			var time = averageData.First();

			int columnIndex = 7;
			long lastSubjectId = long.MinValue;
			string eventText = string.Empty;

			foreach (var ca in averageData)
			{
				if (lastSubjectId != ca.SubjectID)
				{
					if (this._runs.ContainsKey(ca.SubjectID))
					{
						if (this._runs[ca.SubjectID].Any())
						{
							// This variant lists only grouped marks, the reverse of the XML row
							// writer's filter.
							foreach (var me in this._runs[ca.SubjectID].FindAll(m => m.IsGrouped))
							{
								if (me != null)
								{
									if (!string.IsNullOrEmpty(eventText)) { eventText += ","; }
									eventText += me.Character.ToString();
								}
							}
						}
					}

					columnIndex++;
				}
				lastSubjectId = ca.SubjectID;

				var channelParameterLabel = channelParameterLabelColumnIndexes.Keys.FirstOrDefault(c =>
						c.SubjectChannelId == ca.SubjectChannelID
						&& c.ParameterId == ca.ParameterID);

				if (channelParameterLabel != null)
				{
					if (channelParameterLabelColumnIndexes.ContainsKey(channelParameterLabel))
					{
						var index = channelParameterLabelColumnIndexes[channelParameterLabel];
						while (columnIndex < index)
						{
							columnIndex++;
						}


						columnIndex++;

						var subject = Experiment.CurrExperiment.Subjects.Find(s => s.SubjectId == ca.SubjectID);
						var subjectName = subject != null ? subject.Name : string.Empty;
						var subjectGender = subject != null && subject.Gender.HasValue ? subject.Gender.Value.ToString() : string.Empty;

						var variableName = string.Format("{0} {1}", channelParameterLabel.ParameterName, channelParameterLabel.ChannelLabel);

						this.AddRow("Data",
							subjectName,
							subjectGender,
							GetDate(time.EndTime),
							GetTime(time.EndTime),
							eventText,
							"",
							variableName,
							ca.Value,
							channelParameterLabel.ParameterUnit
							);
					}
				}
			}
		}

		private string GetDate(DateTime date)
		{
			// DateTime.MinValue ticks stand for "no time" and yield an empty cell, whatever the
			// value's Kind.
			if (date.Ticks == DateTime.MinValue.Ticks) { return string.Empty; }

			return date.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
		}

		private string GetTime(DateTime date)
		{

			if (date.Ticks == DateTime.MinValue.Ticks) { return string.Empty; }

			var timeFormat = CultureInfo.CurrentCulture.DateTimeFormat;

			// Forces ':' as the separator and extends seconds to milliseconds. For "h:mm:ss tt"
			// the result is "h:mm:ss.fff tt", giving something like "2:05:09.123 PM". A pattern
			// without "ss" gets no milliseconds.
			var timeFormatString = timeFormat.LongTimePattern.Replace(timeFormat.TimeSeparator, ":").Replace("ss", "ss.fff");

			// The AM/PM designators still come from the current culture, because no format
			// provider is passed.
			return date.ToString(timeFormatString);
		}

		#endregion // GetAverageDataForExport

	}
}
