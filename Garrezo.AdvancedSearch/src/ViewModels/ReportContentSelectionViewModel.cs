/*
 * Builds the editing model behind a report-content screen. A root view model wraps the search
 * configuration's ReportConfig, and child view models mirror its summary sheet and group sheet,
 * their tables and graphs, and the fields of each header table. Each edit is applied twice, once
 * to the configuration model and once to the matching observable collection, so the bound view and
 * the stored configuration stay in step. The commands take a sheet key, "Summary" or "Group", to
 * choose which sheet gets a new element. Report generation checks the target path and the
 * overwrite permission, calls the search service, then writes a result message that lists any
 * truncation. Header field check boxes write straight into their table's field list, and each
 * change bubbles up to the table's three-state selection.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Ookii.Dialogs.Wpf;
using Garrezo.AdvancedSearch.Helpers;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Service;
using Garrezo.AdvancedSearch.Views;
using Garrezo.Logger;

namespace Garrezo.AdvancedSearch.ViewModels
{
 /// <summary>
 /// Root view model of the screen: it owns the two sheet view models, the commands that add
 /// elements to them, the output path and report generation.
 /// </summary>
 public class ReportContentSelectionViewModel : NotifyPropertyChanged
 {
  /// <summary>
  /// All four are injected and kept for the object's lifetime; _searchConfig.ReportConfig is the
  /// shared model that every view model in this file reads and edits.
  /// </summary>
  private readonly ISearchConfig _searchConfig; private readonly IReviewConfig _reviewConfig; private readonly ISearchService _searchService; private readonly IGarrezoReview _garrezoReview;
  /// <summary>
  /// Starts true but is overwritten at the end of the constructor by the first permission query.
  /// </summary>
  private bool _enableReportDialog = true;

  /// <summary>
  /// Garrezo 5.x calls this sheet "Group Sheet"; every other version shows "Subject Sheet".
  /// </summary>
  public string GroupSheetHeader => _reviewConfig.P3Version != GarrezoVersion.Garrezo5X ? "Subject Sheet" : "Group Sheet";

  /// <summary>
  /// Has no backing field of its own; the value lives in ReportConfig, so it is saved with the
  /// search configuration.
  /// </summary>
  public bool PivotTableCompatible { 
   get => _searchConfig.ReportConfig.PivotTableCompatible; 
   set { 
    _searchConfig.ReportConfig.PivotTableCompatible = value; 
    OnPropertyChanged("PivotTableCompatible"); 
   } 
  }

  /// <summary>
  /// Output path of the report, also held in ReportConfig; it is set by the Browse dialog and read
  /// again by OnGenerateReport.
  /// </summary>
  public string File { 
   get => _searchConfig.ReportConfig.File;
   set { 
    _searchConfig.ReportConfig.File = value;
    OnPropertyChanged("File"); 
   }
  }

  /// <summary>
  /// Depends only on the smart card permission, not on the configuration; the view can bind its
  /// editing controls to it.
  /// </summary>
  public bool EnableReportDialog { 
   get => _enableReportDialog;
   set { 
    _enableReportDialog = value;
    OnPropertyChanged("EnableReportDialog"); 
   }
  }

  public SummarySheetViewModel SummarySheet { get; private set; }
  public GroupSheetViewModel GroupSheet { get; private set; }
  /// <summary>
  /// Holds the two sheet view models in the order summary, then group, so one bound list can show
  /// both.
  /// </summary>
  public IList AllSheets { get; private set; }

  public ICommand BrowseCommand { get; private set; }
  public ICommand CreateNewHeaderTableCommand { get; private set; }
  public ICommand CreateNewSearchDefTableCommand { get; private set; }
  public ICommand CreateNewResultsTableCommand { get; private set; }
  public ICommand CreateNewMatchConditionTableCommand { get; private set; }
  public ICommand CreateNewGraphCommand { get; private set; }
  public ICommand GenerateReportCommand { get; private set; }

  public ReportContentSelectionViewModel(ISearchConfig searchConfig, IReviewConfig reviewConfig, ISearchService searchService, IGarrezoReview garrezoReview)
  {
   _searchConfig = searchConfig; _reviewConfig = reviewConfig; _searchService = searchService; _garrezoReview = garrezoReview;
   //create default report config, if nothing is passed
   if (_searchConfig.ReportConfig == null)
    _searchConfig.ReportConfig = ReportConfig.GetDefaultReportConfig(_searchConfig, reviewConfig);

   // Runs after the default ReportConfig is filled in, because both sheet view models read their
   // sheet straight from ReportConfig.
   SummarySheet = new SummarySheetViewModel(_searchConfig.ReportConfig.SummarySheet, _searchConfig, reviewConfig);
   GroupSheet = new GroupSheetViewModel(_searchConfig.ReportConfig.GroupSheet, _searchConfig, reviewConfig);

   AllSheets = new CompositeCollection();
   AllSheets.Add(SummarySheet); AllSheets.Add(GroupSheet);

   BrowseCommand = new RelayCommand(OnBrowse);
   CreateNewHeaderTableCommand = new RelayCommand(OnCreateNewHeaderTable);
   CreateNewSearchDefTableCommand = new RelayCommand(OnCreateNewSearchDefTable);
   CreateNewResultsTableCommand = new RelayCommand(OnCreateNewResultsTable);
   CreateNewMatchConditionTableCommand = new RelayCommand(OnCreateNewMatchConditionTable);
   CreateNewGraphCommand = new RelayCommand(OnCreateNewGraph);
   GenerateReportCommand = new RelayCommand(OnGenerateReport);

   // Subscribing and then calling SmartCardStatusChanged once sets EnableReportDialog from the
   // card present now instead of waiting for the first status event.
   searchService.SmartCardStatusChangedEvent += OnSmartCardStatusChanged;
   SmartCardStatusChanged();
  }

  private void OnSmartCardStatusChanged(object sender, EventArgs eventArgs)
  {
   SmartCardStatusChanged();
  }

  /// <summary>
  /// Public, so other code can refresh the flag; it asks the search service whether report editing
  /// is permitted.
  /// </summary>
  public void SmartCardStatusChanged()
  {
   EnableReportDialog = _searchService.IsFeaturePermitted(EControlledFeatures.EAdvSearchReportEditing);
  }

  /// <summary>
  /// The parameter is the sheet key; a non-string or any other key is ignored. The new model table
  /// is added to the sheet first and then wrapped in a view model around that same instance, so the
  /// later field check boxes edit the stored table.
  /// </summary>
  private void OnCreateNewHeaderTable(object parameter)
  {
   var sheetType = parameter as string;
   if (sheetType != null)
   {
    if (sheetType.Equals("Summary"))
    {
     var sheet = _searchConfig.ReportConfig.SummarySheet;
     // Gets the sheet's current header tables along with the sheet itself, before the new table is
     // added to them.
     var newTable = HeaderTable.GetDefaultHeaderTable(sheet, sheet.HeaderTables, _searchConfig, _reviewConfig);
     sheet.HeaderTables.Add(newTable);
     SummarySheet.HeaderTables.Add(new HeaderTableViewModel(newTable, SummarySheet, _searchConfig, _reviewConfig));
    }
    else if (sheetType.Equals("Group"))
    {
     var sheet = _searchConfig.ReportConfig.GroupSheet;
     var newTable = HeaderTable.GetDefaultHeaderTable(sheet, sheet.HeaderTables, _searchConfig, _reviewConfig);
     sheet.HeaderTables.Add(newTable);
     GroupSheet.HeaderTables.Add(new HeaderTableViewModel(newTable, GroupSheet, _searchConfig, _reviewConfig));
    }
   }
  }

  /// <summary>
  /// Same two-step add as for header tables; the search definition view model takes no review
  /// config.
  /// </summary>
  private void OnCreateNewSearchDefTable(object parameter)
  {
   var sheetType = parameter as string;
   if (sheetType != null)
   {
    if (sheetType.Equals("Summary"))
    {
     var sheet = _searchConfig.ReportConfig.SummarySheet;
     var newTable = SearchDefinitionTable.GetDefaultSearchDefinitionTable(sheet.SearchDefinitionTables, _searchConfig, _reviewConfig);
     sheet.SearchDefinitionTables.Add(newTable);
     SummarySheet.SearchDefinitionTables.Add(new SearchDefinitionTableViewModel(newTable, SummarySheet, _searchConfig));
    }
    else if (sheetType.Equals("Group"))
    {
     var sheet = _searchConfig.ReportConfig.GroupSheet;
     var newTable = SearchDefinitionTable.GetDefaultSearchDefinitionTable(sheet.SearchDefinitionTables, _searchConfig, _reviewConfig);
     sheet.SearchDefinitionTables.Add(newTable);
     GroupSheet.SearchDefinitionTables.Add(new SearchDefinitionTableViewModel(newTable, GroupSheet, _searchConfig));
    }
   }
  }
  
  /// <summary>
  /// Same pattern as the other create commands, but the last argument to GetDefaultResultsTable is
  /// true for the summary sheet and false for the group sheet.
  /// </summary>
  private void OnCreateNewResultsTable(object parameter)
  {
   var sheetType = parameter as string;
   if (sheetType != null)
   {
    if (sheetType.Equals("Summary"))
    {
     var sheet = _searchConfig.ReportConfig.SummarySheet;
     var newTable = ResultsTable.GetDefaultResultsTable(sheet.ResultTables, _searchConfig, _reviewConfig, true);
     sheet.ResultTables.Add(newTable);
     SummarySheet.ResultTables.Add(new ResultsTableViewModel(newTable, SummarySheet, _searchConfig, _reviewConfig));
    }
    else if (sheetType.Equals("Group"))
    {
     var sheet = _searchConfig.ReportConfig.GroupSheet;
     var newTable = ResultsTable.GetDefaultResultsTable(sheet.ResultTables, _searchConfig, _reviewConfig, false);
     sheet.ResultTables.Add(newTable);
     GroupSheet.ResultTables.Add(new ResultsTableViewModel(newTable, GroupSheet, _searchConfig, _reviewConfig));
    }
   }
  }

  /// <summary>
  /// Only "Group" is handled: SummarySheetViewModel has no MatchConditionTables collection, so a
  /// "Summary" key does nothing.
  /// </summary>
  private void OnCreateNewMatchConditionTable(object parameter)
  {
   var sheetType = parameter as string;
   if (sheetType != null)
   {
    if (sheetType.Equals("Group"))
    {
     var sheet = _searchConfig.ReportConfig.GroupSheet;
     var newTable = MatchConditionsTable.GetDefaultMatchConditionTable(sheet.MatchConditionTables, _searchConfig, _reviewConfig);
     sheet.MatchConditionTables.Add(newTable);
     GroupSheet.MatchConditionTables.Add(new MatchConditionsTableViewModel(newTable, GroupSheet, _searchConfig, _reviewConfig));
    }
   }
  }

  /// <summary>
  /// Adds a default graph to the chosen sheet, both in the model and in the sheet's ResultGraphs
  /// collection.
  /// </summary>
  private void OnCreateNewGraph(object parameter)
  {
   var sheetType = parameter as string;
   if (sheetType != null)
   {
    if (sheetType.Equals("Summary"))
    {
     var sheet = _searchConfig.ReportConfig.SummarySheet;
     var newTable = ResultsGraph.GetDefaultResultsGraph(sheet.ResultGraphs, _searchConfig, _reviewConfig);
     sheet.ResultGraphs.Add(newTable);
     SummarySheet.ResultGraphs.Add(new ResultsGraphViewModel(newTable, SummarySheet, _searchConfig, _reviewConfig));
    }
    else if (sheetType.Equals("Group"))
    {
     var sheet = _searchConfig.ReportConfig.GroupSheet;
     var newTable = ResultsGraph.GetDefaultResultsGraph(sheet.ResultGraphs, _searchConfig, _reviewConfig);
     sheet.ResultGraphs.Add(newTable);
     GroupSheet.ResultGraphs.Add(new ResultsGraphViewModel(newTable, GroupSheet, _searchConfig, _reviewConfig));
    }
   }
  }
  
  /// <summary>
  /// Lets the user pick the output file; only .xlsx is offered and the extension is added when left
  /// out.
  /// </summary>
  private void OnBrowse(object parameter)
  {
   var saveReportDialog = new VistaSaveFileDialog
   {
    DefaultExt = "xlsx",
    Filter = "Excel|*.xlsx"
   };

   // The dialog is shown between SecurityImpersonate and SecurityRevertToSelf, so the review's
   // security context covers only the dialog.
   _garrezoReview.SecurityImpersonate();

   var result = saveReportDialog.ShowDialog();

   _garrezoReview.SecurityRevertToSelf();

   // File changes only when the dialog returns true; a cancel or a null result keeps the old path.
   if (result.HasValue && result.Value)
   {
    File = saveReportDialog.FileName;
   }
  }

  /// <summary>
  /// Checks run in a fixed order and each failure shows a message and returns before anything is
  /// written. For example "C:\Reports\" stops at the file-name check because GetFileName returns an
  /// empty string, and a bare "report.xlsx" stops at the directory check because GetDirectoryName
  /// returns an empty string.
  /// </summary>
  private void OnGenerateReport(object parameter)
  {
   // string.Empty has also been checked
   if (string.IsNullOrEmpty(_searchConfig.ReportConfig.File))
   {
    MessageBox.Show("File path can not be empty", "Error"); return;
   }

   if (string.IsNullOrEmpty(Path.GetFileName(_searchConfig.ReportConfig.File)))
   {
    MessageBox.Show("File name can not be empty", "Error"); return;
   }

   string directoryPath;
   try
   {
    // GetDirectoryName can throw for a malformed path; any exception becomes the "invalid"
    // message.
    directoryPath = Path.GetDirectoryName(_searchConfig.ReportConfig.File);
   }
   catch (Exception)
   {
    MessageBox.Show($"File path {_searchConfig.ReportConfig.File} is invalid", "Error"); return;
   }

   if (string.IsNullOrEmpty(directoryPath))
   {
    MessageBox.Show($"File path {_searchConfig.ReportConfig.File} is invalid", "Error"); return;
   }

   if (!Directory.Exists(directoryPath))
   {
    MessageBox.Show($"Path {directoryPath} does not exist", "Error"); return;
   }

   // False only when reading the folder's access control throws UnauthorizedAccessException; see
   // HasWriteAccessToFolder.
   if (!HasWriteAccessToFolder(directoryPath))
   {
    MessageBox.Show($"Does not have write access to path {Path.GetDirectoryName(_searchConfig.ReportConfig.File)}", "Error"); return;
   }

   // Check for permission to overwrite if the file already exists
   if (System.IO.File.Exists(_searchConfig.ReportConfig.File))
   {
    // The card permission is checked before the user is asked to confirm, so no replace prompt
    // appears when overwriting is not allowed.
    if (!_searchService.IsFeaturePermitted(EControlledFeatures.EOverwriteDerivedFiles)) 
    { 
     MessageBox.Show("The current access card does not permit overwriting derived files.", "Warning"); 
     return; 
    }
    if (MessageBox.Show($"{Path.GetFileName(_searchConfig.ReportConfig.File)} already exists. \nDo you want to replace it?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
    {
     return;
    }

    // Checked after confirmation and before deleting, so a file held open by another process is
    // reported instead of failing inside Delete.
    if (IsFileLocked(_searchConfig.ReportConfig.File))
    {
     MessageBox.Show($"File {Path.GetFullPath(_searchConfig.ReportConfig.File)} is being used by another process.");
     return;
    }

    try
    {
     // The old report is removed here, before GenerateReport runs; a failed delete aborts
     // generation.
     System.IO.File.Delete(_searchConfig.ReportConfig.File);
    }
    catch (Exception)
    {
     MessageBox.Show($"Error while deleting file {_searchConfig.ReportConfig.File}", "Error");
     return;
    }
   }

   ReportGenerationStatus reportGenerationStatus;
   string resultMessage;

   try
   {
    // Any exception from the service is logged with its stack trace, shown to the user, and ends
    // the command without a signature file.
    reportGenerationStatus = _searchService.GenerateReport(_searchConfig);
   }
   catch (Exception exception)
   {
    GarrezoLogger.ErrorFormat(exception.StackTrace);
    // Out-of-memory failures get a message that asks to reduce the report content
    if (exception.Message.ToLowerInvariant().Contains("memory")) 
     MessageBox.Show("Memory Exception. Please reduce Report content and try again.", "Error", MessageBoxButton.OK);  
    else 
     MessageBox.Show($"{exception.Message}", "Error", MessageBoxButton.OK);
    // Returning here skips the result message and the signature file.
    return;
   }

   // resultMessage is a composite format string whose {0} is filled with the file path at the end.
   // Only a status equal to Sucess counts as complete; any other value, even a single flag,
   // selects the truncation wording.
   resultMessage = reportGenerationStatus.Status == ReportGenerationStatusType.Sucess
    ?
    "Report {0} successfully created."
    :
    "Report {0} successfully created with truncation.";

   // Status is tested bit by bit, so several truncation flags can be set at once and each adds its
   // own section.
   if ((reportGenerationStatus.Status & ReportGenerationStatusType.SuccessWorkbookRowCountExceeded) != 0)
   {
    resultMessage += $"{Environment.NewLine}\tWorkbook truncated";
   }

   if ((reportGenerationStatus.Status & ReportGenerationStatusType.SuccessSheetRowCountExceeded) != 0)
   {
    resultMessage += $"{Environment.NewLine}\tSheets truncated:";
    // Names are appended with braces doubled so the final string.Format treats them as text: a
    // sheet named "A{1}" is added as "A{{1}}" and prints as "A{1}" instead of making Format throw.
    foreach (var sheet in reportGenerationStatus.SheetsTruncated)
     resultMessage += $"{Environment.NewLine}\t\t{sheet}".Replace("{", "{{").Replace("}", "}}");
   }

   if ((reportGenerationStatus.Status & ReportGenerationStatusType.SuccessTableRowCountExceeded) != 0)
   {
    resultMessage += $"{Environment.NewLine}\tTables truncated:";
    foreach (var table in reportGenerationStatus.TablesTruncated)
     resultMessage += $"{Environment.NewLine}\t\t{table}".Replace("{", "{{").Replace("}", "}}");
   }

   // Any status other than exactly Sucess adds this advice after the truncation lists.
   if (reportGenerationStatus.Status != ReportGenerationStatusType.Sucess)
   {
    resultMessage += $"{Environment.NewLine}Reduce Content to avoid truncation";
   }

   // only generate a signature file on a complete and valid report
   if (reportGenerationStatus.Status == ReportGenerationStatusType.Sucess)
   {
    // A truncated report gets no signature file, because this test needs the exact Sucess value.
    _garrezoReview.SecurityCreateSigFile(_searchConfig.ReportConfig.File);
   }

   // Replaces {0} with the configured path; the brace doubling above keeps this call from failing
   // on names that contain braces.
   MessageBox.Show(string.Format(resultMessage, _searchConfig.ReportConfig.File), "Information");
  }

  /// <summary>
  /// Returns true when Directory.GetAccessControl succeeds and false only on
  /// UnauthorizedAccessException; any other exception reaches OnGenerateReport.
  /// </summary>
  private static bool HasWriteAccessToFolder(string folderPath)
  {
   try
   {
    Directory.GetAccessControl(folderPath);
    return true;
   }
   catch (UnauthorizedAccessException)
   {
    return false;
   }
  }
  
  /// <summary>
  /// Tries to open the file for read and write with FileShare.None; an IOException means another
  /// handle blocks that and counts as locked. The stream, if opened, is closed in finally, so the
  /// check leaves no handle behind. Other exception types are not caught here.
  /// </summary>
  protected virtual bool IsFileLocked(string file)
  {
   var fileInfo = new FileInfo(file);

   FileStream fileStream = null;

   try
   {
    fileStream = fileInfo.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
   }
   catch (IOException)
   {
    return true;
   }
   finally
   {
    fileStream?.Close();
   }
   return false;
  }
 }

 /// <summary>
 /// Mirrors a SummarySheet for binding: one observable collection per element kind, filled once
 /// from the model here. Later additions and removals come from the root view model and the table
 /// view models, which update the model and these collections together.
 /// </summary>
 public class SummarySheetViewModel : NotifyPropertyChanged
 {
  private readonly SummarySheet _sheet;
  public string SheetName => _sheet.Name;

  public ObservableCollection<HeaderTableViewModel> HeaderTables { get; private set; }
  public ObservableCollection<SearchDefinitionTableViewModel> SearchDefinitionTables { get; private set; }
  public ObservableCollection<ResultsTableViewModel> ResultTables { get; private set; }
  public ObservableCollection<ResultsGraphViewModel> ResultGraphs { get; private set; }

  public IList SheetElements { get; private set; }

  public SummarySheetViewModel(SummarySheet sheet, ISearchConfig searchConfig, IReviewConfig reviewConfig)
  {
   _sheet = sheet;

   HeaderTables = new ObservableCollection<HeaderTableViewModel>();
   SearchDefinitionTables = new ObservableCollection<SearchDefinitionTableViewModel>();
   ResultTables = new ObservableCollection<ResultsTableViewModel>();
   ResultGraphs = new ObservableCollection<ResultsGraphViewModel>();

   // CompositeCollection with CollectionContainers presents the four collections as one list in
   // the order header, search definition, results, graphs, and it follows adds and removes in each
   // of them.
   SheetElements = new CompositeCollection();
   SheetElements.Add(new CollectionContainer { Collection = HeaderTables });
   SheetElements.Add(new CollectionContainer { Collection = SearchDefinitionTables });
   SheetElements.Add(new CollectionContainer { Collection = ResultTables });
   SheetElements.Add(new CollectionContainer { Collection = ResultGraphs });

   foreach (var headerTable in _sheet.HeaderTables)
   {
    // Passing this as the parent lets each table remove itself from the right sheet and, for
    // header tables, pick the summary-sheet field filtering.
    HeaderTables.Add(new HeaderTableViewModel(headerTable, this, searchConfig, reviewConfig));
   }

   foreach (var searchDefinitionTable in _sheet.SearchDefinitionTables)
   {
    SearchDefinitionTables.Add(new SearchDefinitionTableViewModel(searchDefinitionTable, this, searchConfig));
   }

   foreach (var resultTable in _sheet.ResultTables)
   {
    ResultTables.Add(new ResultsTableViewModel(resultTable, this, searchConfig, reviewConfig));
   }

   foreach (var resultGraph in _sheet.ResultGraphs)
   {
    ResultGraphs.Add(new ResultsGraphViewModel(resultGraph, this, searchConfig, reviewConfig));
   }
  }
 }

 /// <summary>
 /// Same role as SummarySheetViewModel for the group sheet, with an extra match-condition
 /// collection placed between the results tables and the graphs.
 /// </summary>
 public class GroupSheetViewModel : NotifyPropertyChanged
 {
  private readonly GarrezoVersion _p3Version;
  private readonly GroupSheet _sheet;
  /// <summary>
  /// The name depends on the version read from the review config in the constructor.
  /// </summary>
  public string SheetName => _sheet.GetName(_p3Version);

  public ObservableCollection<HeaderTableViewModel> HeaderTables { get; private set; }
  public ObservableCollection<SearchDefinitionTableViewModel> SearchDefinitionTables { get; private set; }
  public ObservableCollection<ResultsTableViewModel> ResultTables { get; private set; }
  public ObservableCollection<MatchConditionsTableViewModel> MatchConditionTables { get; private set; }
  public ObservableCollection<ResultsGraphViewModel> ResultGraphs { get; private set; }

  public IList SheetElements { get; private set; }

  public GroupSheetViewModel(GroupSheet sheet, ISearchConfig searchConfig, IReviewConfig reviewConfig)
  {
   _sheet = sheet;
   _p3Version = reviewConfig.P3Version;

   HeaderTables = new ObservableCollection<HeaderTableViewModel>();
   SearchDefinitionTables = new ObservableCollection<SearchDefinitionTableViewModel>();
   ResultTables = new ObservableCollection<ResultsTableViewModel>();
   MatchConditionTables = new ObservableCollection<MatchConditionsTableViewModel>();
   ResultGraphs = new ObservableCollection<ResultsGraphViewModel>();

   SheetElements = new CompositeCollection();
   SheetElements.Add(new CollectionContainer { Collection = HeaderTables });
   SheetElements.Add(new CollectionContainer { Collection = SearchDefinitionTables });
   SheetElements.Add(new CollectionContainer { Collection = ResultTables });
   SheetElements.Add(new CollectionContainer { Collection = MatchConditionTables });
   SheetElements.Add(new CollectionContainer { Collection = ResultGraphs });

   foreach (var headerTable in _sheet.HeaderTables)
   {
    HeaderTables.Add(new HeaderTableViewModel(headerTable, this, searchConfig, reviewConfig));
   }

   foreach (var searchDefinitionTable in _sheet.SearchDefinitionTables)
   {
    SearchDefinitionTables.Add(new SearchDefinitionTableViewModel(searchDefinitionTable, this, searchConfig));
   }

   foreach (var resultTable in _sheet.ResultTables)
   {
    ResultTables.Add(new ResultsTableViewModel(resultTable, this, searchConfig, reviewConfig));
   }

   foreach (var resultTable in _sheet.MatchConditionTables)
   {
    MatchConditionTables.Add(new MatchConditionsTableViewModel(resultTable, this, searchConfig, reviewConfig));
   }

   foreach (var resultGraph in _sheet.ResultGraphs)
   {
    ResultGraphs.Add(new ResultsGraphViewModel(resultGraph, this, searchConfig, reviewConfig));
   }
  }
 }

 /// <summary>
 /// Wraps one HeaderTable and exposes one check box per header field type the current version and
 /// sheet allow, plus a three-state box for the whole table.
 /// </summary>
 public class HeaderTableViewModel : NotifyPropertyChanged
 {
  private readonly HeaderTable _table;
  private readonly ISearchConfig _searchConfig;
  /// <summary>
  /// Holds either a SummarySheetViewModel or a GroupSheetViewModel; its type decides field
  /// filtering and which model list OnRemoveTable edits.
  /// </summary>
  private readonly object _parentSheet;
  public string TableName => _table.Name;
  /// <summary>
  /// False only when every field type was filtered out for this version and sheet.
  /// </summary>
  public bool HasChildren => Fields.Count > 0;

  public ObservableCollection<HeaderTableFieldViewModel> Fields { get; private set; }

  public ICommand RemoveTableCommand { get; private set; }
  public ICommand RenameTableCommand { get; private set; }

  /// <summary>
  /// True when all fields are selected, false when none are, null when mixed. With three fields of
  /// which two are selected it returns null; with no fields both counts stay zero, so it also
  /// returns null.
  /// </summary>
  public bool? IsSelected
  {
   get
   {
    var numSelected = 0;
    var numUnselected = 0;

    foreach (var field in Fields)
    {
     if (field.IsSelected) numSelected++;
     else numUnselected++;
    }

    if (numSelected > 0 && numUnselected == 0) return true;
    if (numUnselected > 0 && numSelected == 0) return false;

    return null;
   }
   set
   {
    // Null counts as false, so a three-state box that cycles to null clears every field.
    var selected = value.HasValue ? value.Value : false;

    foreach (var field in Fields)
    {
     // Each field raises its own IsSelected change, which field_PropertyChanged passes up, so this
     // table notifies once per field as well as once at the end.
     field.IsSelected = selected;
    }

    OnPropertyChanged("IsSelected");
   }
  }

  public HeaderTableViewModel(HeaderTable table, object parentSheet, ISearchConfig searchConfig, IReviewConfig reviewConfig)
  {
   _table = table;
   _parentSheet = parentSheet;
   _searchConfig = searchConfig;

   Fields = new ObservableCollection<HeaderTableFieldViewModel>();
   // Builds the field list from the enum, skipping types by version: for Garrezo5X, StartTime,
   // EndTime and ParserSegmentsEnabled are skipped. In other versions && binds tighter than ||, so
   // RawFileName is skipped on both sheets and RawFileLength only on the summary sheet.
   foreach (var fieldType in EnumHelper<HeaderTableFieldType>.GetValues())
   {
    if (reviewConfig.P3Version == GarrezoVersion.Garrezo5X)
    {
     // Start Time, End Time and parser segments are not shown for P5.x
     if (fieldType == HeaderTableFieldType.StartTime || fieldType == HeaderTableFieldType.EndTime)
     {
      continue;
     }
     if (fieldType == HeaderTableFieldType.ParserSegmentsEnabled)
     {
      continue;
     }
    }
    else
    {
     // Raw file name is hidden, raw file length is hidden on the summary sheet
     if (fieldType == HeaderTableFieldType.RawFileName ||
         fieldType == HeaderTableFieldType.RawFileLength && parentSheet is SummarySheetViewModel)
     {
      continue;
     }
    }
    var headerField = new HeaderTableFieldViewModel(fieldType, table, reviewConfig);
    // Needed so a change in one field's check box refreshes the table's three-state IsSelected in
    // the view.
    headerField.PropertyChanged += field_PropertyChanged;
    Fields.Add(headerField);
   }

   RemoveTableCommand = new RelayCommand(OnRemoveTable);
   RenameTableCommand = new RelayCommand(OnRenameTable);
  }

  /// <summary>
  /// Passes only IsSelected changes up; other field property changes are ignored.
  /// </summary>
  private void field_PropertyChanged(object sender, PropertyChangedEventArgs e)
  {
   if (e.PropertyName == "IsSelected")
    OnPropertyChanged("IsSelected");
  }

  /// <summary>
  /// Removes the table from the model list of its sheet and from the sheet view model's collection;
  /// a parent of any other type leaves both untouched.
  /// </summary>
  private void OnRemoveTable(object parameter)
  {
   if (_parentSheet is SummarySheetViewModel)
   {
    var summarySheet = (SummarySheetViewModel)_parentSheet;
    _searchConfig.ReportConfig.SummarySheet.HeaderTables.Remove(_table);
    summarySheet.HeaderTables.Remove(this);
   }
   else if (_parentSheet is GroupSheetViewModel)
   {
    var groupSheet = (GroupSheetViewModel)_parentSheet;
    _searchConfig.ReportConfig.GroupSheet.HeaderTables.Remove(_table);
    groupSheet.HeaderTables.Remove(this);
   }
  }

  /// <summary>
  /// The dialog opens with the current name filled in; the name changes only on a true dialog
  /// result with non-empty input, so a table is never given a blank name.
  /// </summary>
  private void OnRenameTable(object parameter)
  {
   // Show a dialog enabling the user to specify a new name for the table
   var dialog = new InputDialog("Enter a new name for the table.", _table.Name);
   var result = dialog.ShowDialog();

   if (result.HasValue && result == true)
   {
    // Update the name of the table
    string tableName = dialog.Input;
    if (!String.IsNullOrEmpty(tableName))
    {
     _table.Name = tableName;
     OnPropertyChanged("TableName");
    }
   }
  }
 }

 /// <summary>
 /// Has no selection state of its own: whether it is checked is whether its field type is in the
 /// table's Fields list, so every view over the same table sees the same value.
 /// </summary>
 public class HeaderTableFieldViewModel : NotifyPropertyChanged
 {
  /// <summary>
  /// Fixed at construction; picks both the label and the entry this check box adds to or removes
  /// from the table.
  /// </summary>
  private readonly HeaderTableFieldType _fieldType;
  /// <summary>
  /// For Garrezo 6.x the review file name field is labelled "Experiment Name"; all other fields use
  /// the enum display name.
  /// </summary>
  public string FieldName => _fieldType == HeaderTableFieldType.ReviewFileName && _reviewConfig.P3Version == GarrezoVersion.Garrezo6X
                             ? "Experiment Name"
                             : EnumHelper<HeaderTableFieldType>.GetDisplayName(_fieldType);
  private readonly HeaderTable _table;
  private readonly IReviewConfig _reviewConfig;

  /// <summary>
  /// Reading checks the table's Fields for this type; writing adds or removes it and raises the
  /// change that the parent table view model listens for.
  /// </summary>
  public bool IsSelected
  {
   get => _table.Fields.Contains(_fieldType);
   set
   {
    if (value)
     _table.Fields.Add(_fieldType);
    else
     _table.Fields.Remove(_fieldType);
    OnPropertyChanged("IsSelected");
   }
  }

  public HeaderTableFieldViewModel(HeaderTableFieldType fieldType, HeaderTable table, IReviewConfig reviewConfig)
  {
   _fieldType = fieldType;
   _table = table;
   _reviewConfig = reviewConfig;
  }
 }
}
