/*
 * Builds an Excel workbook that reports advanced-search results over a review's data. The
 * constructor queries the review and results sources once. It groups searches by subject and then
 * by channel, and caches per-channel and per-subject lengths and counts plus per-search time bins;
 * later writers read those caches and the results repositories. Two independent paths then produce
 * the file: GenerateReport streams rows through OpenXmlWriter with a fixed stylesheet, and
 * GenerateReport_SL uses SpreadsheetLight to lay out merged, bordered tables, hidden bin data and
 * line charts under configurable row limits. Both write a summary sheet first and then one sheet
 * per subject.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Garrezo.AdvancedSearch.Helpers;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DataAccess;
using Garrezo.AdvancedSearch.Models.DomainModel;
using SpreadsheetLight;
using SpreadsheetLight.Charts;

namespace Garrezo.AdvancedSearch.Models.Report
{
    /// <summary>
    /// Holds all data for one report run. The constructor fills every cache, so changed searches or
    /// review data need a new instance. The SpreadsheetLight path also fills _allSearches,
    /// _allSearchDefs and the style fields, which stay empty or null until GenerateReport_SL has
    /// started.
    /// </summary>
    public class Report
    {
        /// <summary>
        /// Nanoseconds per second. Bin lengths are configured in minutes and turned into
        /// nanoseconds as BinLength * 60 * NanoMultiplier, so a 10-minute bin is 600,000,000,000
        /// ns. That is the unit that review times, segment bounds and data lengths are compared and
        /// formatted in here.
        /// </summary>
        private const long NanoMultiplier = 1000000000;
        #region Members

        /// <summary>
        /// Collects the outcome of the SpreadsheetLight path. Writers OR truncation flags into
        /// Status.Status and append the names of cut sheets or tables, and AddGroupSheets_SL reads
        /// the flags to stop early. The streaming path never touches it.
        /// </summary>
        public ReportGenerationStatus Status { get; set; }

        /// <summary>
        /// One reusable row element. It is only passed to WriteStartElement, so just its start tag
        /// is written, and the cells written after it become its children until the matching
        /// WriteEndElement.
        /// </summary>
        private readonly Row _row;
        /// <summary>
        /// One reusable text cell. WriteCellValue overwrites its style and text before each write,
        /// and the writer serializes the element as it is at the moment of the call, so this single
        /// object can stand for every cell of the streamed sheets.
        /// </summary>
        private readonly Cell _cell;
        private readonly ISearchConfig _searchConfig;
        private readonly IReviewConfig _reviewConfig;
        private readonly IGarrezoReview _garrezoReview;
        private readonly ISearchResultsManager _searchResultsManager;
        /// <summary>
        /// Whole review length in nanoseconds, read only for Garrezo5X reviews. For other versions
        /// it keeps its default of 0, and that 0 is what summary header tables then show as the raw
        /// file length.
        /// </summary>
        private long _dataLength;
        /// <summary>
        /// Start and end of the review data, fetched once in SetupData. The streaming header prints
        /// them raw; the SpreadsheetLight path uses _startTime as the origin when converting bin
        /// offsets to wall-clock times.
        /// </summary>
        private long _startTime;
        private long _endTime;
        /// <summary>
        /// Printed as the ParserSegmentsEnabled header value by both paths.
        /// </summary>
        private bool _isReviewParserSegmentsOnly;

        // Data length, cycle count, and search information for each subject and channel.
        private readonly IDictionary<long, long> _subjDataLengthDict;
        /// <summary>
        /// Channel id to total data length. Like the dictionaries below, it gets one entry per
        /// distinct key in SetupData and is read by key later, so the writers expect every searched
        /// channel or subject to be present.
        /// </summary>
        private readonly IDictionary<long, long> _chanDataLengthDict;
        /// <summary>
        /// Channel id to good data length in nanoseconds, shown as the GoodDataLength result field.
        /// </summary>
        private readonly IDictionary<long, long> _chanGoodDataLengthDict;
        /// <summary>
        /// Channel id to cycle count. It is the value shown for cycle-based NumCyclesOrLogLines and
        /// the denominator of MatchPercentage for every search type.
        /// </summary>
        private readonly IDictionary<long, long> _chanCycleCountDict;
        /// <summary>
        /// Subject id to the subject's average results count, shown as NumCyclesOrLogLines for
        /// log-based searches.
        /// </summary>
        private readonly IDictionary<long, long> _subjLogLineCountDict;
        /// <summary>
        /// Subject id, then primary channel id, then that channel's searches. Its enumeration order
        /// decides the order of subject sheets and of the searches within each sheet, and so the
        /// column order of every results table.
        /// </summary>
        private readonly IDictionary<long, IDictionary<long, IList<Search>>> _subjChanSearchesDict;
        /// <summary>
        /// Search id to the bins GetBinValues computed for it, read by the max-bin fields, the bin
        /// rows and the charts.
        /// </summary>
        private readonly IDictionary<Guid, SearchBins> _searchBinValuesDict;

        // utility variables:
        private readonly List<SearchDefinition> _allSearchDefs;
        /// <summary>
        /// Flattened by GetAllActiveSearches for the SpreadsheetLight summary sheet: every search
        /// in grouping order, and each definition once by Id.
        /// </summary>
        private readonly List<Search> _allSearches;
        #endregion

        /// <summary>
        /// Does all data gathering up front: SetupData queries the review and results for every
        /// configured search, so construction can be slow and fails if GetBinValues throws. The row
        /// limits are read from app settings after that, and only the SpreadsheetLight path uses
        /// them.
        /// </summary>
        public Report(ISearchConfig searchConfig, IReviewConfig reviewConfig, IGarrezoReview garrezoReview, ISearchResultsManager searchResultsManager)
        {
            _subjDataLengthDict = new Dictionary<long, long>();
            _chanDataLengthDict = new Dictionary<long, long>();
            _chanGoodDataLengthDict = new Dictionary<long, long>();
            _chanCycleCountDict = new Dictionary<long, long>();
            _subjLogLineCountDict = new Dictionary<long, long>();
            _subjChanSearchesDict = new Dictionary<long, IDictionary<long, IList<Search>>>();
            _searchBinValuesDict = new Dictionary<Guid, SearchBins>();
            _allSearchDefs = new List<SearchDefinition>();
            _allSearches = new List<Search>();
            // The int.TryParse calls below always write their out argument, so these assignments
            // are replaced either by the parsed setting or by the fallback in each failed branch.
            _maxRowCountWorkbook = 30000;
            _maxRowCountSheet = 10000;
            _maxRowCountTable = 5000;

            _searchConfig = searchConfig;
            _reviewConfig = reviewConfig;
            _garrezoReview = garrezoReview;
            _searchResultsManager = searchResultsManager;

            _row = new Row();

            // Every streamed cell is typed as a string, so counts and percentages arrive in those
            // sheets as text. The CellValue child is appended once here, which lets WriteCellValue
            // just replace its text.
            _cell = new Cell { DataType = CellValues.String };
            _cell.Append(new CellValue());
            _cell.StyleIndex = 0;

            // Initialize data length, cycle count, start, an end times.
            SetupData();

            // Initialize report generation status
            Status = new ReportGenerationStatus(_searchConfig.ReportConfig.File);

            // A missing or unparsable setting makes TryParse store 0, so each failed parse writes
            // the default back; a valid setting such as 20000 replaces the default.
            if (!int.TryParse(System.Configuration.ConfigurationManager.AppSettings["AdvSrchReportMaxWrkBkRows"], out _maxRowCountWorkbook))
            {
                _maxRowCountWorkbook = 30000;
            }
            if (!int.TryParse(System.Configuration.ConfigurationManager.AppSettings["AdvSrchReportMaxSheetRows"], out _maxRowCountSheet))
            {
                _maxRowCountSheet = 10000;
            }
            if (!int.TryParse(System.Configuration.ConfigurationManager.AppSettings["AdvSrchReportMaxTableRows"], out _maxRowCountTable))
            {
                _maxRowCountTable = 5000;
            }
        }

        /// <summary>
        /// Splits the review's time span into bins of BinLength minutes. For one search it records
        /// per bin the accepted match count, that count as a percentage of the log lines or cycles
        /// in the bin, and the nanoseconds of analysis-segment data inside the bin. It also returns
        /// the index of the bin with the highest count. SetupData calls it once per search.
        /// </summary>
        private SearchBins GetBinValues(Search search)
        {
            var retList = new List<BinInfo>();
            var maxBinIndex = 0;
            // Bin width in nanoseconds. A BinLength of 0 or less makes it non-positive, and the
            // method throws before the divisions below could divide by it.
            var binNano = _searchConfig.BinLength * 60 * NanoMultiplier;

            if (0 >= binNano)
            {
                throw new Exception("Bin length can not be zero");
            }

            // Bins cover the whole review, not just the search's matches, so every search on a
            // review gets the same bin boundaries.
            var searchStart = _garrezoReview.GetDataStartTime();
            var searchEnd = _garrezoReview.GetDataEndTime();

            // Together with the next line this rounds the bin count up so a partial bin at the end
            // is kept. A 25-minute span with 10-minute bins gives 2.5, which truncates to 2; since
            // 2 < 2.5, one more bin makes 3.
            var numberOfBins = (int)((searchEnd - searchStart) / (double)binNano);
            numberOfBins += numberOfBins < ((searchEnd - searchStart) / (double)binNano) ? 1 : 0;
            // A span that needs more than 1000 bins yields an empty bin list with index 0. The
            // writers' MaxBinIndex < Bins.Count checks then show x for the max-bin fields, and
            // this search adds no bin rows or chart points.
            if (1000 < numberOfBins)
            {
                return new SearchBins(maxBinIndex, retList);
            }
            var resultsRepo = _searchResultsManager.GetSearchResultsRepository(search);
            var searchType = search.GetSearchType();
            // Subject of the primary channel, needed only for the log-line lookups of log-based
            // searches.
            var subjectID = new long();
            _reviewConfig.GetChannelsSubjectId(search.PrimaryChannel.Id, out subjectID);

            // Starts below any count so the first bin always becomes the maximum. The strict
            // comparison below keeps the earliest bin when later bins tie with it.
            float maxBinValue = float.MinValue;
            for (var binId = 0; binId < numberOfBins; binId++)
            {
                // Bin binId covers searchStart + binId * binNano up to one bin width later; with
                // 10-minute bins, bin 2 starts 20 minutes in.
                var startTime = searchStart + (binNano * binId);
                var endTime = startTime + binNano;

                var resultsCount = resultsRepo.GetResultsCountInRangeUsingLogTime(startTime, endTime, MatchResultType.Accepted);
                // A count of -1 stops filling bins. The bin count is then cut to the bins
                // filled before the data-length pass below.
                if (resultsCount == -1)
                {
                    break;
                }

                // The count is narrowed to int for the bin value and the running maximum.
                var resultsCountInt = (int)resultsCount;
                if (resultsCountInt > maxBinValue)
                {
                    maxBinValue = resultsCountInt;
                    maxBinIndex = binId;
                }

                // Bin Percentage Calculation
                long nextLogLine;
                long previousLogLine;
                // Log-based searches measure a bin against the subject's log lines, and other
                // searches against the primary channel's cycles. Both branches produce a pair of
                // line or cycle indexes for the bin's start and end, which the percentage below
                // turns into a count.
                if (searchType == SearchType.LogBased)
                {
                    _garrezoReview.GetNextLogLine(subjectID, startTime, out nextLogLine);
                    _garrezoReview.GetPreviousLogLine(subjectID, endTime, out previousLogLine);
                }
                else
                {
                    _garrezoReview.GetNextCycle(search.PrimaryChannel.Id, startTime, out nextLogLine);
                    _garrezoReview.GetPreviousCycle(search.PrimaryChannel.Id, endTime, out previousLogLine);
                }

                var binPctgFloat = 0.0;
                if ((previousLogLine + 1 - nextLogLine) > 0)
                {
                    binPctgFloat = resultsCountInt * 100.0 / (previousLogLine - nextLogLine + 1);
                }

                retList.Add(new BinInfo
                {
                    BinValue = resultsCountInt,
                    BinPercentage = binPctgFloat
                });
            }

            // Shrinks the bin count to the bins actually filled, so after a -1 stop the
            // data-length pass below only indexes existing entries.
            numberOfBins = retList.Count;

            // Second pass: walks the channel's analysis segments once, moving forward through the
            // bins in step, and gives each bin the total segment time inside it. Because neither
            // index ever moves back, the pass relies on segments coming in ascending,
            // non-overlapping time order.
            var analysisSegments = _garrezoReview.GetAnalysisSegments(search.PrimaryChannel.Id);
            var numSegments = analysisSegments.GetNumSegments();
            var binIdx = 0;
            long totalBinDataLength = 0;
            // End of bin 0; it is kept in step with binIdx throughout the pass.
            var currBinEndTime = searchStart + (binNano * binIdx) +binNano;
            for (var segmentIndx = 0; segmentIndx < numSegments; segmentIndx++)
            {
                var segment = analysisSegments.GetSegmentAt(segmentIndx);
                // If we are in a gap, set datalength to the end of the gap
                if (currBinEndTime < segment.StartTime)
                {
                    // Each bin that ends before this segment starts is closed with what was
                    // collected so far, which is a carried partial amount from an earlier segment
                    // or 0. A gap spanning whole bins therefore gives those bins 0.
                    while ((currBinEndTime < segment.StartTime) && (binIdx < numberOfBins))
                    {
                        retList[binIdx].DataLength = totalBinDataLength;
                        binIdx++;
                        totalBinDataLength = 0;
                        currBinEndTime = searchStart + (binNano *  binIdx) +binNano;
                    }
                }
                // Counting starts at the segment's own start for the first bin it touches, and at
                // the bin start for later bins.
                var currSegmentStart = segment.StartTime;

                // Example with 10-unit bins from 0 and a segment from 5 to 25: bin 0 gets 10 - 5 =
                // 5, bin 1 gets 20 - 10 = 10, and the 5 units in bin 2 stay in totalBinDataLength
                // until a later segment or the final loop closes bin 2.
                while (binIdx < numberOfBins)
                {
                    // If current segment ends in the middle of a bin, set the data length to the sum of data for this bin + previous bins
                    if (segment.EndTime < currBinEndTime)
                    {
                        // The partial amount is not stored yet; it carries over and is added to
                        // whatever the next segment contributes to the same bin.
                        totalBinDataLength += (segment.EndTime - currSegmentStart);
                        break;
                    }
                    // The segment covers the rest of this bin, so the bin is complete and the
                    // counting restarts for the next bin.
                    totalBinDataLength += (currBinEndTime - currSegmentStart);
                    retList[binIdx].DataLength = totalBinDataLength;
                    binIdx++;
                    totalBinDataLength = 0;
                    // Set the start of the segment to the start of the current bin,
                    // because the current segment spans time past this bin
                    var currBinSegStart = searchStart + (binNano * binIdx);
                    currBinEndTime = currBinSegStart + binNano;
                    currSegmentStart = currBinSegStart;
                }
            }
            // Handle very sparse case
            for (;binIdx < numberOfBins; binIdx++)
            {
                // Bins after the last segment are closed here: the first gets any carried partial
                // amount, and the rest get 0.
                retList[binIdx].DataLength = totalBinDataLength;
                totalBinDataLength = 0;
            }

            return new SearchBins(maxBinIndex, retList);
        }

        /// <summary>
        /// Runs once from the constructor. For each configured search it caches channel lengths and
        /// cycle counts and subject log-line counts and lengths under their ids, files the search
        /// under subject and channel, and computes its bins. Each cache is queried only the first
        /// time an id is seen, so searches sharing a channel or subject share the stored values.
        /// </summary>
        private void SetupData()
        {
            _startTime = _garrezoReview.GetDataStartTime();
            _endTime = _garrezoReview.GetDataEndTime();
            _isReviewParserSegmentsOnly = _garrezoReview.IsReviewParserSegmentsOnly();

            // _dataLength is review file length, which is only relevant for P3.
            if (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X)
            {
                _dataLength = _garrezoReview.GetDataLength();
            }

            // Group searches by subject and then channel.
            foreach (var search in _searchConfig.GetSearches())
            {
                // These ContainsKey guards mean a channel used by several searches costs one query
                // per value, not one per search.
                if (!_chanDataLengthDict.ContainsKey(search.PrimaryChannel.Id))
                {
                    _chanDataLengthDict[search.PrimaryChannel.Id] = _garrezoReview.GetChannelDataLength(search.PrimaryChannel.Id);
                }

                if (!_chanGoodDataLengthDict.ContainsKey(search.PrimaryChannel.Id))
                {
                    _chanGoodDataLengthDict[search.PrimaryChannel.Id] = _garrezoReview.GetChannelGoodDataLength(search.PrimaryChannel.Id);
                }

                if (!_chanCycleCountDict.ContainsKey(search.PrimaryChannel.Id))
                {
                    _chanCycleCountDict[search.PrimaryChannel.Id] = _garrezoReview.GetCyclesCount(search.PrimaryChannel.Id);
                }

                IDictionary<long, IList<Search>> subjSearches;
                var subjId = new long();
                // Subject of the primary channel; the search is listed on that subject's sheet.
                _reviewConfig.GetChannelsSubjectId(search.PrimaryChannel.Id, out subjId);
                if (!_subjChanSearchesDict.TryGetValue(subjId, out subjSearches))
                {
                    // The first search of a subject creates its channel map, which is also what
                    // creates that subject's sheet later.
                    _subjChanSearchesDict[subjId] = subjSearches = new Dictionary<long, IList<Search>>();
                }

                // Subject-level values are cached on the first search of each subject, just as the
                // channel values are above.
                if (!_subjLogLineCountDict.ContainsKey(subjId))
                {
                    // To reduce query calls we are using avg rather than channel definition.
                    _subjLogLineCountDict[subjId] = _garrezoReview.GetAvgResultsCount(subjId);
                }
                if (!_subjDataLengthDict.ContainsKey(subjId))
                {
                    _subjDataLengthDict[subjId] = _garrezoReview.GetSubjectDataLength(subjId);
                }

                IList<Search> srches;
                // Channel lists are created lazily, so a channel only appears once it has a
                // search.
                if (!subjSearches.TryGetValue(search.PrimaryChannel.Id, out srches))
                {
                    subjSearches[search.PrimaryChannel.Id] = srches = new List<Search>();
                }

                // Search Bin Values Calculation
                _searchBinValuesDict[search.Id] = GetBinValues(search);

                // Add channel searches to subject list.
                srches.Add(search);
            }
        }

        /// <summary>
        /// Writes one cell using a style index from GenerateStyleSheet: 0 plain, 1 bordered, 2
        /// bordered and wrapped, 3 header. The cell carries no reference, so it takes the next
        /// column of the open row; callers write cells left to right and must keep column counts
        /// equal across rows for values to line up.
        /// </summary>
        private void WriteCellValue(OpenXmlWriter wspWriter, uint styleIndex, string cellValue)
        {
            _cell.StyleIndex = styleIndex;
            _cell.CellValue.Text = cellValue;

            wspWriter.WriteElement(_cell);
        }

        #region Creating Style sheet
        /// <summary>
        /// Builds the fixed stylesheet that the streaming path refers to by index. The cell-format
        /// indexes are the numbers WriteCellValue callers pass, so inserting or reordering entries
        /// in any list shifts those indexes and changes how cells look. The first two fills are the
        /// none and gray125 pair that spreadsheet readers expect at indexes 0 and 1, which is why
        /// the header fill sits at index 2.
        /// </summary>
        private static Stylesheet GenerateStyleSheet()
        {
            return new Stylesheet(
                new Fonts(
                    new Font(                                                               // Index 0 - default
                        new FontSize { Val = 11 },
                        new Color { Rgb = new HexBinaryValue { Value = "000000" } },
                        new FontName { Val = "Calibri" }),
                        new Font(                                                           // Index 1 - header
                            new FontSize { Val = 11 },
                            new Color { Rgb = new HexBinaryValue { Value = "9C6500" } },
                            new FontName { Val = "Calibri" })
                ),
                new Fills(
                    new Fill(new PatternFill { PatternType = PatternValues.None }), // Index 0 - default
                    new Fill(new PatternFill { PatternType = PatternValues.Gray125 }), // Index 1 - default
                        new Fill(new PatternFill(new ForegroundColor { Rgb = new HexBinaryValue() { Value = "FFEB9C" } })
                            { PatternType = PatternValues.Solid })                      // Index 2 - header
                ),
                new Borders(
                    new Border(                                                         // Index 0 - default
                        new LeftBorder(),
                        new RightBorder(),
                        new TopBorder(),
                        new BottomBorder(),
                        new DiagonalBorder()),
                    new Border(                                                         // Index 1 - header
                        new LeftBorder(new Color() {Auto = true}) { Style = BorderStyleValues.Thin },
                        new RightBorder(new Color() {Auto = true}) { Style = BorderStyleValues.Thin },
                        new TopBorder(new Color() {Auto = true}) { Style = BorderStyleValues.Thin },
                        new BottomBorder(new Color() {Auto = true}) { Style = BorderStyleValues.Thin },
                        new DiagonalBorder())),
                new CellFormats(
                    new CellFormat {                                                    // Index 0 - default
                        FontId = 0,
                        FillId = 0,
                        BorderId = 0
                    },
                    new CellFormat {                                                    // Index 1 - bordered
                        FontId = 0,
                        FillId = 0,
                        BorderId = 1,
                        ApplyBorder = true
                    },
                    new CellFormat {                                                    // Index 2 - bordered, wrapped
                        FontId = 0,
                        FillId = 0,
                        BorderId = 1,
                        ApplyBorder = true,
                        Alignment = new Alignment { WrapText = true }
                    },
                    new CellFormat {                                                    // Index 3 - header
                        FontId = 1,
                        FillId = 2,
                        BorderId = 1,
                        ApplyFill = true,
                        ApplyBorder = true,
                        Alignment = new Alignment { WrapText = true }
                    })
                );
        }
        #endregion

        #region Write table headers
        /// <summary>
        /// The Open XML header writer. The data length shown depends on the sheet kind and the
        /// Garrezo version.
        /// </summary>
        private void WriteHeaderTable(OpenXmlWriter wspWriter, HeaderTable table, bool isGroupSheetTable, long subjId)
        {
            // Title row in the plain style, then a header row with Field and Value in the header
            // style.
            wspWriter.WriteStartElement(_row);
            WriteCellValue(wspWriter, 0, table.Name);
            wspWriter.WriteEndElement();

            wspWriter.WriteStartElement(_row);
            WriteCellValue(wspWriter, 3, "Field");
            WriteCellValue(wspWriter, 3, "Value");
            wspWriter.WriteEndElement();

            // Rows follow the enum's declaration order, not the order of table.Fields. A field
            // with no case in the switch below, such as LoggingRate, still gets its name cell but
            // no value cell.
            foreach (var fieldType in EnumHelper<HeaderTableFieldType>.GetValues())
            {
                if (!table.Fields.Contains(fieldType))
                {
                    continue;
                }

                wspWriter.WriteStartElement(_row);

                // Field column
                WriteCellValue(wspWriter, 1, EnumHelper<HeaderTableFieldType>.GetDisplayName(fieldType));

                // Value column
                switch (fieldType)
                {
                    case HeaderTableFieldType.UserName:
                        WriteCellValue(wspWriter, 1, _reviewConfig.UserName);
                        break;
                    case HeaderTableFieldType.ReportDateTime:
                        // Time at which this row is written, on the machine's local clock.
                        WriteCellValue(wspWriter, 1, string.Format("{0:M/d/yyyy h:mm tt}", DateTime.Now));
                        break;
                    case HeaderTableFieldType.WorkstationName:
                        WriteCellValue(wspWriter, 1, Environment.MachineName);
                        break;
                    case HeaderTableFieldType.ReviewFileName:
                        // Garrezo5X reviews show the review file path; other versions show the
                        // experiment folder combined with the experiment name.
                        WriteCellValue(wspWriter, 1, _reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? _reviewConfig.ReviewFilePath : Path.Combine(_reviewConfig.ExperimentFolderPath, _reviewConfig.ExperimentName));
                        break;
                    case HeaderTableFieldType.RawFileName:
                        WriteCellValue(wspWriter, 1, _reviewConfig.RawFilePath);
                        break;
                    case HeaderTableFieldType.RawFileLength:
                        TimeSpan tSpn;
                        if (isGroupSheetTable)
                        {
                            // Data lengths are nanoseconds, and dividing by 100 gives TimeSpan
                            // ticks of 100 ns. Subject sheets show the subject's own length except
                            // for Garrezo5X reviews, while the summary always shows _dataLength,
                            // which is 0 outside Garrezo5X.
                            tSpn = _reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? new TimeSpan(_dataLength / 100) : new TimeSpan(_subjDataLengthDict[subjId] / 100);
                        }
                        else
                        {
                            tSpn = new TimeSpan(_dataLength / 100);
                        }
                        // Hours, minutes and seconds are printed unpadded and whole days are left
                        // out; for example, 3,723,000,000,000 ns gives 1:2:3.
                        WriteCellValue(wspWriter, 1, string.Format("{0}:{1}:{2}",tSpn.Hours, tSpn.Minutes, tSpn.Seconds));
                        break;
                    case HeaderTableFieldType.BinLength:
                        WriteCellValue(wspWriter, 1, _searchConfig.BinLength.ToString());
                        break;
                    case HeaderTableFieldType.StartTime:
                        // Raw start and end values, not converted to wall-clock time as the
                        // SpreadsheetLight header does.
                        WriteCellValue(wspWriter, 1, _startTime.ToString());
                        break;
                    case HeaderTableFieldType.EndTime:
                        WriteCellValue(wspWriter, 1, _endTime.ToString());
                        break;
                    case HeaderTableFieldType.ParserSegmentsEnabled:
                        WriteCellValue(wspWriter, 1, _isReviewParserSegmentsOnly.ToString());
                        break;
                }
                wspWriter.WriteEndElement();
            }
        }
        #endregion

        #region Write Summary sheet
        /// <summary>
        /// Lists each definition in searchDefs whose Id the table selects, in searchDefs order,
        /// with its name and display string. The definition cell uses style 2, so multi-line
        /// display strings wrap.
        /// </summary>
        private void WriteSearchDefinitionsTable(OpenXmlWriter wspWriter, SearchDefinitionTable table, IList<SearchDefinition> searchDefs)
        {
            wspWriter.WriteStartElement(_row);
            WriteCellValue(wspWriter, 0, table.Name);
            wspWriter.WriteEndElement();

            wspWriter.WriteStartElement(_row);
            WriteCellValue(wspWriter, 3, "Name");
            WriteCellValue(wspWriter, 3, "Definition");
            wspWriter.WriteEndElement();

            foreach (var searchDef in searchDefs)
            {
                if (!table.SearchDefs.Contains(searchDef.Id))
                {
                    continue;
                }

                wspWriter.WriteStartElement(_row);

                WriteCellValue(wspWriter, 1, searchDef.Name);
                WriteCellValue(wspWriter, 2, searchDef.GetDisplayString(_searchConfig, _reviewConfig));

                wspWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes a transposed table: one row per scalar result field and one column per search the
        /// table selects for its primary channel. The header loop and every data row apply the same
        /// SearchFields filter in the same search order, which keeps each value under its own
        /// search's column.
        /// </summary>
        private void WriteSummarySheetResultsTable(OpenXmlWriter wspWriter, ResultsTable table, IList<Search> searches)
        {
            wspWriter.WriteStartElement(_row);
            WriteCellValue(wspWriter, 0, table.Name);
            wspWriter.WriteEndElement();

            wspWriter.WriteStartElement(_row);
            WriteCellValue(wspWriter, 3, "Field");

            // For each channel, check if search definitions (one to many in the case of COMB) are used.
            foreach (var search in searches)
            {
                List<Guid> searchDefIds;
                // A channel absent from SearchFields leaves searchDefIds null, and its searches
                // get no column.
                table.SearchFields.TryGetValue(search.PrimaryChannel.Id, out searchDefIds);
                if (searchDefIds != null && searchDefIds.Contains(search.SearchDefinition.Id))
                {
                    var subject = _reviewConfig.GetChannelsSubject(search.PrimaryChannel.Id);
                    // The column header stacks subject name, channel label and definition name on
                    // three lines.
                    WriteCellValue(wspWriter, 3, subject.Name + Environment.NewLine + search.PrimaryChannel.Label + Environment.NewLine + search.SearchDefinition.Name);
                }
            }

            wspWriter.WriteEndElement();


            // Field rows follow the enum order, each with the field name in column 1 and one value
            // per shown search.
            foreach (var fieldType in EnumHelper<ResultsTableFieldType>.GetValues())
            {
                if (!table.Fields.Contains(fieldType))
                {
                    continue;
                }
                // Per-bin fields are skipped on the summary; only subject sheets write bin rows.
                if (fieldType == ResultsTableFieldType.BinValueX || fieldType == ResultsTableFieldType.BinDataLengthX || fieldType == ResultsTableFieldType.BinDataPercentageX)
                {
                    continue;
                }

                wspWriter.WriteStartElement(_row);

                // Field column
                WriteCellValue(wspWriter, 1, EnumHelper<ResultsTableFieldType>.GetDisplayName(fieldType));

                // For each channel, check if search definitions (one to many in the case of COMB) are used.
                foreach (var search in searches)
                {
                    List<Guid> searchDefIds;
                    table.SearchFields.TryGetValue(search.PrimaryChannel.Id, out searchDefIds);
                    // This must stay identical to the header filter above, otherwise values shift
                    // under the wrong search columns.
                    if (searchDefIds == null || !searchDefIds.Contains(search.SearchDefinition.Id))
                    {
                        continue;
                    }

                    switch (fieldType)
                    {
                        case ResultsTableFieldType.GoodDataLength:
                            // Nanoseconds divided by 100 become TimeSpan ticks, formatted unpadded
                            // as hours:minutes:seconds like the header's raw file length.
                            var tSpn = new TimeSpan(_chanGoodDataLengthDict[search.PrimaryChannel.Id]/100);
                            WriteCellValue(wspWriter, 1, string.Format("{0}:{1}:{2}", tSpn.Hours, tSpn.Minutes, tSpn.Seconds));
                            break;
                        case ResultsTableFieldType.NumCyclesOrLogLines:
                            // Log-based searches show their subject's averaged results count;
                            // other searches show the channel's cycle count.
                            if (search.GetSearchType() == SearchType.LogBased)
                            {
                                var subjId = new long();
                                _reviewConfig.GetChannelsSubjectId(search.PrimaryChannel.Id, out subjId);
                                WriteCellValue(wspWriter, 1, _subjLogLineCountDict[subjId].ToString());
                            }
                            else
                            {
                                WriteCellValue(wspWriter, 1, _chanCycleCountDict[search.PrimaryChannel.Id].ToString());
                            }
                            break;
                        case ResultsTableFieldType.TemplateLibrary:
                            string templateName = _garrezoReview.GetTemplateLibraryName(search.PrimaryChannel.Id);
                            // A null or empty template library name is shown as x.
                            if (string.IsNullOrEmpty(templateName))
                            {
                                WriteCellValue(wspWriter, 1, "x");
                            }
                            else
                            {
                                WriteCellValue(wspWriter, 1, templateName);
                            }
                            break;
                        case ResultsTableFieldType.MatchCount:
                            // The accepted-results count is read from the search's repository for
                            // each cell, not cached.
                            WriteCellValue(wspWriter, 1, _searchResultsManager.GetSearchResultsRepository(search).AcceptedResultsCount.ToString());
                            break;
                        case ResultsTableFieldType.MatchPercentage:
                            var searchResultsCount = _searchResultsManager.GetSearchResultsRepository(search).AcceptedResultsCount;
                            var chanCyclesCount = _chanCycleCountDict[search.PrimaryChannel.Id];
                            // Accepted matches as a percent of the channel's cycles, rounded to 2
                            // places and printed with the invariant culture so the decimal point
                            // is a dot. For example, 25 matches over 200 cycles give 12.5, and a
                            // cycle count of 0 gives x.
                            if (chanCyclesCount > 0)
                            {
                                var pctg = searchResultsCount * 100.0 / chanCyclesCount;
                                WriteCellValue(wspWriter, 1, Math.Round(pctg, 2).ToString(CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                WriteCellValue(wspWriter, 1, "x");
                            }
                            break;
                        case ResultsTableFieldType.MaxBinValue:
                            var srchBins = _searchBinValuesDict[search.Id];
                            // MaxBinIndex is 0 even when no bins exist, so this range check is
                            // what turns an empty bin list into x.
                            if(srchBins.MaxBinIndex >= 0 && srchBins.MaxBinIndex < srchBins.Bins.Count)
                            {
                                WriteCellValue(wspWriter, 1, srchBins.Bins[srchBins.MaxBinIndex].BinValue.ToString());
                            }
                            else 
                            {
                                WriteCellValue(wspWriter, 1, "x");
                            }
                            break;
                        case ResultsTableFieldType.MaxBinPercentage:
                            var searchBins = _searchBinValuesDict[search.Id];
                            if (searchBins.MaxBinIndex >= 0 && searchBins.MaxBinIndex < searchBins.Bins.Count)
                            {
                                // The percentage of the bin with the most matches, rounded to 2
                                // places in the invariant culture.
                                WriteCellValue(wspWriter, 1, Math.Round(searchBins.Bins[searchBins.MaxBinIndex].BinPercentage, 2).ToString(CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                WriteCellValue(wspWriter, 1, "x");
                            }
                            break;
                    }
                }

                wspWriter.WriteEndElement();
            }
        }
        #endregion

        #region Write Subject sheets
        /// <summary>
        /// Subject-sheet version of the transposed results table with an extra Time column. Scalar
        /// rows put x in that column. If the table asks for any per-bin field, each bin then gets
        /// one row per requested bin field, carrying the bin's elapsed start time.
        /// </summary>
        private void WriteSubjectSheetResultsTable(OpenXmlWriter wspWriter, ResultsTable table, IList<Search> searches)
        {
            var maxBinCount = 0;
            wspWriter.WriteStartElement(_row);
            WriteCellValue(wspWriter, 0, table.Name);
            wspWriter.WriteEndElement();

            wspWriter.WriteStartElement(_row);
            WriteCellValue(wspWriter, 3, "Field");
            WriteCellValue(wspWriter, 3, "Time");

            // For each channel, check if search definitions (one to many in the case of COMB) are used.
            foreach (var search in searches)
            {
                // maxBinCount is taken over every search in the list, including ones this table
                // does not show, and decides how many bin rows follow.
                if (maxBinCount < _searchBinValuesDict[search.Id].Bins.Count)
                {
                    maxBinCount = _searchBinValuesDict[search.Id].Bins.Count;
                }

                List<Guid> searchDefIds;
                table.SearchFields.TryGetValue(search.PrimaryChannel.Id, out searchDefIds);
                // Only selected searches get a header column, while maxBinCount above counted them
                // all.
                if (searchDefIds != null && searchDefIds.Contains(search.SearchDefinition.Id))
                {
                    var subject = _reviewConfig.GetChannelsSubject(search.PrimaryChannel.Id);
                    WriteCellValue(wspWriter, 3, subject.Name + Environment.NewLine + search.PrimaryChannel.Label + Environment.NewLine + search.SearchDefinition.Name);
                }
            }

            wspWriter.WriteEndElement();


            // Scalar field rows come first, in enum order, before any bin rows.
            foreach (var fieldType in EnumHelper<ResultsTableFieldType>.GetValues())
            {
                if (!table.Fields.Contains(fieldType))
                {
                    continue;
                }
                if (fieldType == ResultsTableFieldType.BinValueX || fieldType == ResultsTableFieldType.BinDataLengthX || fieldType == ResultsTableFieldType.BinDataPercentageX)
                {
                    continue;
                }

                wspWriter.WriteStartElement(_row);

                // Field column
                WriteCellValue(wspWriter, 1, EnumHelper<ResultsTableFieldType>.GetDisplayName(fieldType));
                // Placeholder in the Time column, which only bin rows fill.
                WriteCellValue(wspWriter, 1, "x");

                // For each channel, check if search definitions (one to many in the case of COMB) are used.
                foreach (var search in searches)
                {
                    List<Guid> searchDefIds;
                    table.SearchFields.TryGetValue(search.PrimaryChannel.Id, out searchDefIds);
                    // Same filter as the header loop, so each value stays under its search's
                    // column.
                    if (searchDefIds == null || !searchDefIds.Contains(search.SearchDefinition.Id))
                    {
                        continue;
                    }

                    switch (fieldType)
                    {
                        case ResultsTableFieldType.GoodDataLength:
                            var tSpn = new TimeSpan(_chanGoodDataLengthDict[search.PrimaryChannel.Id] / 100);
                            WriteCellValue(wspWriter, 1, string.Format("{0}:{1}:{2}", tSpn.Hours, tSpn.Minutes, tSpn.Seconds));
                            break;
                        case ResultsTableFieldType.NumCyclesOrLogLines:
                            if (search.GetSearchType() == SearchType.LogBased)
                            {
                                var subjId = new long();
                                _reviewConfig.GetChannelsSubjectId(search.PrimaryChannel.Id, out subjId);
                                // The subject's averaged results count for log-based searches, as
                                // in the summary table.
                                WriteCellValue(wspWriter, 1, _subjLogLineCountDict[subjId].ToString());
                            }
                            else
                            {
                                WriteCellValue(wspWriter, 1, _chanCycleCountDict[search.PrimaryChannel.Id].ToString());
                            }
                            break;
                        case ResultsTableFieldType.TemplateLibrary:
                            string templateName = _garrezoReview.GetTemplateLibraryName(search.PrimaryChannel.Id);
                            if (string.IsNullOrEmpty(templateName))
                            {
                                WriteCellValue(wspWriter, 1, "x");
                            }
                            else
                            {
                                WriteCellValue(wspWriter, 1, templateName);
                            }
                            break;
                        case ResultsTableFieldType.MatchCount:
                            WriteCellValue(wspWriter, 1, _searchResultsManager.GetSearchResultsRepository(search).AcceptedResultsCount.ToString());
                            break;
                        case ResultsTableFieldType.MatchPercentage:
                            var searchResultsCount = _searchResultsManager.GetSearchResultsRepository(search).AcceptedResultsCount;
                            var chanCyclesCount = _chanCycleCountDict[search.PrimaryChannel.Id];
                            if (chanCyclesCount > 0)
                            {
                                var pctg = searchResultsCount * 100.0 / chanCyclesCount;
                                WriteCellValue(wspWriter, 1, Math.Round(pctg, 2).ToString(CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                WriteCellValue(wspWriter, 1, "x");
                            }
                            break;
                        case ResultsTableFieldType.MaxBinValue:
                            var srchBins = _searchBinValuesDict[search.Id];
                            if (srchBins.MaxBinIndex >= 0 && srchBins.MaxBinIndex < srchBins.Bins.Count )
                            {
                                WriteCellValue(wspWriter, 1, srchBins.Bins[srchBins.MaxBinIndex].BinValue.ToString());
                            }
                            else
                            {
                                WriteCellValue(wspWriter, 1, "x");
                            }
                            break;
                        case ResultsTableFieldType.MaxBinPercentage:
                            var searchBins = _searchBinValuesDict[search.Id];
                            if (searchBins.MaxBinIndex >= 0 && searchBins.MaxBinIndex < searchBins.Bins.Count)
                            {   
                                WriteCellValue(wspWriter, 1, Math.Round(searchBins.Bins[searchBins.MaxBinIndex].BinPercentage, 2).ToString(CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                WriteCellValue(wspWriter, 1, "x");
                            }
                            break;
                    }
                }
                wspWriter.WriteEndElement();
            }
            // Bin rows are written only when the table requests at least one per-bin field.
            if(table.Fields.Contains(ResultsTableFieldType.BinValueX) 
                || table.Fields.Contains(ResultsTableFieldType.BinDataLengthX) 
                || table.Fields.Contains(ResultsTableFieldType.BinDataPercentageX))
            {
                // Bin rows are ordered by bin first and then by field in enum order, e.g. Bin 1
                // Value, Bin 1 Data Length, Bin 2 Value. Each shown search's bin list is indexed
                // with binIndx, so every shown search must have at least maxBinCount bins.
                for (var binIndx = 0; binIndx < maxBinCount; binIndx++)
                {
                    // Offset of the bin start from the review start: bin index 2 with 10-minute
                    // bins is 1,200,000,000,000 ns and shows as 00:20:00.000.
                    var elapsedTime = GetElapsedTimeDisplayString(binIndx * _searchConfig.BinLength * 60 * NanoMultiplier);
                    foreach (var fieldType in EnumHelper<ResultsTableFieldType>.GetValues())
                    {
                        if (!table.Fields.Contains(fieldType))
                        {
                            continue;
                        }
                        switch(fieldType)
                        {
                            case ResultsTableFieldType.BinValueX:
                                wspWriter.WriteStartElement(_row);
                                WriteCellValue(wspWriter, 1, string.Format("Bin {0} Value", binIndx+1));
                                WriteCellValue(wspWriter, 1, elapsedTime);

                                foreach (var search in searches)
                                {
                                    List<Guid> searchDefIds;
                                    table.SearchFields.TryGetValue(search.PrimaryChannel.Id, out searchDefIds);
                                    if (searchDefIds != null && searchDefIds.Contains(search.SearchDefinition.Id))
                                    {
                                        // The bin's accepted-match count as text.
                                        WriteCellValue(wspWriter, 1, _searchBinValuesDict[search.Id].Bins[binIndx].BinValue.ToString());
                                    }
                                }

                                wspWriter.WriteEndElement();
                                break;
                            case ResultsTableFieldType.BinDataLengthX:
                                wspWriter.WriteStartElement(_row);
                                WriteCellValue(wspWriter, 1, string.Format("Bin {0} Data Length", binIndx + 1));
                                WriteCellValue(wspWriter, 1, elapsedTime);

                                foreach (var search in searches)
                                {
                                    List<Guid> searchDefIds;
                                    table.SearchFields.TryGetValue(search.PrimaryChannel.Id, out searchDefIds);
                                    if (searchDefIds != null && searchDefIds.Contains(search.SearchDefinition.Id))
                                    {
                                        // Data length in whole minutes through long division; for
                                        // example, 450,000,000,000 ns gives 450 seconds and then 7
                                        // minutes.
                                        WriteCellValue(wspWriter, 1, (_searchBinValuesDict[search.Id].Bins[binIndx].DataLength / NanoMultiplier / 60).ToString());
                                    }
                                }

                                wspWriter.WriteEndElement();
                                break;
                            case ResultsTableFieldType.BinDataPercentageX:
                                wspWriter.WriteStartElement(_row);
                                WriteCellValue(wspWriter, 1, string.Format("Bin {0} Data Percentage", binIndx + 1));
                                WriteCellValue(wspWriter, 1, elapsedTime);

                                foreach (var search in searches)
                                {
                                    List<Guid> searchDefIds;
                                    table.SearchFields.TryGetValue(search.PrimaryChannel.Id, out searchDefIds);
                                    if (searchDefIds != null && searchDefIds.Contains(search.SearchDefinition.Id))
                                    {
                                        // This row shows the bin's match percentage from
                                        // GetBinValues, rounded to 2 places.
                                        WriteCellValue(wspWriter, 1, Math.Round(_searchBinValuesDict[search.Id].Bins[binIndx].BinPercentage, 2).ToString(CultureInfo.InvariantCulture));
                                    }
                                }

                                wspWriter.WriteEndElement();
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Formats nanoseconds as hours, minutes, seconds and milliseconds, with hours not wrapped
        /// at 24. For example, 3,723,456,000,000 ns is 3723.456 s, which splits into 1 hour, 2
        /// minutes, 3 seconds and 456 ms, giving 01:02:03.456.
        /// </summary>
        private static string GetElapsedTimeDisplayString(long elapsedTimeInNs)
        {
            var totalSeconds = elapsedTimeInNs / 1e9;
            var totalSec = (long)totalSeconds;
            var hour = totalSec / (60 * 60);
            var minute = (totalSec - (hour * 60 * 60)) / 60;
            var sec = totalSec - (hour * 60 * 60) - (minute * 60);
            // Milliseconds come from the fractional seconds, rounded to the nearest whole
            // millisecond.
            var milliseconds = (long)Math.Round((totalSeconds - totalSec) * 1000, 0);

            return string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}", hour, minute, sec, milliseconds);
        }

        /// <summary>
        /// Writes one row per accepted match and per search clause the table selects, across the
        /// given searches, numbered by a Match ID that runs from 1 over the whole table. Searches
        /// whose channel or definition the table does not map are skipped.
        /// </summary>
        private void WriteMatchConditionsTable(OpenXmlWriter wspWriter, MatchConditionsTable table, IList<Search> searches)
        {
            wspWriter.WriteStartElement(_row);
            WriteCellValue(wspWriter, 0, table.Name);
            wspWriter.WriteEndElement();

            wspWriter.WriteStartElement(_row);
            WriteCellValue(wspWriter, 3, "Match ID");
            WriteCellValue(wspWriter, 3, "Channel");
            WriteCellValue(wspWriter, 3, "Search");
            WriteCellValue(wspWriter, 3, "Condition");
            WriteCellValue(wspWriter, 3, "LogTime");
            WriteCellValue(wspWriter, 3, "Log Duration");
            WriteCellValue(wspWriter, 3, "Value");

            wspWriter.WriteEndElement();

            long matchId = 1;

            foreach (var search in searches)
            {
                IDictionary<Guid, List<string>> searchDefMatchConditionFields;
                List<string> matchConditionFields;
                // Two lookups: channel id to a definition map, then definition id to the clause
                // display strings to list.
                if (!table.MatchConditionFields.TryGetValue(search.PrimaryChannel.Id, out searchDefMatchConditionFields) ||
                    !searchDefMatchConditionFields.TryGetValue(search.SearchDefinition.Id, out matchConditionFields))
                {
                    continue;
                }

                // Rows come in repository order of accepted matches, with each match's selected
                // clauses in clause order.
                foreach (var matchResult in _searchResultsManager.GetSearchResultsRepository(search).GetMatchResults(MatchResultType.Accepted))
                {
                    // i is meant to index matchResult.Values by clause. As in the
                    // SpreadsheetLight version, it also advances on clauses that are filtered out.
                    int i = 0;
                    foreach (var clause in search.SearchDefinition.SearchClauses)
                    {
                        // Clauses with these left-hand functions produce no row.
                        if ((clause.ClauseLhs.Function == EFunction.ERealTime) ||
                            (clause.ClauseLhs.Function == EFunction.ESearch) ||
                            (clause.ClauseLhs.Function == EFunction.ETemplate) ||
                            (clause.ClauseLhs.Function == EFunction.EInvalid))
                        {
                            continue;
                        }
                        // Clauses are matched by display string, so the table's field list must
                        // hold exactly the strings GetDisplayString produces here.
                        if (!matchConditionFields.Contains(clause.ClauseLhs.GetDisplayString(_searchConfig, _reviewConfig)))
                        {
                            i++;
                            continue;
                        }

                        wspWriter.WriteStartElement(_row);

                        WriteCellValue(wspWriter, 1, matchId.ToString());
                        WriteCellValue(wspWriter, 1, search.PrimaryChannel.Label);
                        WriteCellValue(wspWriter, 1, search.SearchDefinition.Name);
                        WriteCellValue(wspWriter, 1, clause.ClauseLhs.GetDisplayString(_searchConfig, _reviewConfig));
                        // The match's log time shown as elapsed time from its nanosecond value.
                        WriteCellValue(wspWriter, 1, GetElapsedTimeDisplayString(matchResult.MatchSegment.LogTime));
                        // Segment duration divided by 1,000,000, i.e. nanoseconds to milliseconds,
                        // truncated by long division.
                        WriteCellValue(wspWriter, 1, ((matchResult.MatchSegment.EndTime - matchResult.MatchSegment.StartTime)/1000000).ToString());
                        // The clause's value printed in the invariant culture, so the decimal
                        // point is a dot.
                        WriteCellValue(wspWriter, 1, matchResult.Values[i].ToString(CultureInfo.InvariantCulture));

                        wspWriter.WriteEndElement();

                        i++;
                        matchId++;
                    }
                }
            }
        }

        #endregion

        #region Generate report
        /// <summary>
        /// Streams the workbook with OpenXmlWriter. The workbook part's writer opens Workbook and
        /// Sheets; each worksheet part is written by its own writer and then registered by a Sheet
        /// element naming that part's relationship id. The summary sheet comes first, then one
        /// sheet per subject in _subjChanSearchesDict order. This path neither truncates rows nor
        /// updates Status.
        /// </summary>
        public void GenerateReport()
        {
            var reportConfig = _searchConfig.ReportConfig;
            using (var spreadSheet = SpreadsheetDocument.Create(reportConfig.File, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = spreadSheet.AddWorkbookPart();

                using (var writer = OpenXmlWriter.Create(workbookPart))
                {
                    writer.WriteStartElement(new Workbook());
                    writer.WriteStartElement(new Sheets());


                    // append the stylesheet
                    var styleSheetPart = workbookPart.AddNewPart<WorkbookStylesPart>();
                    styleSheetPart.Stylesheet = GenerateStyleSheet();
                    styleSheetPart.Stylesheet.Save();


                    // Sheet ids start at 1 and increase by one per sheet written.
                    UInt32 sheetCounter = 1;


                    // 1st Worksheet - Summary Sheet
                    var summarySheetPart = workbookPart.AddNewPart<WorksheetPart>();
                    var summarySheetConfig = reportConfig.SummarySheet;
                    using (var wspWriter = OpenXmlWriter.Create(summarySheetPart))
                    {
                        wspWriter.WriteStartElement(new Worksheet());
                        wspWriter.WriteStartElement(new SheetData());

                        // Basic(Header) Info
                        foreach (var headerTable in summarySheetConfig.HeaderTables)
                        {
                            // Summary header tables pass false and -1; the subject id is only read
                            // for subject sheets.
                            WriteHeaderTable(wspWriter, headerTable, false, -1);
                        }

                        // Spacer:
                        wspWriter.WriteStartElement(_row);
                        wspWriter.WriteEndElement();

                        // Retrieve search definitions for requested searches.
                        var summarySheetSrchDefs = new List<SearchDefinition>();
                        var summarySheetSrches = new List<Search>();
                        // Collects every search in grouping order and each definition once by Id.
                        foreach (var subjSrches in _subjChanSearchesDict)
                        {
                            foreach (var chnSrches in subjSrches.Value)
                            {
                                foreach (var search in chnSrches.Value)
                                {
                                    summarySheetSrches.Add(search);
                                    if (!summarySheetSrchDefs.Exists(x => x.Id == search.SearchDefinition.Id))
                                    {
                                        summarySheetSrchDefs.Add(search.SearchDefinition);
                                    }
                                }
                            }
                        }

                        // Search Definition Tables:
                        foreach (var searchDefTable in summarySheetConfig.SearchDefinitionTables)
                        {
                            WriteSearchDefinitionsTable(wspWriter, searchDefTable, summarySheetSrchDefs);
                        }

                        // Spacer:
                        wspWriter.WriteStartElement(_row);
                        wspWriter.WriteEndElement();

                        // Search Results Tables:
                        foreach (var resultsTable in summarySheetConfig.ResultTables)
                        {
                            WriteSummarySheetResultsTable(wspWriter, resultsTable, summarySheetSrches);
                        }

                        // Closes SheetData and then Worksheet; the start elements above need their
                        // ends in reverse order for the part's XML to nest correctly.
                        wspWriter.WriteEndElement();
                        wspWriter.WriteEndElement();
                    }
                    // The Sheet element is written after its part exists, since its Id is the
                    // relationship id GetIdOfPart returns for that part.
                    writer.WriteElement(new Sheet
                    {
                        Name = "Summary",
                        SheetId = sheetCounter++,
                        Id = workbookPart.GetIdOfPart(summarySheetPart)
                    });


                    // Subject Sheets
                    var groupSheetConfig = reportConfig.GroupSheet;
                    foreach (var subjSearches in _subjChanSearchesDict)
                    {
                        // Every subject key is expected in LoadedSubjectsDictionary; the name
                        // feeds the sheet name.
                        var subj = _reviewConfig.LoadedSubjectsDictionary[subjSearches.Key];
                        var subjSheetPart = workbookPart.AddNewPart<WorksheetPart>();
                        using (var wspWriter = OpenXmlWriter.Create(subjSheetPart))
                        {
                            wspWriter.WriteStartElement(new Worksheet());
                            wspWriter.WriteStartElement(new SheetData());

                            // Basic(Header) Info
                            foreach (var headerTable in groupSheetConfig.HeaderTables)
                            {
                                // Subject header tables pass the subject id so RawFileLength can
                                // use the subject's own data length.
                                WriteHeaderTable(wspWriter, headerTable, true, subjSearches.Key);
                            }

                            // Spacer:
                            wspWriter.WriteStartElement(_row);
                            wspWriter.WriteEndElement();

                            // Retrieve search definitions for requested searches.
                            var groupSheetSrchDefs = new List<SearchDefinition>();
                            var groupSheetSrches = new List<Search>();
                            // Only this subject's searches and definitions go on its sheet.
                            foreach (var chnSrches in subjSearches.Value)
                            {
                                foreach (var search in chnSrches.Value)
                                {
                                    groupSheetSrches.Add(search);
                                    if (!groupSheetSrchDefs.Exists(x => x.Id == search.SearchDefinition.Id))
                                    {
                                        groupSheetSrchDefs.Add(search.SearchDefinition);
                                    }
                                }
                            }

                            // Search Definition Tables:
                            foreach (var searchDefTable in groupSheetConfig.SearchDefinitionTables)
                            {
                                WriteSearchDefinitionsTable(wspWriter, searchDefTable, groupSheetSrchDefs);
                            }

                            // Spacer:
                            wspWriter.WriteStartElement(_row);
                            wspWriter.WriteEndElement();

                            // Search Results Tables:
                            foreach (var resultsTable in groupSheetConfig.ResultTables)
                            {
                                WriteSubjectSheetResultsTable(wspWriter, resultsTable, groupSheetSrches);
                            }

                            // Spacer:
                            wspWriter.WriteStartElement(_row);
                            wspWriter.WriteEndElement();


                            // Match Conditions
                            foreach (var matchConditionsTable in groupSheetConfig.MatchConditionTables)
                            {
                                // Match conditions follow the results tables on subject sheets
                                // only.
                                WriteMatchConditionsTable(wspWriter, matchConditionsTable, groupSheetSrches);
                            }

                            wspWriter.WriteEndElement();
                            wspWriter.WriteEndElement();
                        }
                        // sheetCounter is 2 for the first subject sheet, so names read S1_ plus
                        // the subject name, then S2_ and so on, before GetSheetName cleans them.
                        writer.WriteElement(new Sheet
                        {
                            Name = GetSheetName("S"+ (sheetCounter-1) + "_" + subj.Name),
                            SheetId = sheetCounter++,
                            Id = workbookPart.GetIdOfPart(subjSheetPart)
                        });
                    }

                    // Closes Sheets and then Workbook, after every Sheet entry has been written.
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
            }
        }
        #endregion

        /// <summary>
        /// Removes the characters that sheet names cannot contain, keeps at most 31 characters, and
        /// drops trailing apostrophes, which a sheet name may not end with. For example, S1_Rat[2]:
        /// becomes S1_Rat2.
        /// </summary>
        private static string GetSheetName(string name)
        {
            name = Regex.Replace(name, @"[:\\/?*\[\]]", string.Empty);
            name = name.Length > 31 ? name.Substring(0, 31) : name;
            return name.TrimEnd('\'');
        }

        #region Generate Report - SpreadsheetLight
        /// <summary>
        /// SpreadsheetLight version of the match-conditions table, appended below the current sheet
        /// content for each configured table. Before each table it compares the sheet's rows with
        /// _maxRowCountSheet, and within a table it compares body rows with _maxRowCountTable,
        /// recording any cut in Status. Merged cells widen the columns when doMerge is set;
        /// otherwise each field takes one column.
        /// </summary>
        private ReportGenerationStatus AddGroupMatchConditions_SL(SLDocument sl, IList<Search> lst)
        {
            // Go to each group sheet and enter each search and its properties of interest in a tabular format
            // listing matches (occurrences) where values were outside defined range
            foreach (var matchConditionsTable in _searchConfig.ReportConfig.GroupSheet.MatchConditionTables)
            {
                // Once the sheet already holds more rows than allowed, this table and all later
                // ones are skipped and the sheet is listed as truncated.
                if (sl.GetWorksheetStatistics().EndRowIndex > _maxRowCountSheet)
                {
                    Status.Status |= ReportGenerationStatusType.SuccessSheetRowCountExceeded;
                    Status.SheetsTruncated.Add(sl.GetCurrentWorksheetName());
                    break;
                }
                // Starts two rows below the last used row, leaving one empty row; the fallback of
                // 3 applies only when that sum is below 1.
                var rowIndx = sl.GetWorksheetStatistics().EndRowIndex + 2;
                rowIndx = rowIndx < 1 ? 3 : rowIndx;
                var colIndx = 1;

                // Define table title
                sl.SetCellValue(rowIndx, colIndx, matchConditionsTable.Name);

                // Define header row
                sl.SetCellStyle(++rowIndx, 1, rowIndx, 1, _tableHeaderLeftStyle);
                sl.SetCellValue(rowIndx, 1, "Match ID");
                // Merged layout: Match ID 1, Channel 2-3, Search 4-5, Condition 6-9, LogTime
                // 10-11, Log Duration 12-13, Value 14-15. The unmerged layout uses columns 1 to 7
                // in the same order, and the body rows below must keep the same mapping.
                if (doMerge)
                {
                    sl.MergeWorksheetCells(rowIndx, 2, rowIndx, 3, _tableHeaderStyle);
                }
                else
                {
                    sl.SetCellStyle(rowIndx, 2, rowIndx, 2, _tableHeaderStyle);
                }
                sl.SetCellValue(rowIndx, 2, "Channel");
                if (doMerge)
                {
                    sl.MergeWorksheetCells(rowIndx, 4, rowIndx, 5, _tableHeaderStyle);
                    colIndx = 4;
                }
                else
                {
                    sl.SetCellStyle(rowIndx, 3, rowIndx, 3, _tableHeaderStyle);
                    colIndx = 3;
                }
                sl.SetCellValue(rowIndx, colIndx, "Search");
                if (doMerge)
                {
                    sl.MergeWorksheetCells(rowIndx, 6, rowIndx, 9, _tableHeaderStyle);
                    colIndx = 6;
                }
                else
                {
                    sl.SetCellStyle(rowIndx, 4, rowIndx, 4, _tableHeaderStyle);
                    colIndx = 4;
                }
                sl.SetCellValue(rowIndx, colIndx, "Condition");
                if (doMerge)
                {
                    sl.MergeWorksheetCells(rowIndx, 10, rowIndx, 11, _tableHeaderStyle);
                    colIndx = 10;
                }
                else
                {
                    sl.SetCellStyle(rowIndx, 5, rowIndx, 5, _tableHeaderStyle);
                    colIndx = 5;
                }
                sl.SetCellValue(rowIndx, colIndx, "LogTime");
                if (doMerge)
                {
                    sl.MergeWorksheetCells(rowIndx, 12, rowIndx, 13, _tableHeaderStyle);
                    colIndx = 12;
                }
                else
                {
                    sl.SetCellStyle(rowIndx, 6, rowIndx, 6, _tableHeaderStyle);
                    colIndx = 6;
                }
                sl.SetCellValue(rowIndx, colIndx, "Log Duration");
                if (doMerge)
                {
                    sl.MergeWorksheetCells(rowIndx, 14, rowIndx, 15, _tableHeaderRightStyle);
                    colIndx = 14;
                }
                else
                {
                    sl.SetCellStyle(rowIndx, 7, rowIndx, 7, _tableHeaderRightStyle);
                    colIndx = 7;
                }
                sl.SetCellValue(rowIndx, colIndx, "Value");

                // Table body
                long matchId = 1;
                // totalRecords holds the header row, so rowIndx - totalRecords is the number of
                // body rows written so far.
                var totalRecords = rowIndx;
                // Once set, this flag ends the search, match and clause loops at their next
                // checks.
                var tableCountExceeded = false;

                foreach (var search in lst)
                {
                    if (tableCountExceeded)
                    {
                        break;
                    }
                    IDictionary<Guid, List<string>> searchDefMatchConditionFields;
                    List<string> matchConditionFields;
                    // Searches whose channel or definition the table does not map are skipped, as
                    // in the streaming version.
                    if (!matchConditionsTable.MatchConditionFields.TryGetValue(search.PrimaryChannel.Id, out searchDefMatchConditionFields) ||
                        !searchDefMatchConditionFields.TryGetValue(search.SearchDefinition.Id, out matchConditionFields))
                    {
                        continue;
                    }
                    foreach (var matchResult in _searchResultsManager.GetSearchResultsRepository(search).GetMatchResults(MatchResultType.Accepted))
                    {
                        // Index into matchResult.Values. It advances on clauses skipped by the
                        // field filter but not on the function types excluded just below.
                        var i = 0;
                        if (tableCountExceeded)
                        {
                            break;
                        }
                        foreach (var clause in search.SearchDefinition.SearchClauses)
                        {
                            if ((clause.ClauseLhs.Function == EFunction.ERealTime) ||
                                (clause.ClauseLhs.Function == EFunction.ESearch) ||
                                (clause.ClauseLhs.Function == EFunction.ETemplate) ||
                                (clause.ClauseLhs.Function == EFunction.EInvalid))
                            {
                                continue;
                            }
                            if (tableCountExceeded)
                            {
                                break;
                            }
                            // Passes true to GetDisplayString, so the table's field list must hold
                            // the strings produced with that argument.
                            if (!matchConditionFields.Contains(clause.ClauseLhs.GetDisplayString(_searchConfig, _reviewConfig, true)))
                            {
                                i++;
                                continue;
                            }
                            // When the body already exceeds the table limit, the table is recorded
                            // as truncated and writing stops. With a limit of 5000 the check fails
                            // once 5001 body rows exist, so the table ends at 5001 rows.
                            if (rowIndx - totalRecords > _maxRowCountTable)
                            {
                                Status.Status |= ReportGenerationStatusType.SuccessTableRowCountExceeded;
                                Status.TablesTruncated.Add(sl.GetCurrentWorksheetName() + ":" + matchConditionsTable.Name);
                                tableCountExceeded = true;
                                continue;
                            }

                            rowIndx++;
                            // Column 1 gets the left-border style per row; the other columns are
                            // styled in the pass after the loop.
                            sl.SetCellStyle(rowIndx, 1, rowIndx, 1, _tableLeftStyle);
                            sl.SetCellValue(rowIndx, 1, matchId.ToString());

                            if (doMerge)
                            {
                                // Body cells merge over the same column spans as the header so
                                // values sit under their headings.
                                sl.MergeWorksheetCells(rowIndx, 2, rowIndx, 3);
                            }
                            sl.SetCellValue(rowIndx, 2, search.PrimaryChannel.Label);

                            if (doMerge)
                            {
                                sl.MergeWorksheetCells(rowIndx, 4, rowIndx, 5);
                                colIndx = 4;
                            }
                            else
                            {
                                colIndx = 3;
                            }
                            sl.SetCellValue(rowIndx, colIndx, search.SearchDefinition.Name);

                            if (doMerge)
                            {
                                sl.MergeWorksheetCells(rowIndx, 6, rowIndx, 9);
                                colIndx = 6;
                            }
                            else
                            {
                                colIndx = 4;
                            }
                            sl.SetCellValue(rowIndx, colIndx, clause.ClauseLhs.GetDisplayString(_searchConfig, _reviewConfig, true));

                            if (doMerge)
                            {
                                sl.MergeWorksheetCells(rowIndx, 10, rowIndx, 11);
                                colIndx = 10;
                            }
                            else
                            {
                                colIndx = 5;
                            }
                            // Garrezo 3.x shows elapsed log time. Other versions convert it to a
                            // wall-clock time.
                            sl.SetCellValue(rowIndx, colIndx, _reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? GetElapsedTimeDisplayString(matchResult.MatchSegment.LogTime) : _garrezoReview.GetRealTimeFromElapsedTime(matchResult.MatchSegment.LogTime).ToString("M/d/yyyy h:mm:ss.fff tt"));

                            if (doMerge)
                            {
                                sl.MergeWorksheetCells(rowIndx, 12, rowIndx, 13);
                                colIndx = 12;
                            }
                            else
                            {
                                colIndx = 6;
                            }
                            // Duration in milliseconds, truncated by long division, written as a
                            // number.
                            sl.SetCellValue(rowIndx, colIndx, ((matchResult.MatchSegment.EndTime - matchResult.MatchSegment.StartTime) / 1000000));

                            if (doMerge)
                            {
                                sl.MergeWorksheetCells(rowIndx, 14, rowIndx, 15);
                                colIndx = 14;
                            }
                            else
                            {
                                colIndx = 7;
                            }
                            double resultValue;
                            // A NaN value leaves the cell empty; other values are rounded to 3
                            // decimals and written as numbers.
                            if (!double.IsNaN(matchResult.Values[i]))
                            {
                                resultValue = Math.Round(matchResult.Values[i], 3);
                                sl.SetCellValue(rowIndx, colIndx, resultValue);
                            }

                            i++;
                            matchId++;
                        }
                    }
                }

                // The border pass covers columns 1 to 15 when merged and 1 to 7 otherwise.
                var tableRightMostCol = doMerge ? 15 : 7;
                // The side styles cover rows totalRecords through rowIndx - 1 and the bottom
                // styles go on rowIndx. With no body rows, rowIndx is first moved one below the
                // header so the bottom row lands under it.
                rowIndx = rowIndx != totalRecords ? rowIndx : rowIndx + 1;
                sl.SetCellStyle(totalRecords, 1, rowIndx - 1, 1, _tableLeftStyle);
                // The plain style is applied across columns 2 to the last, and the right-border
                // style then overrides the last column.
                sl.SetCellStyle(totalRecords, 2, rowIndx - 1, tableRightMostCol, _tableRegularStyle);
                sl.SetCellStyle(totalRecords, tableRightMostCol, rowIndx - 1, tableRightMostCol, _tableRightStyle);
                sl.SetCellStyle(rowIndx, 1, rowIndx, 1, _tableBottomLeftStyle);
                sl.SetCellStyle(rowIndx, tableRightMostCol, rowIndx, tableRightMostCol, _tableBottomRightStyle);
                sl.SetCellStyle(rowIndx, 2, rowIndx, tableRightMostCol, _tableBottomStyle);
            }

            // Returns the same Status instance it updated, which the caller assigns back.
            return Status;
        }
        /// <summary>
        /// Appends one bin chart per configured summary graph over all active searches, each
        /// preceded by its name row. Each graph starts at the row AddBinGraphs returns, past the
        /// previous chart's area.
        /// </summary>
        private void AddSummaryGraphs_SL(SLDocument sl)
        {
            var rowIndx = sl.GetWorksheetStatistics().EndRowIndex + 2;
            rowIndx = rowIndx < 1 ? 3 : rowIndx;

            foreach (var graphTable in _searchConfig.ReportConfig.SummarySheet.ResultGraphs)
            {
                int newRow;
                sl.SetCellValue(rowIndx++, 1, graphTable.Name);
                // AddBinGraphs starts one row below the graph name and hands back the first free
                // row after its chart.
                AddBinGraphs(sl, graphTable, rowIndx, 1, _allSearches, out newRow);
                rowIndx = newRow;
            }
        }

        /// <summary>
        /// Same as the summary graphs, but over one subject's searches and the group-sheet graph
        /// configuration.
        /// </summary>
        private void AddGroupGraphs_SL(SLDocument sl, IList<Search> srch)
        {
            var rowIndx = sl.GetWorksheetStatistics().EndRowIndex + 2;
            rowIndx = rowIndx < 1 ? 3 : rowIndx;

            foreach (var graphTable in _searchConfig.ReportConfig.GroupSheet.ResultGraphs)
            {
                int newRow;
                sl.SetCellValue(rowIndx++, 1, graphTable.Name);
                AddBinGraphs(sl, graphTable, rowIndx, 1, srch, out newRow);
                rowIndx = newRow;
            }
        }

        /// <summary>
        /// Writes the data block for a line chart: a header row with a time label and one column
        /// per selected search, then one row per bin with the bin start time in column 1 and each
        /// search's match count. The rows are then hidden and charted below them. newRow returns
        /// the row after the chart's 20-row area plus a gap of 2.
        /// </summary>
        private void AddBinGraphs( SLDocument sl, ResultsGraph rG, int rowIndx, int colIndx, IList<Search> srh, out int newRow)
        {
            // Column header
            sl.SetCellValue(rowIndx, 1,  _reviewConfig.P3Version == GarrezoVersion.Garrezo5X? "Elapsed Time": "Real Time");
            foreach (var search in srh)
            {
                List<Guid> searchDefIds;
                rG.SearchFields.TryGetValue(search.PrimaryChannel.Id, out searchDefIds);
                // Unselected searches add no column, so colIndx only advances for charted series.
                if (searchDefIds == null || !searchDefIds.Contains(search.SearchDefinition.Id))
                {
                    continue;
                }
                // Scans the bin dictionary for the entry keyed by this search's id; keys are
                // unique, so a search adds at most one column.
                foreach (var binSet in _searchBinValuesDict)
                {
                    if (search.Id != binSet.Key)
                    {
                        continue;
                    }

                    var time = new TimeSpan(0);
                    // Each series restarts its time at 0 and its bin rows one below the header
                    // row.
                    var bin = rowIndx + 1;
                    var subj = _reviewConfig.GetChannelsSubject(search.PrimaryChannel.Id);
                    // Series header is subject, channel and definition joined by colons.
                    sl.SetCellValue(rowIndx, ++colIndx, subj.Name + ":" + search.PrimaryChannel.Label + ":" + search.SearchDefinition.Name);
                    foreach (var b in binSet.Value.Bins)
                    {
                        // Only the first series, in column 2, writes the time column. Later series
                        // reuse those rows, so their bins line up with it by index.
                        if (colIndx == 2)
                        {
                            // Ticks times 100 gives nanoseconds. Garrezo5X shows the offset as
                            // elapsed time; other versions convert review start plus offset to
                            // wall-clock time. The offset grows by BinLength minutes per row.
                            sl.SetCellValue(bin, 1, _reviewConfig.P3Version == GarrezoVersion.Garrezo5X? GetElapsedTimeDisplayString(time.Ticks * 100) : _garrezoReview.GetRealTimeFromElapsedTime(_startTime + (time.Ticks * 100)).ToString("M/d/yyyy h:mm:ss.fff tt"));
                            time = time.Add(new TimeSpan(0, _searchConfig.BinLength, 0));
                        }
                        sl.SetCellValue(bin++, colIndx, b.BinValue);
                    }
                }
            }
            // The sheet's last used row marks the end of the data just written, and the chart
            // anchor goes one row below it.
            var dataEndRowIndx = sl.GetWorksheetStatistics().EndRowIndex;
            var chartRowIndx = dataEndRowIndx + 1;

            // A chart is only made when rows were written below the header row. The data rows are
            // hidden, and ShowHiddenData keeps them plotted, since charts otherwise leave hidden
            // cells out.
            if (dataEndRowIndx > rowIndx)
            {
                sl.HideRow(rowIndx, dataEndRowIndx);
                var options = new SLCreateChartOptions { ShowHiddenData = true, RowsAsDataSeries = false };

                // The data range runs from the header row to the anchor row and from column 1 to
                // the last series column; RowsAsDataSeries false makes each column a series.
                var chart = sl.CreateChart(rowIndx, 1, chartRowIndx, colIndx, options);
                chart.SetChartType(SLLineChartType.Line);
                // Missing values are drawn as gaps, so series with fewer bins end early instead of
                // dropping to zero.
                chart.ShowEmptyCellsAs = DocumentFormat.OpenXml.Drawing.Charts.DisplayBlanksAsValues.Gap;
                // The chart sits at the anchor row and spans 20 rows, which newRow below skips.
                chart.SetChartPosition(chartRowIndx, 0, chartRowIndx+20, 10);
                chart.ChartName = rG.Name;
                chart.ShowChartLegend(DocumentFormat.OpenXml.Drawing.Charts.LegendPositionValues.Bottom, false);
                chart.Title.SetTitle(rG.Name);
                chart.PrimaryTextAxis.Title.Text = _reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? "Elapsed Time" : "Real Time";
                chart.PrimaryTextAxis.ShowTitle = true;
                chart.PrimaryValueAxis.Title.Text = "Match Count";
                chart.PrimaryValueAxis.ShowTitle = true;
                chart.ShowChartTitle(false);
                sl.InsertChart(chart);
            }
            // Returned even when no chart was drawn, so the next block still starts 22 rows past
            // chartRowIndx.
            newRow = chartRowIndx + 20 + 2;
        }

        /// <summary>
        /// Summary results tables cover all active searches, have no Time column, and are separated
        /// by two rows.
        /// </summary>
        private void AddSummarySearchResults_SL(SLDocument sl)
        {
            var rowIndx = sl.GetWorksheetStatistics().EndRowIndex + 2;
            rowIndx = rowIndx < 1 ? 3 : rowIndx;

            foreach (var resultsTable in _searchConfig.ReportConfig.SummarySheet.ResultTables)
            {
                int newRow;
                AddSearchResultsTable(sl, resultsTable, _allSearches, rowIndx, 1, out newRow, false);
                rowIndx = newRow + 2;
            }
        }

        /// <summary>
        /// The shared SpreadsheetLight results table. Field takes 3 merged columns and Time takes 2
        /// for Garrezo 3.x or 3 for a wall-clock time. Each search takes 2. These widths must match
        /// between header, scalar rows and bin rows.
        /// </summary>
        private void AddSearchResultsTable(SLDocument sl, ResultsTable resultsTable, IList<Search> lst, int rowIndx, int colIndx, out int newRow, bool timeCol)
        {
            // Taken over every search in lst, including unselected ones, and decides how many bin
            // rows follow.
            var maxBinCount = 0;
            sl.SetCellValue(rowIndx++, colIndx, resultsTable.Name);
            // tableStart is the header row; row limits count rows from here.
            var tableStart = rowIndx;
            sl.MergeWorksheetCells(rowIndx, colIndx, rowIndx, (colIndx + 2));
            sl.SetCellStyle(rowIndx, colIndx, rowIndx, (colIndx + 2), _tableHeaderLeftStyle);
            sl.SetCellValue(rowIndx, colIndx, "Field");
            colIndx += 3;

            if (timeCol)
            {
                // The Time header merges 2 columns for Garrezo5X and 3 for other versions, since
                // wall-clock strings are wider.
                sl.MergeWorksheetCells(rowIndx, colIndx, rowIndx, (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? colIndx + 1 : colIndx + 2));
                sl.SetCellStyle(rowIndx, colIndx, rowIndx, (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X? colIndx + 1 : colIndx + 2), _tableHeaderStyle);
                sl.SetCellValue(rowIndx, colIndx, "Time");
                colIndx += _reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? 2 : 3;
            }

            foreach (var search in lst)
            {
                // Counted before the selection filter, so unselected searches still set the bin
                // row count.
                if (maxBinCount < _searchBinValuesDict[search.Id].Bins.Count)
                {
                    maxBinCount = _searchBinValuesDict[search.Id].Bins.Count;
                }
                List<Guid> searchDefIds;
                resultsTable.SearchFields.TryGetValue(search.PrimaryChannel.Id, out searchDefIds);
                if (searchDefIds == null || !searchDefIds.Contains(search.SearchDefinition.Id))
                {
                    continue;
                }

                var subj = _reviewConfig.GetChannelsSubject(search.PrimaryChannel.Id);
                // Each selected search takes two merged header columns; every row below must
                // advance colIndx by 2 per selected search in the same order.
                sl.MergeWorksheetCells(rowIndx, colIndx, rowIndx, (colIndx + 1));
                sl.SetCellStyle(rowIndx, colIndx, rowIndx, (colIndx + 1), _tableHeaderStyle);
                sl.SetCellValue(rowIndx, colIndx, subj.Name + Environment.NewLine + search.PrimaryChannel.Label + Environment.NewLine + search.SearchDefinition.Name);
                colIndx += 2;
            }

            // The header row gets four times its height so three-line search labels fit.
            sl.SetRowHeight(rowIndx,(sl.GetRowHeight(rowIndx))*4);

            var tableRightMostCol = 0;
            foreach (var fieldType in EnumHelper<ResultsTableFieldType>.GetValues())
            {
                if (!resultsTable.Fields.Contains(fieldType) || 
                    fieldType == ResultsTableFieldType.BinValueX || 
                    fieldType == ResultsTableFieldType.BinDataLengthX || 
                    fieldType == ResultsTableFieldType.BinDataPercentageX)
                {
                    continue;
                }
                // Each field row restarts at column 1 and rebuilds the same column spans as the
                // header.
                colIndx = 1;
                // Stops adding field rows once more rows than the table limit follow the header,
                // and records the table as truncated.
                if (rowIndx - tableStart > _maxRowCountTable)
                {
                    Status.Status |= ReportGenerationStatusType.SuccessTableRowCountExceeded;
                    Status.TablesTruncated.Add(sl.GetCurrentWorksheetName() + ":" + resultsTable.Name);
                    break;
                }
                rowIndx++;
                // Field column
                sl.MergeWorksheetCells(rowIndx, colIndx, rowIndx, (colIndx + 2));
                sl.SetCellStyle(rowIndx, colIndx, rowIndx, (colIndx + 2), _tableLeftStyle);
                sl.SetCellValue(rowIndx, colIndx, EnumHelper<ResultsTableFieldType>.GetDisplayName(fieldType));
                colIndx += 3;

                if (timeCol)
                {
                    // Scalar rows fill the Time column with x, using the same width as the header.
                    sl.MergeWorksheetCells(rowIndx, colIndx, rowIndx, (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? colIndx + 1 : colIndx + 2));
                    sl.SetCellStyle(rowIndx, colIndx, rowIndx, (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? colIndx + 1 : colIndx + 2), _tableRegularStyle);
                    sl.SetCellValue(rowIndx, colIndx, "x");
                    colIndx += _reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? 2 : 3;
                }

                // For each channel, check if search definitions (one to many in the case of COMB) are used.
                foreach (var search in lst)
                {
                    List<Guid> searchDefIds;
                    resultsTable.SearchFields.TryGetValue(search.PrimaryChannel.Id, out searchDefIds);
                    if (searchDefIds == null || !searchDefIds.Contains(search.SearchDefinition.Id))
                    {
                        continue;
                    }

                    // Every selected search's cell is merged and styled before the switch, even if
                    // its field writes nothing.
                    sl.MergeWorksheetCells(rowIndx, colIndx, rowIndx, (colIndx + 1));
                    sl.SetCellStyle(rowIndx, colIndx, rowIndx, (colIndx + 1), _tableRegularStyle);
                    switch (fieldType)
                    {
                        case ResultsTableFieldType.GoodDataLength:
                            // Good data length shown as elapsed time from nanoseconds, unlike the
                            // streaming path's unpadded hours:minutes:seconds.
                            sl.SetCellValue(rowIndx, colIndx, GetElapsedTimeDisplayString(_chanGoodDataLengthDict[search.PrimaryChannel.Id]));
                            break;
                        case ResultsTableFieldType.NumCyclesOrLogLines:
                            if (search.GetSearchType() == SearchType.LogBased)
                            {
                                var subjId = new long();
                                _reviewConfig.GetChannelsSubjectId(search.PrimaryChannel.Id, out subjId);
                                // Unlike the streaming path, counts and percentages here are
                                // written as numbers, not text.
                                sl.SetCellValue(rowIndx, colIndx, _subjLogLineCountDict[subjId]);
                            }
                            else
                            {
                                sl.SetCellValue(rowIndx, colIndx, _chanCycleCountDict[search.PrimaryChannel.Id]);
                            }
                            break;
                        case ResultsTableFieldType.TemplateLibrary:
                            string templateName = _garrezoReview.GetTemplateLibraryName(search.PrimaryChannel.Id);
                            sl.SetCellValue(rowIndx, colIndx, string.IsNullOrEmpty(templateName) ? "x" : templateName);
                            break;
                        case ResultsTableFieldType.MatchCount:
                            sl.SetCellValue(rowIndx, colIndx, _searchResultsManager.GetSearchResultsRepository(search).AcceptedResultsCount);
                            break;
                        case ResultsTableFieldType.MatchPercentage:
                            var searchResultsCount = _searchResultsManager.GetSearchResultsRepository(search).AcceptedResultsCount;
                            var chanCyclesCount = _chanCycleCountDict[search.PrimaryChannel.Id];
                            if (chanCyclesCount > 0)
                            {
                                var pctg = searchResultsCount * 100.0 / chanCyclesCount;
                                // Accepted matches as a percent of channel cycles, rounded to 2
                                // places; 25 of 200 gives 12.5, and no cycles give x.
                                sl.SetCellValue(rowIndx, colIndx, Math.Round(pctg, 2));
                            }
                            else
                            {
                                sl.SetCellValue(rowIndx, colIndx, "x");
                            }
                            break;
                        case ResultsTableFieldType.MaxBinValue:
                            {
                                var srchBins = _searchBinValuesDict[search.Id];
                                // MaxBinIndex is 0 even with no bins, so this range check turns an
                                // empty bin list into x.
                                if (srchBins.MaxBinIndex >= 0 && srchBins.MaxBinIndex < srchBins.Bins.Count)
                                {
                                    sl.SetCellValue(rowIndx, colIndx, srchBins.Bins[srchBins.MaxBinIndex].BinValue);
                                }
                                else
                                {
                                    sl.SetCellValue(rowIndx, colIndx, "x");
                                }
                                break;
                            }
                        case ResultsTableFieldType.MaxBinPercentage:
                            {
                                var srchBins = _searchBinValuesDict[search.Id];
                                if (srchBins.MaxBinIndex >= 0 && srchBins.MaxBinIndex < srchBins.Bins.Count)
                                {
                                    sl.SetCellValue(rowIndx, colIndx, Math.Round(srchBins.Bins[srchBins.MaxBinIndex].BinPercentage, 2));
                                }
                                else
                                {
                                    sl.SetCellValue(rowIndx, colIndx, "x");
                                }
                                break;
                            }
                    }
                    colIndx += 2;
                }

                // The last column of the row's rightmost merged pair gets the right border.
                tableRightMostCol = colIndx - 1;

                // While the first data row is styled, the header's last column is also restyled
                // with the right header border.
                if (tableStart == rowIndx - 1)
                {
                    sl.SetCellStyle(tableStart, tableRightMostCol, tableStart, tableRightMostCol, _tableHeaderRightStyle);
                }
                sl.SetCellStyle(rowIndx, tableRightMostCol, rowIndx, tableRightMostCol, _tableRightStyle);
            }

            if (resultsTable.Fields.Contains(ResultsTableFieldType.BinValueX) ||
                resultsTable.Fields.Contains(ResultsTableFieldType.BinDataLengthX) ||
                resultsTable.Fields.Contains(ResultsTableFieldType.BinDataPercentageX))
            {
                // First bin row, used as the top of the right-border range after the loop.
                var binRowStart = rowIndx + 1;
                for (var binIndx = 0; binIndx < maxBinCount; binIndx++)
                {
                    colIndx = 1;
                    // Garrezo5X labels bins with elapsed offsets, e.g. 00:20:00.000 for bin index
                    // 2 with 10-minute bins; other versions show review start plus offset as
                    // wall-clock time.
                    var elapsedTime = _reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? GetElapsedTimeDisplayString((binIndx*_searchConfig.BinLength*60* NanoMultiplier)) : _garrezoReview.GetRealTimeFromElapsedTime(_startTime + (binIndx * _searchConfig.BinLength * 60 * NanoMultiplier)).ToString("M/d/yyyy h:mm:ss.fff tt");
                    // The limit is checked once per bin, before that bin's rows, so a bin's rows
                    // for all requested fields are written together.
                    if (rowIndx - tableStart > _maxRowCountTable)
                    {
                        Status.Status |= ReportGenerationStatusType.SuccessTableRowCountExceeded;
                        Status.TablesTruncated.Add(sl.GetCurrentWorksheetName() + ":" + resultsTable.Name);
                        break;
                    }
                    foreach (var fieldType in EnumHelper<ResultsTableFieldType>.GetValues())
                    {
                        if (!resultsTable.Fields.Contains(fieldType))
                        {
                            continue;
                        }
                        switch (fieldType)
                        {
                            case ResultsTableFieldType.BinValueX:
                                // Each bin row repeats the table layout: 3 merged label columns,
                                // the Time span, and 2 merged columns per selected search.
                                sl.MergeWorksheetCells(++rowIndx, colIndx, rowIndx, (colIndx + 2));
                                sl.SetCellStyle(rowIndx, colIndx, rowIndx, (colIndx + 2), _tableLeftStyle);
                                sl.SetCellValue(rowIndx, colIndx, string.Format("Bin {0} Value", binIndx + 1));
                                colIndx += 3;

                                sl.MergeWorksheetCells(rowIndx, colIndx, rowIndx, (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? colIndx + 1 : colIndx + 2));
                                sl.SetCellStyle(rowIndx, colIndx, rowIndx, (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? colIndx + 1 : colIndx + 2), _tableRegularStyle);
                                sl.SetCellValue(rowIndx, colIndx, elapsedTime);
                                colIndx += _reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? 2 : 3;

                                foreach (var search in lst)
                                {
                                    List<Guid> searchDefIds;
                                    resultsTable.SearchFields.TryGetValue(search.PrimaryChannel.Id, out searchDefIds);
                                    if (searchDefIds != null && searchDefIds.Contains(search.SearchDefinition.Id))
                                    {
                                        sl.MergeWorksheetCells(rowIndx, colIndx, rowIndx, (colIndx + 1));
                                        sl.SetCellStyle(rowIndx, colIndx, rowIndx, (colIndx + 1), _tableRegularStyle);
                                        sl.SetCellValue(rowIndx, colIndx, _searchBinValuesDict[search.Id].Bins[binIndx].BinValue);
                                        // Remembered for the right border and the bottom row drawn
                                        // after the loop.
                                        tableRightMostCol = colIndx + 1;
                                        colIndx += 2;
                                    }
                                }
                                // Resets the column for the next bin field row.
                                colIndx = 1;
                                break;
                            case ResultsTableFieldType.BinDataLengthX:

                                sl.MergeWorksheetCells(++rowIndx, colIndx, rowIndx, (colIndx + 2));
                                sl.SetCellStyle(rowIndx, colIndx, rowIndx, (colIndx + 2), _tableLeftStyle);
                                sl.SetCellValue(rowIndx, colIndx, string.Format("Bin {0} Data Length", binIndx + 1));
                                colIndx += 3;

                                sl.MergeWorksheetCells(rowIndx, colIndx, rowIndx, (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? colIndx + 1 : colIndx + 2));
                                sl.SetCellStyle(rowIndx, colIndx, rowIndx, (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? colIndx + 1 : colIndx + 2), _tableRegularStyle);
                                sl.SetCellValue(rowIndx, colIndx, elapsedTime);
                                colIndx += _reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? 2 : 3;

                                foreach (var search in lst)
                                {
                                    List<Guid> searchDefIds;
                                    resultsTable.SearchFields.TryGetValue(search.PrimaryChannel.Id, out searchDefIds);
                                    if (searchDefIds != null && searchDefIds.Contains(search.SearchDefinition.Id))
                                    {
                                        sl.MergeWorksheetCells(rowIndx, colIndx, rowIndx, (colIndx + 1));
                                        sl.SetCellStyle(rowIndx, colIndx, rowIndx, (colIndx + 1), _tableRegularStyle);
                                        // Data length in whole minutes through long division, e.g.
                                        // 450,000,000,000 ns gives 7.
                                        sl.SetCellValue(rowIndx, colIndx, _searchBinValuesDict[search.Id].Bins[binIndx].DataLength / NanoMultiplier / 60);
                                        tableRightMostCol = colIndx + 1;
                                        colIndx += 2;
                                    }
                                }
                                colIndx = 1;
                                break;
                            case ResultsTableFieldType.BinDataPercentageX:

                                sl.MergeWorksheetCells(++rowIndx, colIndx, rowIndx, (colIndx + 2));
                                sl.SetCellStyle(rowIndx, colIndx, rowIndx, (colIndx + 2), _tableLeftStyle);
                                sl.SetCellValue(rowIndx, colIndx, string.Format("Bin {0} Data Percentage", binIndx + 1));
                                colIndx += 3;

                                sl.MergeWorksheetCells(rowIndx, colIndx, rowIndx, (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? colIndx + 1 : colIndx + 2));
                                sl.SetCellStyle(rowIndx, colIndx, rowIndx, (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? colIndx + 1 : colIndx + 2), _tableRegularStyle);
                                sl.SetCellValue(rowIndx, colIndx, elapsedTime);
                                colIndx += _reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? 2 : 3;

                                foreach (var search in lst)
                                {
                                    List<Guid> searchDefIds;
                                    resultsTable.SearchFields.TryGetValue(search.PrimaryChannel.Id, out searchDefIds);
                                    if (searchDefIds != null && searchDefIds.Contains(search.SearchDefinition.Id))
                                    {
                                        sl.MergeWorksheetCells(rowIndx, colIndx, rowIndx, (colIndx + 1));
                                        sl.SetCellStyle(rowIndx, colIndx, rowIndx, (colIndx + 1), _tableRegularStyle);
                                        // Share of the bin covered by data: 450,000,000,000 ns of
                                        // a 10-minute, 600,000,000,000 ns bin gives 75. A
                                        // BinLength of 0 or less shows x instead of dividing by
                                        // zero.
                                        if (_searchConfig.BinLength > 0)
                                        {
                                            sl.SetCellValue(rowIndx, colIndx, Math.Round((_searchBinValuesDict[search.Id].Bins[binIndx].DataLength*100.0/ (_searchConfig.BinLength*60* NanoMultiplier)), 2));
                                        }
                                        else
                                        {
                                            sl.SetCellValue(rowIndx, colIndx, "x");
                                        }
                                        tableRightMostCol = colIndx + 1;
                                        colIndx += 2;
                                    }
                                }
                                colIndx = 1;
                                break;
                        }
                    }
                }
                // Right border along the last column of every bin row.
                sl.SetCellStyle(binRowStart, tableRightMostCol, rowIndx, tableRightMostCol, _tableRightStyle);
            }
            newRow = rowIndx;
            // The last row written gets the bottom border across the table and is returned as
            // newRow.
            sl.SetCellStyle(rowIndx, 1, rowIndx, tableRightMostCol, _tableBottomStyle);
        }


        /// <summary>
        /// Appends the subject's results tables with a Time column, two rows apart, and stops
        /// adding tables once the sheet row limit is passed.
        /// </summary>
        private void AddGroupSearchResultsTable(SLDocument sl, IList<Search> lst)
        {
            var rowIndx = sl.GetWorksheetStatistics().EndRowIndex + 2;
            // Starts two rows below existing content; the fallback of 3 applies only when the sum
            // is below 1.
            rowIndx = rowIndx < 1 ? 3 : rowIndx;
            
            foreach (var resultsTable in _searchConfig.ReportConfig.GroupSheet.ResultTables)
            {
                int newRow;
                AddSearchResultsTable(sl, resultsTable, lst, rowIndx, 1, out newRow, true);
                rowIndx = newRow + 2;

                // The next start row is the number of rows used on the sheet so far.
                _rowCountSheet = rowIndx;
                // Passing the sheet limit flags Status and lists the sheet, and AddGroupSheets_SL
                // then stops building further sheets.
                if (_rowCountSheet > _maxRowCountSheet)
                {
                    Status.Status |= ReportGenerationStatusType.SuccessSheetRowCountExceeded;
                    Status.SheetsTruncated.Add(sl.GetCurrentWorksheetName());
                    break;
                }
            }
        }

        /// <summary>
        /// Summary definition tables list every active definition, separated by two rows.
        /// </summary>
        private void AddSummarySearchDefs_SL(SLDocument sl)
        {
            var rowIndx = sl.GetWorksheetStatistics().EndRowIndex + 2;
            rowIndx = rowIndx < 1 ? 3 : rowIndx;

            foreach(var searchDefTable in _searchConfig.ReportConfig.SummarySheet.SearchDefinitionTables)
            {
                int newRow;
                AddSearchDefinitionTable(sl, searchDefTable, _allSearchDefs, rowIndx, out newRow);
                rowIndx = newRow + 2;
            }
        }

        /// <summary>
        /// Writes a Name and Definition table: names merge columns 1 to 3 and definitions columns 4
        /// to 10, for each definition in lst whose Id the table selects. newRow returns the table's
        /// last row.
        /// </summary>
        private void AddSearchDefinitionTable(SLDocument sl, SearchDefinitionTable sdt, IList<SearchDefinition> lst, int rowIndx, out int newRow)
        {
            sl.SetCellValue(rowIndx++, 1, sdt.Name);
            sl.MergeWorksheetCells(rowIndx, 1, rowIndx, 3);
            sl.SetCellStyle(rowIndx, 1, rowIndx, 3, _tableHeaderLeftStyle);
            sl.SetCellValue(rowIndx, 1, "Name");
            sl.MergeWorksheetCells(rowIndx, 4, rowIndx, 10);
            sl.SetCellStyle(rowIndx, 4, rowIndx, 10, _tableHeaderRightStyle);
            sl.SetCellValue(rowIndx, 4, "Definition");

            foreach (var searchDef in lst)
            {
                if (!sdt.SearchDefs.Contains(searchDef.Id))
                {
                    continue;
                }
                sl.MergeWorksheetCells(++rowIndx, 1, rowIndx, 3);
                sl.SetCellStyle(rowIndx,1, rowIndx, 3, _tableLeftStyle);
                sl.SetCellValue(rowIndx, 1, searchDef.Name);
                sl.MergeWorksheetCells(rowIndx, 4, rowIndx, 10);
                sl.SetCellStyle(rowIndx, 4, rowIndx, 10, _tableRightStyle);
                string srchDef = searchDef.GetDisplayString(_searchConfig, _reviewConfig);
                sl.SetCellValue(rowIndx, 4, srchDef);
                // Each row's height grows with the definition's line count; a string with 2
                // newlines gets 3 times the default height.
                var noOfNewlines = Regex.Matches(srchDef, Environment.NewLine).Count;
                noOfNewlines = noOfNewlines + 1;
                sl.SetRowHeight(rowIndx, (sl.GetRowHeight(rowIndx) * noOfNewlines));
            }

            // If no definition matched, these bottom styles land on the header row itself.
            sl.SetCellStyle(rowIndx, 1, rowIndx, 3, _tableBottomLeftStyle);
            sl.SetCellStyle(rowIndx, 4, rowIndx, 10, _tableBottomRightStyle);
            newRow = rowIndx;
        }

        /// <summary>
        /// Subject definition tables list only that subject's definitions, separated by two rows.
        /// </summary>
        private void AddGroupSearchDefs_SL(SLDocument sl, IList<SearchDefinition> lst)
        {
            var rowIndx = sl.GetWorksheetStatistics().EndRowIndex + 2;
            rowIndx = rowIndx < 1 ? 3 : rowIndx;

            foreach (var searchDefTable in _searchConfig.ReportConfig.GroupSheet.SearchDefinitionTables)
            {
                int newRow;
                AddSearchDefinitionTable(sl, searchDefTable, lst, rowIndx, out newRow);
                rowIndx = newRow + 2;
            }
        }

        /// <summary>
        /// Header tables start at the sheet's current last row, at least row 1, so on a fresh sheet
        /// the first table name sits in row 1; later tables follow two rows after the previous one.
        /// </summary>
        private void AddSummaryBasicInfo_SL(SLDocument sl)
        {
            var rowIndx = sl.GetWorksheetStatistics().EndRowIndex;
            rowIndx = rowIndx < 1 ? 1 : rowIndx;

            foreach (var headerTable in _searchConfig.ReportConfig.SummarySheet.HeaderTables)
            {
                int newRow;
                AddBasicInfoTable(sl, headerTable, false, -1, rowIndx, out newRow);
                rowIndx = newRow + 2;
            }
        }

        /// <summary>
        /// Same as the summary header, but over the group-sheet header tables, passing the subject
        /// id for per-subject data lengths.
        /// </summary>
        private void AddGroupBasicInfo_SL(SLDocument sl, long subjId)
        {
            var rowIndx = sl.GetWorksheetStatistics().EndRowIndex;
            rowIndx = rowIndx < 1 ? 1 : rowIndx;

            foreach (var headerTable in _searchConfig.ReportConfig.GroupSheet.HeaderTables)
            {
                int newRow;
                AddBasicInfoTable(sl, headerTable, true, subjId, rowIndx, out newRow);
                rowIndx = newRow + 2;
            }
        }

        /// <summary>
        /// Writes a Field and Value table for the header fields the table selects, in enum order.
        /// Fields merge columns 1 to 3 and values columns 4 to 10, and the last row gets the bottom
        /// borders. newRow returns that last row.
        /// </summary>
        private void AddBasicInfoTable(SLDocument sl, HeaderTable hT, bool isGroupSheetTable, long subjId, int rowIndx, out int newRow)
        {
            sl.SetCellValue(rowIndx++, 1, hT.Name);
            sl.MergeWorksheetCells(rowIndx, 1, rowIndx, 3);
            sl.SetCellValue(rowIndx, 1, "Field");
            sl.SetCellStyle(rowIndx, 1, rowIndx, 3, _tableHeaderLeftStyle);
            sl.MergeWorksheetCells(rowIndx, 4, rowIndx, 10);
            sl.SetCellValue(rowIndx, 4, "Value");
            sl.SetCellStyle(rowIndx, 4, rowIndx, 10, _tableHeaderRightStyle);

            foreach (var fieldType in EnumHelper<HeaderTableFieldType>.GetValues())
            {
                if (!hT.Fields.Contains(fieldType))
                {
                    continue;
                }

                // Field column (left)
                if (fieldType == HeaderTableFieldType.ReviewFileName &&_reviewConfig.P3Version == GarrezoVersion.Garrezo6X)
                {
                    sl.SetCellValue(++rowIndx, 1, "Experiment Name");
                }
                else 
                {
                    sl.SetCellValue(++rowIndx, 1, EnumHelper<HeaderTableFieldType>.GetDisplayName(fieldType));
                }
                sl.MergeWorksheetCells(rowIndx, 1, rowIndx, 3);
                sl.SetCellStyle(rowIndx, 1, rowIndx, 3, _tableLeftStyle);

                // Value column (right)
                sl.MergeWorksheetCells(rowIndx, 4, rowIndx, 10);
                sl.SetCellStyle(rowIndx, 4, rowIndx, 10, _tableRightStyle);

                switch (fieldType)
                {
                    case HeaderTableFieldType.UserName:
                        sl.SetCellValue(rowIndx, 4, _reviewConfig.UserName);
                        break;
                    case HeaderTableFieldType.ReportDateTime:
                        // Uses hh, a two-digit hour, where the streaming header uses h.
                        sl.SetCellValue(rowIndx, 4, string.Format("{0:M/d/yyyy hh:mm tt}", DateTime.Now));
                        break;
                    case HeaderTableFieldType.WorkstationName:
                        sl.SetCellValue(rowIndx, 4, Environment.MachineName);
                        break;
                    case HeaderTableFieldType.ReviewFileName:
                        sl.SetCellValue(rowIndx, 4, _reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? _reviewConfig.ReviewFilePath : Path.Combine(_reviewConfig.ExperimentFolderPath, _reviewConfig.ExperimentName));
                        break;
                    case HeaderTableFieldType.RawFileName:
                        sl.SetCellValue(rowIndx, 4, _reviewConfig.RawFilePath);
                        break;
                    case HeaderTableFieldType.RawFileLength:
                        {
                            // Same choice of length as the streaming header: the subject's length
                            // on subject sheets except for Garrezo5X, otherwise _dataLength, shown
                            // as elapsed time from nanoseconds.
                            var totalFileLength = isGroupSheetTable ? (_reviewConfig.P3Version == GarrezoVersion.Garrezo5X ? _dataLength : _subjDataLengthDict[subjId]) : _dataLength;
                            sl.SetCellValue(rowIndx, 4, GetElapsedTimeDisplayString(totalFileLength));
                            break;
                        }
                    case HeaderTableFieldType.BinLength:
                        sl.SetCellValue(rowIndx, 4, _searchConfig.BinLength);
                        break;
                    case HeaderTableFieldType.LoggingRate:
                        // LoggingRate only has a value here; the streaming header writes no value
                        // cell for it.
                        sl.SetCellValue(rowIndx, 4, _garrezoReview.GetLoggingRate());
                        break;
                    case HeaderTableFieldType.StartTime:
                        // Start and end are converted to wall-clock time, unlike the raw values in
                        // the streaming header.
                        sl.SetCellValue(rowIndx, 4, _garrezoReview.GetRealTimeFromElapsedTime(_startTime).ToString("M/d/yyyy h:mm:ss.fff tt"));
                        break;
                    case HeaderTableFieldType.EndTime:
                        sl.SetCellValue(rowIndx, 4, _garrezoReview.GetRealTimeFromElapsedTime(_endTime).ToString("M/d/yyyy h:mm:ss.fff tt"));
                        break;
                    case HeaderTableFieldType.ParserSegmentsEnabled:
                        sl.SetCellValue(rowIndx, 4, _isReviewParserSegmentsOnly.ToString());
                        break;
                }
            }

            // Update right bottom cell
            sl.SetCellStyle(rowIndx, 4, rowIndx, 10, _tableBottomRightStyle);
            sl.SetCellStyle(rowIndx, 1, rowIndx, 3, _tableBottomLeftStyle);
            newRow = rowIndx;
        }


        /// <summary>
        /// Fills the workbook's first sheet, renamed to the configured summary name. Each section
        /// starts from the sheet's current last row, so the call order here is the order of
        /// sections on the sheet.
        /// </summary>
        private void AddSummarySheet_SL(SLDocument sl)
        {
            sl.RenameWorksheet(sl.GetCurrentWorksheetName(), _searchConfig.ReportConfig.SummarySheet.Name);
            // Basic(Header) Info
            AddSummaryBasicInfo_SL(sl);

            // Search Result Definition Tables:
            AddSummarySearchDefs_SL(sl);

            // Search Results Tables:
            AddSummarySearchResults_SL(sl);

            // Create Bin Graphs
            AddSummaryGraphs_SL(sl);
        }

        /// <summary>
        /// Sums the last used row of every sheet, selecting each in turn, then reselects the
        /// original sheet because later SpreadsheetLight calls act on whichever sheet is current.
        /// </summary>
        private int GetNumberOfWorkbookRows(SLDocument sl)
        {
            var curSheet = sl.GetCurrentWorksheetName();
            var rows = 0;
            foreach (var sheet in sl.GetWorksheetNames())
            {
                sl.SelectWorksheet(sheet);
                rows += sl.GetWorksheetStatistics().EndRowIndex;
            }
            sl.SelectWorksheet(curSheet);
            return rows;
        }

        /// <summary>
        /// Adds one sheet per subject in _subjChanSearchesDict order and checks the whole
        /// workbook's row total before each. Once that total passes _maxRowCountWorkbook the method
        /// returns with Status flagged, so that subject and all later ones get no sheet. A
        /// sheet-limit flag makes the loop stop after a subject's results table.
        /// </summary>
        private void AddGroupSheets_SL(SLDocument sl)
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            foreach (var subjSearches in _subjChanSearchesDict)
            {
                // Reset per subject; AddGroupSearchResultsTable sets it for the current sheet.
                _rowCountSheet = 0;
                var subjId = subjSearches.Key;
                var subjName = _reviewConfig.LoadedSubjectsDictionary[subjId].Name;

                if (GetNumberOfWorkbookRows(sl) > _maxRowCountWorkbook)
                {
                    Status.Status |= ReportGenerationStatusType.SuccessWorkbookRowCountExceeded;
                    return;
                }

                // Retrieve search definitions for requested searches.
                var groupSheetSrchDefs = new List<SearchDefinition>();
                var groupSheetSrches = new List<Search>();
                foreach (var chnSrches in subjSearches.Value)
                {
                    foreach (var search in chnSrches.Value)
                    {
                        groupSheetSrches.Add(search);
                        if (!groupSheetSrchDefs.Exists(x => x.Id == search.SearchDefinition.Id))
                        {
                            groupSheetSrchDefs.Add(search.SearchDefinition);
                        }
                    }
                }

                stopWatch.Restart();
                // Keeps only ASCII letters and digits before GetSheetName trims the name to 31
                // characters; Rat #2 becomes Rat2.
                subjName = Regex.Replace(subjName, @"([^a-zA-Z0-9]|^\s)", string.Empty);
                // The newly added sheet becomes the current one, so the calls below write into it.
                sl.AddWorksheet(GetSheetName(subjName));
                AddGroupBasicInfo_SL(sl, subjId);
                stopWatch.Restart();

                AddGroupSearchDefs_SL(sl, groupSheetSrchDefs);
                stopWatch.Restart();

                AddGroupSearchResultsTable(sl, groupSheetSrches);
                // The flag stays set in Status, so a sheet cut during an earlier subject's match
                // conditions also ends the loop here after the next subject's results table. That
                // subject then gets no match conditions or graphs.
                if ((Status.Status &
                     ReportGenerationStatusType.SuccessSheetRowCountExceeded) !=
                    0)
                {
                    break;
                }
                stopWatch.Restart();
                // The returned Status is the same instance, now carrying any truncation flags from
                // the match tables.
                Status = AddGroupMatchConditions_SL(sl, groupSheetSrches);
                stopWatch.Restart();
                AddGroupGraphs_SL(sl, groupSheetSrches);
                stopWatch.Stop();
            }
        }

        /// <summary>
        /// Flattens the subject and channel grouping into _allSearches and keeps each definition
        /// once by Id in _allSearchDefs for the summary sheet. It appends without clearing, so a
        /// second call would add every search again.
        /// </summary>
        private void GetAllActiveSearches()
        {
            foreach (var subjSearches in _subjChanSearchesDict)
            {
                foreach (var chnSrches in subjSearches.Value)
                {
                    foreach (var search in chnSrches.Value)
                    {
                        // This is done to reduce search and iteration across searches.
                        _allSearches.Add(search);
                        if (!_allSearchDefs.Exists(x => x.Id == search.SearchDefinition.Id))
                        {
                            _allSearchDefs.Add(search.SearchDefinition);
                        }
                    }
                }
            }
        }
        #region Create styles
        /// <summary>
        /// Creates the nine SpreadsheetLight styles that the table writers use; it must run before
        /// any of them, since the style fields are null until then. Header styles share a solid
        /// khaki fill, centred text and a medium top border. Side and bottom styles add medium
        /// borders on their edges, and all body styles align left.
        /// </summary>
        private void GenerateStyles_SL(SLDocument sl)
        {
            var border = System.Drawing.Color.Black;
            var fillColor = System.Drawing.Color.Khaki;
            var fontColor = System.Drawing.Color.Black;

            // Header
            _tableHeaderStyle = sl.CreateStyle();
            _tableHeaderStyle.Alignment.Horizontal = HorizontalAlignmentValues.Center;
            _tableHeaderStyle.Alignment.Vertical = VerticalAlignmentValues.Distributed;
            // Solid pattern with khaki as the foreground, which is the colour a solid fill shows.
            _tableHeaderStyle.Fill.SetPattern(PatternValues.Solid, fillColor, fontColor);
            _tableHeaderStyle.Border.SetTopBorder(BorderStyleValues.Medium, border);


            // Left Header
            _tableHeaderLeftStyle = sl.CreateStyle();
            _tableHeaderLeftStyle.Alignment.Horizontal = HorizontalAlignmentValues.Center;
            _tableHeaderLeftStyle.Alignment.Vertical = VerticalAlignmentValues.Distributed;
            _tableHeaderLeftStyle.Fill.SetPattern(PatternValues.Solid, fillColor, fontColor);
            _tableHeaderLeftStyle.Border.SetLeftBorder(BorderStyleValues.Medium, border);
            _tableHeaderLeftStyle.Border.SetTopBorder(BorderStyleValues.Medium, border);

            // Right Header
            _tableHeaderRightStyle = sl.CreateStyle();
            _tableHeaderRightStyle.Alignment.Horizontal = HorizontalAlignmentValues.Center;
            _tableHeaderRightStyle.Alignment.Vertical = VerticalAlignmentValues.Distributed;
            _tableHeaderRightStyle.Fill.SetPattern(PatternValues.Solid, fillColor, fontColor);
            _tableHeaderRightStyle.Border.SetTopBorder(BorderStyleValues.Medium, border);
            _tableHeaderRightStyle.Border.SetRightBorder(BorderStyleValues.Medium, border);

            // Regular
            _tableRegularStyle = sl.CreateStyle();
            // The plain body style has no border, so tables rely on the left, right and bottom
            // styles for their outline.
            _tableRegularStyle.Alignment.Horizontal = HorizontalAlignmentValues.Left;
            _tableRegularStyle.Alignment.Vertical = VerticalAlignmentValues.Distributed;

            // Left
            _tableLeftStyle = sl.CreateStyle();
            _tableLeftStyle.SetLeftBorder(BorderStyleValues.Medium, border);
            _tableLeftStyle.Alignment.Horizontal = HorizontalAlignmentValues.Left;
            _tableLeftStyle.Alignment.Vertical = VerticalAlignmentValues.Distributed;

            // Right
            _tableRightStyle = sl.CreateStyle();
            _tableRightStyle.SetRightBorder(BorderStyleValues.Medium, border);
            _tableRightStyle.Alignment.Horizontal = HorizontalAlignmentValues.Left;
            _tableRightStyle.Alignment.Vertical = VerticalAlignmentValues.Distributed;

            // Bottom
            _tableBottomStyle = sl.CreateStyle();
            _tableBottomStyle.SetBottomBorder(BorderStyleValues.Medium, border);
            _tableBottomStyle.Alignment.Horizontal = HorizontalAlignmentValues.Left;
            _tableBottomStyle.Alignment.Vertical = VerticalAlignmentValues.Distributed;

            // Bottom Left
            _tableBottomLeftStyle = sl.CreateStyle();
            _tableBottomLeftStyle.SetBottomBorder(BorderStyleValues.Medium, border);
            _tableBottomLeftStyle.SetLeftBorder(BorderStyleValues.Medium, border);
            _tableBottomLeftStyle.Alignment.Horizontal = HorizontalAlignmentValues.Left;
            _tableBottomLeftStyle.Alignment.Vertical = VerticalAlignmentValues.Distributed;

            // Bottom Right
            _tableBottomRightStyle = sl.CreateStyle();
            _tableBottomRightStyle.SetBottomBorder(BorderStyleValues.Medium, border);
            _tableBottomRightStyle.SetRightBorder(BorderStyleValues.Medium, border);
            _tableBottomRightStyle.Alignment.Horizontal = HorizontalAlignmentValues.Left;
            _tableBottomRightStyle.Alignment.Vertical = VerticalAlignmentValues.Distributed;
        }
        #endregion
        /// <summary>
        /// Row limits for the SpreadsheetLight path, from the app settings read in the constructor,
        /// falling back to 30000, 10000 and 5000.
        /// </summary>
        private readonly int _maxRowCountWorkbook;
        private readonly int _maxRowCountSheet;
        private readonly int _maxRowCountTable;
        /// <summary>
        /// Next start row after the last results table on the current subject sheet, compared with
        /// the sheet limit.
        /// </summary>
        private int _rowCountSheet;
        /// <summary>
        /// True unless pivot-table compatible output is requested; every SpreadsheetLight match
        /// table reads it for its column layout.
        /// </summary>
        private bool doMerge;

        #region Style Definitions
        /// <summary>
        /// Style fields are assigned by GenerateStyles_SL and shared by all SpreadsheetLight table
        /// writers.
        /// </summary>
        private SLStyle _tableHeaderStyle;
        private SLStyle _tableHeaderLeftStyle;
        private SLStyle _tableHeaderRightStyle;
        private SLStyle _tableRegularStyle;
        private SLStyle _tableLeftStyle;
        private SLStyle _tableRightStyle;
        private SLStyle _tableBottomStyle;
        private SLStyle _tableBottomLeftStyle;
        private SLStyle _tableBottomRightStyle;
        #endregion
        /// <summary>
        /// Builds the report with SpreadsheetLight in a fixed order: merge mode, flattened
        /// searches, styles, summary sheet, subject sheets, then the save. Each step relies on
        /// state set by the one before it.
        /// </summary>
        public void GenerateReport_SL()
        {
            // Set first, because the table writers read it for their column layout.
            doMerge = !_searchConfig.ReportConfig.PivotTableCompatible;
            using (var sl = new SLDocument(SLThemeTypeValues.Office2013))
            {
                var stopWatch = new Stopwatch();
                var availMemCounter = new PerformanceCounter("Memory", "Available MBytes", string.Empty, Environment.MachineName);
                availMemCounter.NextValue();
                stopWatch.Start();
                // Retrieve search definitions for requested searches.
                GetAllActiveSearches();
                stopWatch.Restart();

                // Styles must exist before any table is written.
                GenerateStyles_SL(sl);
                stopWatch.Restart();

                // 1st Worksheet - Summary
                AddSummarySheet_SL(sl);
                stopWatch.Restart();
                // Subject sheets come after the summary, so the workbook row total they check
                // includes the summary rows.
                AddGroupSheets_SL(sl);
                stopWatch.Restart();
                var availMemCounter2 = new PerformanceCounter("Memory", "Available MBytes", string.Empty, Environment.MachineName);
                availMemCounter2.NextValue();
                
                // The worker thread has rights to create the report file, the main UI thread does not.
                _garrezoReview.SecurityImpersonate();
                // The finally block reverts the impersonation even when saving throws.
                try
                {
                    sl.SaveAs(_searchConfig.ReportConfig.File);
                }
                finally
                {
                    _garrezoReview.SecurityRevertToSelf();
                }

                stopWatch.Stop();
            }
        }
        #endregion
    }
}
