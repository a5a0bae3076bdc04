using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Xml;
using ConnectionState = System.Data.ConnectionState;
using Garrezo.Log;

namespace Garrezo.Objects
{

	/// <summary>
	/// Provides support for exporting the results file to an .xlsx file.
	/// </summary>
	public partial class ResultsExporterUsingOpenXml : IDisposable
	{
		/// <summary>
		/// Returns true iff the specified value is some integral type, including one of the floating-point types.
		/// </summary>
		/// <param name="theValue">Value to test for being some integral numeric value.</param>
		/// <returns></returns>
		private bool IsNumericType(object theValue)
		{
			// Only these eleven CLR numeric types count; byte, sbyte, char and boxed enums return
			// false.
			if (theValue is int || theValue is uint)
				return true;
			if (theValue is long || theValue is ulong)
				return true;
			if (theValue is short || theValue is ushort)
				return true;
			if (theValue is double || theValue is float || theValue is decimal)
				return true;
			return false;
		}

		/// <summary>
		/// The definition action writes the sheet's rows between the copied preamble and the rest
		/// of the original part.
		/// </summary>
		private void CreateSheet(string itemName, Action<XmlWriter> definitionAction, Action<XmlWriter> dataAction = null)
		{
			CreateSheet(spreadsheetDocument, itemName);
			var info = _sheetStatistics[itemName];
			definitionAction(info.Writer);

			FinishSheet(spreadsheetDocument, itemName, dataAction);
		}

		/// <summary>
		/// The workbook part from AddWorksheet is read back and its XML is copied into a fresh part
		/// up to SheetData. Rows can then be streamed straight into the XmlWriter without building
		/// the sheet in memory.
		/// </summary>
		private void CreateSheet(SpreadsheetDocument doc, string itemName)
		{
			var sheet = doc.AddWorksheet(itemName);

			var oldPart = doc.WorkbookPart.GetPartById(sheet.Id) as WorksheetPart;

			var newPart = doc.WorkbookPart.AddNewPart<WorksheetPart>();

			var reader = oldPart.ToXmlReader();

			var writer = newPart.ToXmlWriter();

			// Get the preamble of the new sheet (up to but not including SheetData)
			CopyNonSheetDataElement(reader, writer);

			var newSheetInfo = new WorksheetWriter(itemName, sheet, reader, writer, oldPart, newPart);
			// A second sheet with the same name is not added here, and the first entry's reader
			// and writer stay in use.
			var success = _sheetStatistics.TryAdd(itemName, newSheetInfo);
		}

		private void FinishSheet(SpreadsheetDocument doc, string itemName)
		{
			FinishSheet(doc, itemName, null);
		}

		/// <summary>
		/// The sheet stays open from CreateSheet until this runs, and its entry must still be in
		/// the dictionary or the indexer throws.
		/// </summary>
		private void FinishSheet(SpreadsheetDocument doc, string itemName, Action<XmlWriter> sheetDataAction)
		{
			var oldSheetInfo = _sheetStatistics[itemName];

			var sheet = oldSheetInfo.Sheet;
			var oldPart = oldSheetInfo.WorksheetPart;
			var newPart = oldSheetInfo.ReplacementPart;
			var newPartId = doc.WorkbookPart.GetIdOfPart(newPart);

			var reader = oldSheetInfo.Reader;
			var writer = oldSheetInfo.Writer;

			// Finish writing the new sheet
			CopyLeftoverData(reader, writer, sheetDataAction);

			// Both streams must be closed before the old part is deleted, because the reader still
			// reads from it and the new part is not complete until its writer is flushed.
			reader.Close();
			writer.Close();

			// The Sheet element is pointed at the new part before the old one is removed, so the
			// workbook never refers to a deleted relationship.
			sheet.Id.Value = newPartId;

			var success = doc.WorkbookPart.DeletePart(oldPart);
			// Removing the entry marks the sheet as finished, which is what Dispose checks to
			// avoid finishing it twice.
			var removed = _sheetStatistics.TryRemove(itemName, out oldSheetInfo);
		}

		/// <summary>
		/// Finishes the specified sheet.
		/// </summary>
		/// <param name="sheetName">Name of the sheet to finish.</param>
		public void FinishSheet(string sheetName)
		{
			FinishSheet(spreadsheetDocument, sheetName);
		}

		#region CreateSheet

