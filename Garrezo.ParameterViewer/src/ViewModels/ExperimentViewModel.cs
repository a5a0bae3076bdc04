/*
 * Serves as the main window's view model for an experiment database. It opens a file, builds
 * sorted subject, parameter-type, event-type and channel-tree collections, and turns selection and
 * option changes into graph updates. Load(string) first clears everything through Unload, reads
 * the experiment info and subjects through P6DatabaseExtractor, and then attaches PropertyChanged
 * handlers so that a later change on a loaded subject or parameter type calls UpdatePlot.
 * UpdatePlot gathers the selected names and types and hands them to the shared
 * GraphControlViewModel. Commands are created on first use and cached, and Plot clones the main
 * graph model into separate windows tracked in a list and a menu. A manual or timer-driven sync
 * refreshes the main graph and all of those windows, while _ignoreSelectionChanges lets bulk
 * selection change many subjects but redraw only once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Garrezo.Logger;
using Garrezo.ParameterViewer.Annotations;
using Garrezo.ParameterViewer.Extensions;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Timers.Timer;

namespace Garrezo.ParameterViewer.ViewModels
{
    public class ExperimentViewModel : INotifyPropertyChanged
    {
        #region Data members

        #region Brushes

        /// <summary>
        /// Built anew on each read, so every caller gets its own dictionary mapping each of the
        /// three layouts to its caption rather than a shared instance.
        /// </summary>
        public Dictionary<GraphLayoutType, string> GraphLayoutTypeWithCaptions => new Dictionary<GraphLayoutType, string>
        {
            {GraphLayoutType.ArrangeBySubject, "Arrange by Subject"},
            {GraphLayoutType.ArrangeByParameterType, "Arrange by Parameter Type"},
            {GraphLayoutType.ArrangeByParameter, "Arrange by Parameter"}
        };

        #endregion

        #region Public

        /// <summary>
        /// Threshold used by SelectAllSubjects: more than 25 filtered subjects asks the user to
        /// confirm, while exactly 25 or fewer are selected without a prompt.
        /// </summary>
        public const int SelectedSubjectLimit = 25;

        #region Experiment information

        /// <summary>
        /// Set by Load(string), reset to empty by Unload, and set to null when the file is missing
        /// or yields no subjects or parameters. Title uses it to decide whether to show a path.
        /// </summary>
        private string _experimentFileName;

        public string FileName => _experimentFileName;

        /// <summary>
        /// For example, "Garrezo Parameter Viewer - C:\x.DravadexExp" when a file is open, and the bare
        /// name when FileName is null or empty.
        /// </summary>
        public string Title
        {
            get
            {
                var experimentFileName = FileName;

                if (!String.IsNullOrEmpty(experimentFileName))
                {
                    return $"Garrezo Parameter Viewer - {experimentFileName}";
                }

                return "Garrezo Parameter Viewer";
            }
        }

        /// <summary>
        /// Reads the file version of the entry assembly's file on every access and prefixes it with
        /// "Version ".
        /// </summary>
        public string ProgramVersion { get { var assemblyName = System.Reflection.Assembly.GetEntryAssembly().Location; var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assemblyName); var version = fileVersionInfo.FileVersion;  return "Version " + version;  } }

        #endregion

        #region Subject and parameter lists

        /// <summary>
        /// Starts as a single space, and Unload resets it to one, so the empty string assigned at
        /// the end of Load always counts as a change and fills FilteredSubjects.
        /// </summary>
        private string _subjectFilter;

        /// <summary>
        /// Null until a file is loaded and again after Unload. Load replaces it with a new
        /// collection sorted by Name, so bindings follow it only through the PropertyChanged raised
        /// afterwards.
        /// </summary>
        public ObservableCollection<SubjectViewModel> Subjects { get; set; }

        /// <summary>
        /// Visible subset of Subjects, rebuilt in place by the SubjectFilter setter, and the set
        /// that select-all and deselect-all act on.
        /// </summary>
        public ObservableCollection<SubjectViewModel> FilteredSubjects { get; set; }

        public string SubjectFilter
        {
            get => _subjectFilter;
            set
            {
                // An equal value returns early, so assigning the same filter twice does not
                // rebuild the list or touch the border.
                if (value == _subjectFilter)
                    return;

                _subjectFilter = value;

                // Before any file is loaded, the filter text is only stored. The next real change
                // to the filter does the repopulating.
                if (FilteredSubjects == null)
                    return;

                FilteredSubjects.Clear();

                // Matching is a case-insensitive substring test made by upper-casing both sides.
                // For example, filter "ab" keeps a subject named "Rat-AB1" and drops "Rat-C2". A
                // null or empty filter keeps every subject.
                foreach (var s in Subjects)
                {
                    if (string.IsNullOrEmpty(_subjectFilter))
                    {
                        FilteredSubjects.Add(s);
                    }
                    else if (s.Name.ToUpper().Contains(_subjectFilter.ToUpper()))
                    {
                        FilteredSubjects.Add(s);
                    }
                }

                // The text box border shows one of three states: no filter, a filter with at least
                // one match, or a filter with no match.
                if (string.IsNullOrEmpty(_subjectFilter))
                {
                    _mainWindow.SubjectFilterTextBox.MyBorderStyle = FilterTextBox.BorderStyleEnum.BorderStyleEmpty;
                }
                else if (FilteredSubjects.Any())
                {
                    _mainWindow.SubjectFilterTextBox.MyBorderStyle = FilterTextBox.BorderStyleEnum.BorderStyleFiltered;
                }
                else
                {
                    _mainWindow.SubjectFilterTextBox.MyBorderStyle = FilterTextBox.BorderStyleEnum.BorderStyleNoMatch;
                }

                OnPropertyChanged(nameof(FilteredSubjects));
            }
        }

        /// <summary>
        /// Distinct event types gathered from all subjects by GetEventTypes. It grows on each sync
        /// and is emptied by Unload.
        /// </summary>
        public ObservableCollection<EventTypeInfo> Events { get; set; }

        private SubjectViewModel _currentSubject;

        public SubjectViewModel CurrentSubject
        {
            get => _currentSubject;
            // Raises only CurrentSubjectParameters, not CurrentSubject itself, so the parameter
            // list bound to the current subject refreshes when the choice moves.
            set
            {
                _currentSubject = value;
                OnPropertyChanged(nameof(CurrentSubjectParameters));
            }
        }

        private EventTypeInfo _selectedEventType;

        public EventTypeInfo SelectedEventType
        {
            get => _selectedEventType;
            set
            {
                // A new event type redraws only while AlignToEvent is on and its EventIndex is not
                // -1. Otherwise the choice is just stored for the next aligned redraw.
                if (value == _selectedEventType)
                    return;

                _selectedEventType = value;

                if (!AlignToEvent)
                    return;

                if (-1 == _selectedEventType.EventIndex)
                    return;

                UpdatePlot(true);
            }
        }

        /// <summary>
        /// Distinct parameter types across all subjects, kept sorted by DisplayName. Load and
        /// AddComputedParameters replace it with a new sorted instance rather than reordering it in
        /// place.
        /// </summary>
        public ObservableCollection<ParameterTypeInfo> AllParameters { get; set; }
        /// <summary>
        /// One branch per ChannelLabel, each holding a ListCollectionView over that channel's
        /// parameter types.
        /// </summary>
        public ObservableCollection<ParameterTreeViewModel> ParameterTreeView { get; private set; }

        public ObservableCollection<ParameterViewModel> CurrentSubjectParameters
        {
            get
            {
                // Null when no subject is current; otherwise it returns the current subject's own
                // Parameters collection, not a copy.
                if (_currentSubject == null)
                    return null;

                return _currentSubject.Parameters;
            }
        }

        #endregion

        #region Plot attributes

        private GraphLayoutType _graphLayout;

        public GraphLayoutType GraphLayout
        {
            get => _graphLayout;
            set
            {
                // Unlike the show options, a layout change raises PropertyChanged before redrawing
                // so bound controls update as well. UpdatePlot then copies the value into
                // MyGraphControlViewModel.
                if (value == _graphLayout)
                    return;

                _graphLayout = value;

                OnPropertyChanged(nameof(GraphLayout));

                UpdatePlot(true);
            }
        }

        /// <summary>
        /// Has no setter, so Load and Unload raise its change notification by name. It is false
        /// both before Events exists and when Events is empty.
        /// </summary>
        public bool AnyEvents
        {
            get
            {
                if (Events == null)
                    return false;

                return Events.Count > 0;
            }
        }

        /// <summary>
        /// The four display options below default to on. Each change redraws through
        /// UpdatePlot(false), which passes them straight to GraphControlViewModel.Update.
        /// </summary>
        private bool _showEvents = true;

        public bool ShowEvents
        {
            get => _showEvents;
            set
            {
                if (value == _showEvents)
                    return;

                _showEvents = value;

                UpdatePlot(false);
            }
        }

        private bool _showNotes = true;

        public bool ShowNotes
        {
            get => _showNotes;
            set
            {
                if (value == _showNotes)
                    return;

                _showNotes = value;

                UpdatePlot(false);
            }
        }

        private bool _showLegend = true;

        public bool ShowLegend
        {
            get => _showLegend;
            set
            {
                if (value == _showLegend)
                    return;

                _showLegend = value;

                UpdatePlot(false);
            }
        }

        private bool _useStepPlot = true;

        public bool UseStepPlot
        {
            get => _useStepPlot;
            set
            {
                if (value == _useStepPlot)
                    return;

                _useStepPlot = value;

                UpdatePlot(false);
            }
        }

        /// <summary>
        /// Off by default. Toggling it starts or stops the timer, which then raises
        /// DynamicSyncEvent every 30 seconds.
        /// </summary>
        private bool _dynamicSync = false;

        public bool DynamicSync
        {
            get => _dynamicSync;
            set
            {
                if (value == _dynamicSync)
                    return;

                _dynamicSync = value;

                // The timer is created at the end of the constructor, so this setter relies on
                // construction having finished.
                _dynamicSyncTimer.Enabled = value;
            }
        }

        /// <summary>
        /// _alignToEvent and the before/after values feed the EventAlignmentInfo built in
        /// UpdatePlot. The averaging and clip fields remember the last accepted dialog values, so
        /// the next dialog opens with them.
        /// </summary>
        private bool _alignToEvent;
        private TimeSpan _averagingInterval;
        private TimeSpan _alignmentStart;
        private bool _alignIntervals;
        private double _clipUpper;
        private double _clipLower;
        private int _timeBeforeEvent;
        private int _timeAfterEvent;

        public bool AlignToEvent
        {
            get => _alignToEvent;
            set
            {
                if (value == _alignToEvent)
                    return;

                _alignToEvent = value;

                UpdatePlot(true);
            }
        }

        /// <summary>
        /// Defaults to 60, and TimeAfterEvent to 360, from the constructor. A change redraws only
        /// while aligned to an event, because UpdatePlot reads these values only in that case.
        /// </summary>
        public int TimeBeforeEvent
        {
            get => _timeBeforeEvent;
            set
            {
                if (value == _timeBeforeEvent)
                    return;

                _timeBeforeEvent = value;

                if (_alignToEvent)
                {
                    UpdatePlot(true);
                }
            }
        }

        public int TimeAfterEvent
        {
            get => _timeAfterEvent;
            set
            {
                if (value == _timeAfterEvent)
                    return;

                _timeAfterEvent = value;

                if (_alignToEvent)
                {
                    UpdatePlot(true);
                }
            }
        }

        /// <summary>
        /// Exposes the items of a MenuItem created in the constructor. Plot adds one entry per
        /// graph window, and GraphWindowClosedEventHandler removes it.
        /// </summary>
        public ItemCollection GraphMenuItems
        {
            get
            {
                return _graphMenuItem.Items;
            }
        }

        public GraphControlViewModel MyGraphControlViewModel { get; set; }

        /// <summary>
        /// Both autoscale commands are forwarded from MyGraphControlViewModel, so they depend on
        /// the constructor having assigned it.
        /// </summary>
        public ICommand AutoscaleAllCommand
        {
            get { return MyGraphControlViewModel.AutoScaleAllCommand; }
        }

        public ICommand AutoscaleCurrentCommand
        {
            get { return MyGraphControlViewModel.AutoScaleCurrentCommand; }
        }
        #endregion

        #endregion

        #region Private

        /// <summary>
        /// Chosen in Load from the experiment's stored zone id or the local zone, and passed to
        /// every SubjectViewModel built for that file.
        /// </summary>
        private TimeZoneInfo _experimentTimeZoneInfo;
        /// <summary>
        /// True only while select-all or deselect-all loops over subjects. It makes
        /// UpdateOnSelectionChanged skip the redraw each single change would cause.
        /// </summary>
        private bool _ignoreSelectionChanges;

        // From the docs: If the Enabled property is set to true and the AutoReset property is set to true, the Elapsed event is raised intermittently at interval Interval. If AutoReset is set to false, the Elapsed event is raised only once, the first time the interval has elapsed after Enabled is set to true.
        private Timer _dynamicSyncTimer;
        /// <summary>
        /// 30000 ms gives one sync every 30 seconds while DynamicSync is on.
        /// </summary>
        private const int DynamicSyncInterval = 30000;   // In milliseconds

        #region Commands

        /// <summary>
        /// Backing fields for the commands. Each getter builds its RelayCommand on the first read
        /// and returns the cached instance afterwards.
        /// </summary>
        private RelayCommand _loadCommand;
        private RelayCommand _closeCommand;
        private RelayCommand _syncCommand;
        private RelayCommand _exportCommand;
        private RelayCommand _exportPivotCommand;
        private RelayCommand _plotCommand;
        private RelayCommand _averageCommand;
        private RelayCommand _clipCommand;
        private RelayCommand _selectAllSubjectsCommand;
        private RelayCommand _deselectAllSubjectsCommand;

        #endregion

        /// <summary>
        /// Open graph windows. Plot adds entries here, and a window's Closed event removes them.
        /// </summary>
        private List<GraphWindow> _graphWindows;
        /// <summary>
        /// Numbers graph window titles and only ever increases, so closing "Graph Window 2" does
        /// not let a later window reuse 2.
        /// </summary>
        private int _graphWindowCounter = 1;
        private RecentFileList _recentFileList;
        private MenuItem _graphMenuItem;
        private MainWindow _mainWindow;

        #endregion

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Order matters here: collections, defaults and MyGraphControlViewModel are set up before
        /// any Load. Load calls Unload, which clears those collections and resets the graph model.
        /// </summary>
        public ExperimentViewModel(RecentFileList recentFileList, MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
            GarrezoLogger.Info("ExperimentViewModel constructor");
            _recentFileList = recentFileList;
            // Picking a recent file calls Load(string) directly, bypassing the open dialog and its
            // message-box error handlers.
            _recentFileList.MenuClick += (s, e) =>
            {
                Load(e.Filepath);
            };
            _graphMenuItem = new MenuItem();
            _graphWindows = new List<GraphWindow>();
            _averagingInterval = TimeSpan.FromHours(1);
            _alignIntervals = true;
            _clipUpper = double.MaxValue;
            _clipLower = double.MinValue;
            _timeBeforeEvent = 60;
            _timeAfterEvent = 360;
            _ignoreSelectionChanges = false;
            // FilteredSubjects is still null at this point, so this only stores the single-space
            // filter.
            SubjectFilter = " ";
            AllParameters = new ObservableCollection<ParameterTypeInfo>();
            ParameterTreeView = new ObservableCollection<ParameterTreeViewModel>();
            Events = new ObservableCollection<EventTypeInfo>();

            MyGraphControlViewModel = new GraphControlViewModel(this) { GraphLayout = GraphLayoutType.ArrangeBySubject };

            MyGraphControlViewModel.AssignHotKeys(_mainWindow);

            try
            {

                // A file requested at startup takes priority over the recent list. Otherwise the
                // first recent entry, if non-null, is opened.
                if (ApplicationStartupInformation.RequestedExperiment != null)
                {
                    if (!File.Exists(ApplicationStartupInformation.RequestedExperiment))
                    {
                        MessageBox.Show($"Unable to load {ApplicationStartupInformation.RequestedExperiment}", "Garrezo Parameter Viewer");
                    }
                    else
                    {
                        Load(ApplicationStartupInformation.RequestedExperiment);
                    }
                }
                else if (_recentFileList.RecentFiles.Any())
                {
                    var firstFile = _recentFileList.RecentFiles[0];
                    if (firstFile != null)
                    {
                        Load(firstFile);
                    }
                }
            }
            catch (SQLiteException e)
            {
                GarrezoLogger.InfoFormat("ExperimentViewModel() caught exception {0}", e.Message);
            }

            // Created after the startup load and left disabled until DynamicSync is set. A
            // System.Timers.Timer defaults to AutoReset true, so Elapsed keeps repeating.
            _dynamicSyncTimer = new Timer(DynamicSyncInterval);
            _dynamicSyncTimer.Elapsed += DynamicSyncEvent;
        }

        #endregion

        #region Methods

        public void OnClosing()
        {
            // Iterates a copy because each Close raises Closed, and that handler removes the
            // window from _graphWindows. Enumerating the live list while it shrinks would throw.
            foreach (var graphWindow in _graphWindows.ToList())
            {
                graphWindow.Close();
            }

            // Stops and releases the timer so that no DynamicSyncEvent runs after the windows are
            // gone.
            _dynamicSyncTimer.Enabled = false;
            _dynamicSyncTimer.Close();
        }

        private void UpdatePlot(bool forceRedraw = false)
        {
            GarrezoLogger.InfoFormat("UpdatePlot(forceRedraw = {0})", forceRedraw ? "true" : "false");

            // With no file loaded there is nothing to select, so no update is sent.
            if (Subjects == null)
                return;

            // Get the selected subjects.
            GraphSelections selectedItems = new GraphSelections();
            foreach (var subject in Subjects)
            {
                if (subject.IsSelected)
                {
                    selectedItems.Subjects.Add(subject.Name);
                }
            }

            // Get the selected parameters.
            foreach (var parameter in AllParameters)
            {
                if (parameter.IsSelected)
                {
                    selectedItems.ParameterTypes.Add(parameter);
                }
            }

            // Now we have everything - update the graph.
            MyGraphControlViewModel.GraphLayout = GraphLayout;
            // A null alignment leaves the graph on normal time. When aligned, it carries the
            // chosen event type and the before/after values.
            EventAlignmentInfo eventAlignment = null;
            if (_alignToEvent)
            {
                eventAlignment = new EventAlignmentInfo();
                eventAlignment.SelectedEventType = SelectedEventType;
                eventAlignment.TimeBeforeEvent = TimeBeforeEvent;
                eventAlignment.TimeAfterEvent = TimeAfterEvent;
            }

            App.PromptLimitLoading = true;
            MyGraphControlViewModel.Update(selectedItems, eventAlignment, ShowEvents, ShowNotes, ShowLegend, UseStepPlot);
        }

        /// <summary>
        /// Subscribes to every PropertyChanged of each subject and parameter type, not just
        /// IsSelected, so any property change on them triggers a redraw. Load calls this once, on
        /// the freshly built objects.
        /// </summary>
        private void BindToSelectionChanged()
        {
            foreach (var subject in Subjects)
            {
                subject.PropertyChanged += (o, e) =>
                {
                    UpdateOnSelectionChanged(o);
                };
            }

            foreach (var parameter in AllParameters)
            {
                parameter.PropertyChanged += (o, e) =>
                {
                    UpdateOnSelectionChanged(o);
                };
            }
        }

        private void UpdateOnSelectionChanged(object o)
        {
            // Ignores the sender and redraws with forceRedraw false, unless a bulk selection is in
            // progress.
            if (_ignoreSelectionChanges)
                return;
            UpdatePlot();
        }

        /// <summary>
        /// Merges the subject's event types into Events, skipping any that Contains already finds,
        /// so repeated syncs do not add duplicates.
        /// </summary>
        private void GetEventTypes(SubjectViewModel subject)
        {
            // Get the event types from the subject
            var subjectEventTypes = subject.GetEventTypes();
            foreach (var eventType in subjectEventTypes)
            {
                // Add eventType to the events if it's not there already.
                if (!Events.Contains(eventType))
                {
                    Events.Add(eventType);
                }
            }
        }

        /// <summary>
        /// Clears fields directly instead of through their setters, so resetting AlignToEvent or
        /// the filter does not call UpdatePlot while the lists are torn down. The notifications are
        /// then raised afterwards in one batch.
        /// </summary>
        private void Unload()
        {
            // Forget about the current file.
            _experimentFileName = string.Empty;
            _currentSubject = null;
            _experimentTimeZoneInfo = null;
            _alignToEvent = false;

            // Unload subject and parameter lists.
            Subjects = null;
            FilteredSubjects = null;
            AllParameters.Clear();
            ParameterTreeView.Clear();
            Events.Clear();

            // Remove all data series from the graph control.
            MyGraphControlViewModel.Reset(true);

            // Prompt the UI to update.
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(FileName));
            OnPropertyChanged(nameof(Subjects));
            OnPropertyChanged(nameof(FilteredSubjects));
            OnPropertyChanged(nameof(AllParameters));
            OnPropertyChanged(nameof(ParameterTreeView));
            OnPropertyChanged(nameof(Events));
            OnPropertyChanged(nameof(CurrentSubjectParameters));
            OnPropertyChanged("AnyEvents");
            OnPropertyChanged(nameof(AlignToEvent));

            // With FilteredSubjects now null, this only resets the stored filter to a single
            // space, priming the empty-string assignment at the end of the next Load.
            SubjectFilter = " ";
        }

        /// <summary>
        /// Raised by the System.Timers timer every 30 s while DynamicSync is on. It runs off the UI
        /// thread, so the subject sync runs through the application Dispatcher and the graph
        /// refresh is queued to it rather than called directly.
        /// </summary>
        private void DynamicSyncEvent(object sender, ElapsedEventArgs args)
        {
            // Invoke blocks the timer thread until the subject syncs finish on the UI thread, so
            // the refresh below is only queued after them.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (Subjects == null)
                    return;

                foreach (var subject in Subjects)
                {
                    // Passes false here, where the manual Sync passes true.
                    subject.Sync(false);
                    GetEventTypes(subject);
                }
            }));

            // The Syncs would have happened in the background.  This requires our graph window to call back into the
            // Dispatcher to refresh itself - so queue that up to happen in a few milli-seconds.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshAllGraphs();
            }));
        }

        /// <summary>
        /// Each new type gets the same redraw handler as the loaded types, is added to
        /// AllParameters, and becomes a leaf of the tree branch whose Name equals its
        /// AlgorithmLabel. Branches are named by ChannelLabel, so a type with no matching branch
        /// appears only in the flat list.
        /// </summary>
        private void AddComputedParameters(List<ParameterTypeInfo> newParameters)
        {
            foreach (var newParameter in newParameters)
            {
                // To keep graph up-to-date, track any changes to any parameter's IsSelected property
                newParameter.PropertyChanged += (o, e) =>
                {
                    UpdateOnSelectionChanged(o);
                };
                AllParameters.Add(newParameter);

                // If this parameter belongs to an already existing branch of the ParameterTreeView, add a new leaf
                foreach (ParameterTreeViewModel existingBranch in ParameterTreeView)
                {
                    if (existingBranch.Name == newParameter.AlgorithmLabel)
                    {
                        // Appending through the ListCollectionView's AddNewItem and CommitNew adds
                        // the leaf to the branch's list and its view together.
                        existingBranch.Children.AddNewItem(newParameter);
                        existingBranch.Children.CommitNew();
                    }
                }
            }

            // Sort and notify changes.
            AllParameters = new ObservableCollection<ParameterTypeInfo>(AllParameters.OrderBy(p => p.DisplayName));
            OnPropertyChanged(nameof(AllParameters));
            OnPropertyChanged(nameof(ParameterTreeView));
        }

        private void RefreshAllGraphs()
        {
            // Refresh main graph
            MyGraphControlViewModel.Refresh();

            // Refresh any graph windows that were open when the sync events occurred
            foreach (var graphWindow in _graphWindows)
            {
                (graphWindow.DataContext as GraphWindowViewModel)?.Refresh();
            }
        }

        #endregion

        #region Commands

        #region LoadCommand

        public ICommand LoadCommand
        {
            get
            {
                if (_loadCommand != null)
                {
                    return _loadCommand;
                }

                // CanLoad is constant true, so the command is always enabled.
                _loadCommand = new RelayCommand(param => Load(), param => CanLoad);

                return _loadCommand;
            }
        }

        private bool CanLoad => true;

        /// <summary>
        /// Shows the open dialog filtered to *.DravadexExp. The inner handler reports a load error and
        /// rethrows it, and the outer handler then shows its own message.
        /// </summary>
        private void Load()
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.DefaultExt = ".DravadexExp";

                var filterString = string.Format("Garrezo Experiment Files (*{0})|*{0}", ".DravadexExp");
                dlg.Filter = filterString;

                // ShowDialog returns null or false when the dialog is cancelled, and only true
                // goes on to load.
                bool? result = dlg.ShowDialog();

                if (result == true)
                {
                    try
                    {
                        Load(dlg.FileName);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message, "Garrezo Parameter Viewer");
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error selecting experiment: " + e.Message, "Garrezo Parameter Viewer");
            }
        }

        /// <summary>
        /// Unload runs first, so even a failed load leaves the view model emptied. The method then
        /// checks the file, reads the experiment info and time zone, and builds a SubjectViewModel
        /// per subject. From the kept subjects it derives the parameter types, event types and
        /// channel tree, and only then binds the selection handlers and notifies the UI.
        /// </summary>
        public void Load(string experimentFileName)
        {
            Unload();

            // Get and save the name of the new file
            _experimentFileName = experimentFileName;
            // A missing file is also dropped from the recent list so that it is not offered again.
            if (!File.Exists(experimentFileName))
            {
                // This really should never happen because the experimentFileName passed to Load() is either from a drag-n-drop, an
                // open file select dialog, or the Recent Files dialog from which the file was passed in from the recent files menu.
                // In the second and third case, the files are selected from an open file selection dialog which guarantees that the
                // files exist.
                _experimentFileName = null;
                OnPropertyChanged(nameof(Title));
                MessageBox.Show($"Experiment file {experimentFileName} does not exist.", "Garrezo Parameter Viewer");
                _recentFileList.RemoveFile(experimentFileName);
                return;
            }
           
            var experimentInfo = P6DatabaseExtractor.GetImportExperimentInfo(_experimentFileName);
            if (experimentInfo == null)
            {
                // Thrown to the caller. The dialog-driven Load shows this message, while the
                // constructor catches only SQLiteException.
                throw new Exception("unable to get experiment information");
            }

            var timezonewarning = false;
            // A null or empty zone id falls back to the machine's local zone and sets a warning
            // shown after the subjects load. A non-empty id the system doesn't know makes
            // FindSystemTimeZoneById throw.
            if (string.IsNullOrEmpty(experimentInfo.TimeZone))
            {
                // Use local timezone
                timezonewarning = true;
                _experimentTimeZoneInfo = TimeZoneInfo.Local;
            }
            else
            {
                _experimentTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(experimentInfo.TimeZone);
            }

            Subjects = new ObservableCollection<SubjectViewModel>();
            FilteredSubjects = new ObservableCollection<SubjectViewModel>();
            // Get the subject names in the selected experiment.
            GarrezoLogger.Info("Getting subject list...");
            var experimentSubjects = P6DatabaseExtractor.GetImportSubjects(_experimentFileName);
            // Returns with Subjects and FilteredSubjects empty but non-null and no handlers bound.
            // The file is not added to the recent list.
            if (!experimentSubjects.Any())
            {
                MessageBox.Show("No subjects found.", "Garrezo Parameter Viewer");
                _experimentFileName = null;
                return;
            }

            var cantparse = new List<string>();

            foreach (var subject in experimentSubjects)
            {
                try
                {
                    var subjectViewModel = new SubjectViewModel(_experimentFileName, subject, _experimentTimeZoneInfo);
                    // Subjects with no parameters are skipped without a message. Subjects whose
                    // view model throws are collected by name for one combined message.
                    if (subjectViewModel.Parameters.Count == 0)
                    {
                        continue;
                    }
                    else
                    {
                        Subjects.Add(subjectViewModel);
                    }
                }
                catch (Exception e)
                {
                    cantparse.Add(subject.Name);
                    GarrezoLogger.ErrorFormat("Unable to create SubjectViewModel: {0}", e.Message);
                }
            }

            // When every subject was skipped or failed, the file name is cleared but the method
            // carries on with empty collections. Title reverts to the bare name and the file stays
            // out of the recent list.
            if (!Subjects.Any())
            {
                MessageBox.Show("No parameters found.", "Garrezo Parameter Viewer");
                _experimentFileName = null;
            }
            else
            {
                if (timezonewarning)
                {
                    MessageBox.Show("Timezone not defined for this experiment.  Using local timezone.", "Garrezo Parameter Viewer");
                }

                if (cantparse.Any())
                {
                    var c = "Unable to load parameters for the following subject(s):";
                    foreach (var s in cantparse)
                    {
                        c += $"\n{s}";
                    }
                    MessageBox.Show(c, "Garrezo Parameter Viewer");
                }

                // Sorting creates a new collection. FilteredSubjects is filled from this sorted
                // one by the SubjectFilter assignment at the end.
                Subjects = new ObservableCollection<SubjectViewModel>(Subjects.OrderBy(s => s.Name));
            }

            // Get list of parameters.
            foreach (SubjectViewModel subject in Subjects)
            {
                // Get the parameters
                foreach (ParameterViewModel parameter in subject.Parameters)
                {
                    // Contains removes duplicates by ParameterTypeInfo equality, so subjects
                    // sharing a type contribute it once.
                    if (!AllParameters.Contains(parameter.TypeInfo))
                    {
                        AllParameters.Add(parameter.TypeInfo);
                    }
                }
                GetEventTypes(subject);
            }

            // Indicate which event type the events collection would have already triggered in the UI
            if (Events.Any())
            {
                // Goes through the setter, but AlignToEvent is false after Unload, so this does
                // not redraw.
                SelectedEventType = Events[0];
            }

            // Order the parameter list alphabetically.
            AllParameters = new ObservableCollection<ParameterTypeInfo>(AllParameters.OrderBy(p => p.DisplayName));

            // Add Topic Tree View
            // List of Dictionaries
            var channels = new Dictionary<string, List<ParameterTypeInfo>>();

            foreach (var pt in AllParameters)
            {
                // AllParameters is already sorted, so each channel's list keeps DisplayName order.
                // For example, Activity(B), Heart(A) and Temp(B) give branch B holding Activity
                // and Temp, and branch A holding Heart.
                if (!channels.ContainsKey(pt.ChannelLabel))
                {
                    var newList = new List<ParameterTypeInfo>();
                    channels.Add(pt.ChannelLabel, newList);
                }

                channels[pt.ChannelLabel].Add(pt);
            }

            foreach (var kvp in channels)
            {
                ParameterTreeViewModel ptvm = new ParameterTreeViewModel();
                // Wrapping the list in a ListCollectionView lets AddComputedParameters append
                // leaves to the branch later.
                ptvm.Children = new ListCollectionView(kvp.Value);
                ptvm.Name = kvp.Key;

                ParameterTreeView.Add(ptvm);
            }

            // Add the recently loaded files
            if (_experimentFileName != null)
            {
                // _experimentFileName is null here when no subject had parameters, so only files
                // with content enter the recent list.
                _recentFileList.InsertFile(_experimentFileName);
            }
            // Bound only after all subjects and parameter types exist, so building the lists above
            // causes no redraws.
            BindToSelectionChanged();

            // Update GUI.
            SubjectFilter = "";
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(FileName));
            OnPropertyChanged(nameof(Subjects));
            OnPropertyChanged(nameof(AllParameters));
            OnPropertyChanged(nameof(ParameterTreeView));
            OnPropertyChanged(nameof(SelectedEventType));
            OnPropertyChanged("AnyEvents");
        }

        #endregion

        #region CloseCommand

        public ICommand CloseCommand
        {
            get
            {
                if (_closeCommand != null)
                {
                    return _closeCommand;
                }

                _closeCommand = new RelayCommand(param => Close(), param => CanClose);

                return _closeCommand;
            }
        }

        private static bool CanClose => true;

        private static void Close()
        {
            // Shuts the whole application down; it does not close just the experiment file.
            Application.Current.Shutdown();
        }

        #endregion

        #region SyncCommand (aka Refresh)

        public ICommand SyncCommand
        {
            get
            {
                if (_syncCommand != null)
                {
                    return _syncCommand;
                }

                _syncCommand = new RelayCommand(
                    param => Sync(),
                    param => CanSync);

                return _syncCommand;
            }
        }

        /// <summary>
        /// With Subjects null, the lifted comparison 0 &lt; null is false, so the command is
        /// disabled. With one or more subjects it is enabled.
        /// </summary>
        private bool CanSync => 0 < Subjects?.Count;

        private void Sync()
        {
            // Relies on CanSync having ensured Subjects is non-null. It runs on the calling
            // thread, so the graphs refresh directly after the syncs rather than through the
            // Dispatcher.
            foreach (var subject in Subjects)
            {
                subject.Sync(true);
                GetEventTypes(subject);
            }
            RefreshAllGraphs();
        }

        #endregion

        #region ExportCommand

        public ICommand ExportCommand
        {
            get
            {
                if (_exportCommand != null)
                {
                    return _exportCommand;
                }

                // Export and pivot export share CanPlot, so both need at least one selected
                // subject and one selected parameter type.
                _exportCommand = new RelayCommand(
                    param => Export(),
                    param => CanPlot);

                return _exportCommand;
            }
        }

        private void Export()
        {
            Exporter.Export(this);
        }

        #endregion

        #region ExportPivotCommand

        public ICommand ExportPivotCommand
        {
            get
            {
                if (_exportPivotCommand != null)
                {
                    return _exportPivotCommand;
                }

                _exportPivotCommand = new RelayCommand(
                    param => ExportPivot(),
                    param => CanPlot);

                return _exportPivotCommand;
            }
        }

        private void ExportPivot()
        {
            Exporter.ExportPivot(this, true);
        }

        #endregion

        #region PlotCommand

        public ICommand PlotCommand
        {
            get
            {
                if (_plotCommand != null)
                {
                    return _plotCommand;
                }

                _plotCommand = new RelayCommand(
                    param => Plot(),
                    param => CanPlot);

                return _plotCommand;
            }
        }

        /// <summary>
        /// True only if at least one subject and at least one parameter type are selected. Each
        /// loop stops at its first hit.
        /// </summary>
        private bool CanPlot
        {
            get
            {
                if (Subjects == null)
                    return false;

                bool someItemSelected = false;
                foreach (SubjectViewModel subject in Subjects)
                {
                    if (subject.IsSelected)
                    {
                        someItemSelected = true;
                        break;
                    }
                }

                if (!someItemSelected)
                {
                    return false;
                }

                someItemSelected = false;
                foreach (ParameterTypeInfo parameter in AllParameters)
                {
                    if (parameter.IsSelected)
                    {
                        someItemSelected = true;
                        break;
                    }
                }

                return someItemSelected;
            }
        }

        private void Plot()
        {
            try
            {
                // Create window.
                String title = String.Format("Graph Window {0}", _graphWindowCounter);
                // Incremented before the window is built, so a failure below still uses up that
                // number.
                _graphWindowCounter++;

                GraphWindow window = new GraphWindow();

                // Each window gets its own GraphControlViewModel from CreateClone, wrapped with
                // the window and title in a GraphWindowViewModel.
                GraphControlViewModel clonedGraphControlViewModel = MyGraphControlViewModel.CreateClone();

                GraphWindowViewModel graphWindowViewModel = new GraphWindowViewModel(window, title, clonedGraphControlViewModel);

                window.DataContext = graphWindowViewModel;
                // Hooking Closed is what later removes the window from _graphWindows and its menu
                // entry.
                window.Closed += GraphWindowClosedEventHandler;
                window.Show();
                graphWindowViewModel.Refresh();
                _graphWindows.Add(window);

                // Add the window to "window" menu, so we can bring it up easily later.
                MenuItem graphMenu = new MenuItem();
                graphMenu.Header = title;
                graphMenu.Command = new RelayCommand(param => ShowGraph(window), param => CanShowGraph);
                // CommandParameter holds the window so GraphWindowClosedEventHandler can find this
                // entry by equality.
                graphMenu.CommandParameter = window;
                _graphMenuItem.Items.Add(graphMenu);

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Garrezo Parameter Viewer");
            }
        }

        #endregion

        #region AverageCommand (moving average)

        public ICommand AverageCommand
        {
            get
            {
                if (_averageCommand != null)
                {
                    return _averageCommand;
                }

                _averageCommand = new RelayCommand(param => Average(), param => CanAverage);

                return _averageCommand;
            }
        }

        /// <summary>
        /// Same test as CanPlot: a loaded file with at least one selected subject and one selected
        /// parameter type.
        /// </summary>
        private bool CanAverage
        {
            get
            {
                IEnumerable<SubjectViewModel> selectedSubjects = Subjects?.Where(s => s.IsSelected);
                if (selectedSubjects == null || !selectedSubjects.Any())
                    return false;

                return AllParameters.Where(p => p.IsSelected).Any();
            }
        }

        private void Average()
        {
            // The dialog opens with the last accepted interval, alignment flag and start. These
            // default to one hour, true and TimeSpan zero.
            MovingAverageDialog dialog = new MovingAverageDialog()
            {
                AveragingInterval = _averagingInterval,
                AlignIntervals = _alignIntervals,
                AlignmentStart = _alignmentStart,
                Owner = _mainWindow
            };

            var dialogResult = dialog.ShowDialog();
            // Cancelling or closing the dialog returns here, before any setting is stored or
            // parameter created.
            if (!dialogResult.HasValue)
                return;
            if (dialogResult.Value == false)
                return;

            _averagingInterval = dialog.AveragingInterval;
            _alignIntervals = dialog.AlignIntervals;
            _alignmentStart = dialog.AlignmentStart;

            // Get selected parameter types
            IEnumerable<ParameterTypeInfo> selectedParameters = AllParameters.Where(p => p.IsSelected);
            List<ParameterTypeInfo> newParameters = new List<ParameterTypeInfo>();

            // Create moving average parameter for each selected parameter
            foreach (var selectedParameter in selectedParameters)
            {
                // Add Analyzed Type with a ParameterTypeInfo 
                ParameterTypeInfo newParameter = MovingAverage.CreateMovingAverage(selectedParameter, Subjects, _averagingInterval, _alignIntervals, _alignmentStart);
                newParameters.Add(newParameter);
            }

            AddComputedParameters(newParameters);
        }

        #endregion

        #region ClipCommand

        public ICommand ClipCommand
        {
            get
            {
                if (_clipCommand != null)
                {
                    return _clipCommand;
                }

                _clipCommand = new RelayCommand(param => Clip(), param => CanClip);

                return _clipCommand;
            }
        }

        private bool CanClip
        {
            get
            {
                IEnumerable<SubjectViewModel> selectedSubjects = Subjects?.Where(s => s.IsSelected);
                if (selectedSubjects == null || !selectedSubjects.Any())
                    return false;

                return AllParameters.Where(p => p.IsSelected).Any();
            }
        }

        private void Clip()
        {
            // The limits start at double.MaxValue and double.MinValue, and only values from an
            // accepted dialog replace them.
            ClipDialog dialog = new ClipDialog()
            {
                UpperLimit = _clipUpper,
                LowerLimit = _clipLower,
                Owner = _mainWindow
            };

            var dialogResult = dialog.ShowDialog();
            if (!dialogResult.HasValue)
                return;
            if (dialogResult.Value == false)
                return;

            _clipLower = dialog.LowerLimit;
            _clipUpper = dialog.UpperLimit;

            // Get selected parameter types
            IEnumerable<ParameterTypeInfo> selectedParameters = AllParameters.Where(p => p.IsSelected);
            List<ParameterTypeInfo> newParameters = new List<ParameterTypeInfo>();

            // Create clipped parameter for each selected parameter
            foreach (var selectedParameter in selectedParameters)
            {
                // Add Analyzed Type with a ParameterTypeInfo 
                ParameterTypeInfo newParameter = Garrezo.ParameterViewer.Clip.CreateClip(selectedParameter, Subjects, _clipUpper, _clipLower);
                newParameters.Add(newParameter);
            }

            AddComputedParameters(newParameters);
        }

        #endregion

        #region SelectAllSubjects

        public ICommand SelectAllSubjectsCommand
        {
            get
            {
                if (_selectAllSubjectsCommand != null)
                {
                    return _selectAllSubjectsCommand;
                }

                _selectAllSubjectsCommand = new RelayCommand(
                    param => SelectAllSubjects(),
                    param => CanSelectAllSubjects);

                return _selectAllSubjectsCommand;
            }
        }

        private bool CanSelectAllSubjects
        {
            get
            {
                if (Subjects == null)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Acts on FilteredSubjects only, so subjects hidden by the filter keep their state. For
        /// example, 30 visible subjects exceed the limit of 25 and need a Yes first.
        /// </summary>
        private void SelectAllSubjects()
        {
            if (FilteredSubjects.Count > SelectedSubjectLimit && MessageBox.Show("A large number of subjects will be selected, and may take a few moments to process.  Continue?", "Garrezo Parameter Viewer", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;

            // Suppresses the redraw each IsSelected change would trigger, then draws once with all
            // the new selections.
            _ignoreSelectionChanges = true;
            foreach (var subject in FilteredSubjects)
            {
                subject.IsSelected = true;
            }

            _ignoreSelectionChanges = false;
            UpdatePlot(true);
            OnPropertyChanged(nameof(Subjects));
            OnPropertyChanged(nameof(FilteredSubjects));
        }

        #endregion

        #region DeselectAllSubjects

        public ICommand DeselectAllSubjectsCommand
        {
            get
            {
                if (_deselectAllSubjectsCommand != null)
                {
                    return _deselectAllSubjectsCommand;
                }

                _deselectAllSubjectsCommand = new RelayCommand(
                    param => DeselectAllSubjects(),
                    param => CanDeselectAllSubjects);

                return _deselectAllSubjectsCommand;
            }
        }

        private bool CanDeselectAllSubjects => Subjects != null;

        private void DeselectAllSubjects()
        {
            // Same pattern as SelectAllSubjects but without a prompt. FilteredSubjects is non-null
            // whenever Subjects is, which CanDeselectAllSubjects checks.
            _ignoreSelectionChanges = true;
            foreach (var subject in FilteredSubjects)
            {
                subject.IsSelected = false;
            }

            _ignoreSelectionChanges = false;
            UpdatePlot(true);
            OnPropertyChanged(nameof(Subjects));
            OnPropertyChanged(nameof(FilteredSubjects));
        }

        #endregion

        #region ShowGraph

        private bool CanShowGraph => true;

        private void ShowGraph(object parameter)
        {
            // A parameter that is not a GraphWindow is ignored. Activate brings an existing window
            // to the front.
            var window = parameter as GraphWindow;
            window?.Activate();
        }

        #endregion

        #region GraphWindowClosedEventHandler

        /// <summary>
        /// Public because Plot subscribes it to each window's Closed event. It removes the window
        /// from the list, then finds the menu entry whose CommandParameter equals the window and
        /// removes it; with no match it simply stops.
        /// </summary>
        public void GraphWindowClosedEventHandler(object sender, EventArgs e)
        {
            var graphWindow = sender as GraphWindow;
            if (graphWindow == null)
                return;

            _graphWindows.Remove(graphWindow);

            MenuItem graphMenu = null;
            foreach (var item in _graphMenuItem.Items)
            {
                var menu = item as MenuItem;
                if (menu == null)
                    continue;

                if (!Equals(menu.CommandParameter, graphWindow))
                    continue;

                graphMenu = menu;
                break;
            }

            if (graphMenu == null)
                return;

            // It's expected that this window is in the GraphMenu
            _graphMenuItem.Items.Remove(graphMenu);
        }

        #endregion
    }

    #endregion
}