		private void CreateMarksEventsSheets(Subject[] subjects)
		{
			// The map is reset on every call. It ends up holding only subjects that produced
			// events, and the all-subjects sheet relies on that.
			_runs = new Dictionary<long, List<MarksEvent>>();
			if (!subjects.Any())
				return;

			using (var marksDatabase = new MarksDatabase(Experiment.CurrExperiment, null))
				CreateSheet(Messages.MarksExporter_ExportMarkedEvents, delegate(XmlWriter w)
				{
					// First add marks events for each individual subject
					var usedNames = new List<string>();
					Array.ForEach(subjects,
						delegate(Subject s)
						{
							var subjectMarkLabel = marksDatabase.GetEventLabelForSubjectId(s.SubjectId);
							var eventMarker = new SpreadsheetWriter<MarksEvent>(subjectMarkLabel,
																				Messages.MarksExporter_MarkLabel_DefaultColumn)
													{
														{e => e.EventId, Messages.MarksExporter_EventId},
														{e => e.Time, Messages.MarksExporter_EventTime},
														{e => e.ChannelName, Messages.MarksExporter_Channel},
														{e => e.Name, Messages.MarksExporter_MarkLabel},
														{e => e.EventComment, Messages.MarksExporter_Comment},
														{e => e.EventFieldValues.FirstOrDefault(f => f.Key.Name == Messages.MarksExporter_MarkLabel_DepGroupingColumn).Value, Messages.MarksExporter_MarkLabel_DepGroupingColumn},
														{
															evt => evt.EventFieldValues.FirstOrDefault(f => f.Key.Name == Messages.MarksExporter_BinningFieldName).Value,
															evt =>
															evt.EventFieldValues.Any(f => f.Key.Name == Messages.MarksExporter_BinningFieldName)
																? Messages.MarksExporter_BinnedEventIdHeaderPrefix + evt.EventFieldValues.First(f => f.Key.Name == Messages.MarksExporter_BinningFieldName).Key.IndependentVariables.First().Name
																: Messages.MarksExporter_BinnedEventIdHeader
														}
													};
							// The range runs from zero to the experiment duration, which is given
							// in minutes.
							var marks = marksDatabase.GetMarksInRange(s.SubjectId, new TimeSpan(0), TimeSpan.FromMinutes(Experiment.CurrExperiment.Duration));
							_runs.Add(s.SubjectId, marks);

							// Find the ids of the events.
							var eventIdFilter = new List<ulong>();
							marks.ForEach(delegate(MarksEvent evt) { eventIdFilter.Add(evt.EventId); });

							// Get all the events
							var allEvents = marksDatabase.GetMarksEvents(s.SubjectId, eventIdFilter, new FieldIdFilter(new List<string>()))
														 .ToList();

							// Only add the marks to the worksheet if we have marks for them.
							if (allEvents.Any())
							{
								usedNames.Add(subjectMarkLabel);
								eventMarker.FinishWrite(w, allEvents);
							}
							else
							{
								// Discard the marks for this subject.
								_runs.Remove(s.SubjectId);
							}
						});

					// Next add marks events for all subjects together (if more than one)
					if (subjects.Length <= 1)
						return;
					// Sheet names are unique keys, so this name must differ from every subject
					// label.
					var allSubjectMarkLabel = Messages.MarksExporter_AllSubjectsSheetName; // This is to avoid collision with events simply named "All Subjects"
					var allSubjectEventMarker = new SpreadsheetWriter<MarksEvent>(allSubjectMarkLabel, Messages.MarksExporter_MarkLabel_DefaultColumn)
													{
														{e => e.SubjectName, Messages.MarksExporter_SubjectName},
														{ e => e.EventId, Messages.MarksExporter_EventId},
														{ e => e.Time, Messages.MarksExporter_EventTime},
														{ e => e.RelativeTimeInMinutes, Messages.MarksExporter_RelativeTimeInMinutes},
														{ e => e.ChannelName, Messages.MarksExporter_Channel},
														{ e => e.Name, Messages.MarksExporter_MarkLabel},
														{ e => e.EventComment, Messages.MarksExporter_Comment}
													};

					// Find the ids of the events.
					var allEventIdFilter = new List<ulong>();
					// The filter gathers event ids from every subject that still has marks.
					_runs.Values.ToList().ForEach(delegate(List<MarksEvent> evtList) { evtList.ForEach(delegate(MarksEvent evt) { allEventIdFilter.Add(evt.EventId); }); });

					// Get all the events
					var allEvents = marksDatabase.GetMarksEvents(_runs.Keys.ToList(), allEventIdFilter, new FieldIdFilter(new List<string>()))
													.ToList();
					if (allEvents.Any())
					{
						allEvents.ForEach(delegate(MarksEvent marksEvent)
						{
							// The event's ClosestWaveformSourceAlias is used as the subject key.
							// An event whose alias is not among the kept subjects makes the
							// indexer throw.
							var v = _runs[marksEvent.SubjectId].First(f => f.EventId == marksEvent.EventId);
							// Relative time is minutes since the epoch start. For example, a begin
							// time of 10:00 and an event at 10:30 give 30.0.
							marksEvent.RelativeTimeInMinutes = marksEvent.Time.Subtract(new DateTime(Experiment.CurrExperiment.TimeZero.Ticks)).TotalMinutes;
						});
						// Inserting at index 0 keeps the combined sheet ahead of the per-subject
						// names.
						usedNames.Insert(0, allSubjectMarkLabel);
						allSubjectEventMarker.FinishWrite(w, allEvents);
					}
				});
		}

		/// <summary>
		/// The file check comes first, so a missing log skips the sheet whatever the option says.
		/// </summary>
		private void CreateExperimentLogSheet(IExportOptionsRetriever optionsRetriever, IProgress<ExportStatus> progress)
		{
			var logFilePath = Path.Combine(_experimentFolder, _experimentName + Messages.EventLog_FileNameSuffix);
			if (!File.Exists(logFilePath))
				return; // This is a valid case -- not all the experiments have an experiment log.
			if (!optionsRetriever.IncludeExperimentLog)
				return; // User does not want the experiment log.
			CreateSheet(Messages.MarksExporter_LogSheetName, delegate(XmlWriter w)
			{
				var logWriter = new SpreadsheetWriter<ExperimentLogEntry>(Messages.MarksExporter_LogSheetName, string.Empty)
					{
						{e => e.Time, Messages.MarksExporter_ExperimentLogTimeStampColumn},
						{e => e.Description, Messages.MarksExporter_ExperimentLogColumn}
					};
				// With this setting a log entry with no body still takes its cell, so the columns
				// stay aligned.
				logWriter.SetNullEntryBehavior(NullEntryBehavior.CreateNullCell); // Because this is an actual data entry, we should have empty cells for it.
				logWriter.WriteRows(w, ExperimentLogFromFileEnumerable(logFilePath));
			});
			ReportProgress(progress, Messages.ExportProgress_ExperimentLog, 5);
		}

		private void CreateSignalsWorksheetPart(IEnumerable<Subject> subjects, string sheetName)
		{
			// We do not want  any empty signals sheets
			if (!subjects.Any())
				return;

			CreateSheet(sheetName, delegate(XmlWriter w)
			{
				// Create the reporter
				var signalsReporter = new SpreadsheetWriter<SignalValue>(Messages.MarksExporter_Signals, string.Empty)
					{
						{ e => e.AbsoluteTime, Messages.MarksExporter_SignalTime },
						{ e => e.ValueString, Messages.MarksExporter_SignalValue },
						{ e => e.SignalName, Messages.MarksExporter_SignalName }
					};

				signalsReporter.SetNullEntryBehavior(NullEntryBehavior.CreateNullCell); // Since this is an actual data entry, we should have empty cells for it.

				status = Messages.ExportProgress_Signals;
				index = 0;
				// Get the reporter to write all the requested fields
				var requestedSubjectNames = subjects.Select(s => new { s.SubjectId, s.Name });
				var signals = from s in requestedSubjectNames
							  from signal in _database.GetSignalsForSubjectId(_experimentFolder, s.SubjectId, 0, Experiment.CurrExperiment.Duration)
							  select signal;

				var index1 = 0;
				// Count() runs the whole query once to size the progress, and WriteRows runs it
				// again. That means GetSignalsForSubjectId is called twice for each subject.
				var count = signals.Count();
				signalsReporter.WriteRows(w, signals, delegate(int i, decimal d)
				{
					// Progress is the fraction of rows written. For example, 50 of 200 rows gives
					// 0.25.
					ReportProgress(ref index, decimal.Divide(++index1, count));
				});

				// This forces 100 percent even if no rows were written and the callback never ran.
				ReportProgress(ref index, decimal.Divide(1, 1)); // Now we are at 100% for signals
			});
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Disposes of the Xlsx file reporter.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Finishes any open sheets and releases the document and the results database.
		/// </summary>
		/// <param name="disposing">False iff called from the destructor.</param>
		protected virtual void Dispose(bool disposing)
		{
			// Repeated calls do nothing once the first call has finished.
			if (_disposed)
				return;
			if (disposing)
			{
				// Open sheets are finished under the lock before the document is closed. A sheet
				// still holding its reader and writer when the package closes would be left
				// incomplete.
				lock (_lock)
				{
					foreach (var s in _sheetNames)
					{
						if (_sheetStatistics.ContainsKey(s))
							FinishSheet(s);
					}

					_sheetNames.Clear();
				}

				_sheetStatistics?.Clear();
				_sheetStatistics = null;

				_runs?.Clear();
				_runs = null;

				if (spreadsheetDocument != null)
				{
					// Close saves the package, and only after that are the handles released.
					spreadsheetDocument.Close();

					spreadsheetDocument.Dispose();
					spreadsheetDocument = null;
				}

				// Dispose of the results database.
				_database?.Dispose();
				_database = null;
			}
			// The flag is set even on the finalizer path, where managed members are left alone.
			_disposed = true;
		}

		#endregion
	}

	/// <summary>
	/// Provides additional support for exporting the results file to an .xlsx file.
	/// </summary>
	public partial class ResultsExporterUsingOpenXml
	{
		public static string IntToAa(int value)
		{
			// AlphaList is extended until it holds more than value entries and is then indexed
			// from zero. A negative value makes ElementAt throw.
			while (AlphaList.Count() - 1 < value)
			{
				AlphaList = _alphaList.Take(1).Union(AlphaList.SelectMany(s => _alphaList.Select(t => s + t)));
			}
			return AlphaList.ElementAt(value);
		}
	}
}
