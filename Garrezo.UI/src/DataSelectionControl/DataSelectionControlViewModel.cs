using System;
using System.Windows;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System.Text;
using System.Windows.Data;
using System.Collections.ObjectModel;
using System.Collections;
using Garrezo.Objects;

namespace Garrezo.UI.DataSelectionControl
{
    internal class DataSelectionControlViewModel : NotifyPropertyChangedViewModel, IRequestClose, IFireRequestClose
    {
        /// <summary>
        /// Earliest and latest segment times over every scanned segment, in UTC; ResetDates clamps
        /// them to the review cut-off and converts them into the default selection range.
        /// </summary>
        private readonly DateTime _studyMinUtc;
        private readonly DateTime _studyMaxUtc;
        /// <summary>
        /// Zone used for every conversion between the local times shown in the pickers and the UTC
        /// times stored on the definition.
        /// </summary>
        private readonly TimeZoneInfo _experimentTimeZoneInfo;

        // when true, will not recalculate the selected segment list
        private bool _suspendEvents;

        // when true, will not recalculate the selected segment list
        private bool _updateInProgress;

        /// <summary>
        /// Selected range as wall-clock time in the experiment's zone. The property setters clamp
        /// these and truncate them to whole seconds, while ResetDates and a loaded definition write
        /// the fields directly and bypass those checks.
        /// </summary>
        private DateTime _selectedStartTimeLocal;
        private DateTime _selectedEndTimeLocal;

        /// <summary>
        /// _currentDefinition is the live definition, mutated in place by UpdateCurrentDefinition
        /// and the Use* setters. _lastUpdateDefinition is a separate instance built from it after
        /// each computation and compared with Equals to skip recomputing an unchanged rule.
        /// </summary>
        private DefinitionModel _currentDefinition;
        private DefinitionModel _lastUpdateDefinition;

        /// <summary>
        /// Holds the clipped segments of the latest computation and answers the size, sample-rate,
        /// parser-segment and any-selected queries used by validation and the bound flags.
        /// </summary>
        private readonly ChannelSegmentSelectionTracker _channelSegmentSelectionTracker;

        // limit it to 3GB by default
        private const int DefaultMaxLoadSizeInMb = 3 * 1024; // MB

        /// <summary>
        /// Backing value for UseDateTime, kept apart from the definition type: UseTime and
        /// UseDuration set it true, while UseEntireExperiment and UseParserSegments clear it.
        /// </summary>
        private bool _useDateTime;

        private bool _selectEndTime;
        private bool _selectEndDuration;

        /// <summary>
        /// Starts empty, which IsValid reads as valid; any non-empty text keeps the OK path from
        /// closing the dialog.
        /// </summary>
        private string _dataLimitationMessage = string.Empty;
        /// <summary>
        /// Order matters here. Definitions come first because CurrentDefinition backs most
        /// properties. The segment indexes and subject groups must exist before DisplayableDuration
        /// triggers the first segment computation. Selection handlers are attached last, so
        /// building the trees triggers no recomputation through them.
        /// </summary>
        public DataSelectionControlViewModel(IMainUIState mainUIState)
        {
            MainUIState = mainUIState;
            _suspendEvents = false;
            _updateInProgress = false;

            // dialog buttons
            OkCommand = new DelegateCommand(Ok);
            CancelCommand = new DelegateCommand(Cancel);

            //channel filter button on/off
            SelectEntireExperiment = true;

            RealMin = " ";
            RealMax = " ";

            InitializeDefinitions();

            _channelSegmentSelectionTracker = new ChannelSegmentSelectionTracker();

            // Throws when the scan finds nothing, and FindSystemTimeZoneById below throws when the
            // stored zone ID is unknown to the system, so construction only completes with data
            // and a zone.
            List<ChannelSegment> allSegments = SegmentDataProvider.ScanWaveformData(Experiment.CurrExperiment).ToList();

            // if there is no data to load, fall over spectacularly
            if (!allSegments.Any())
            {
                throw new Exception("No data found in the experiment directory.");
            }

            if (string.IsNullOrEmpty(Experiment.CurrExperiment.GlobalSettings.ExperimentTimeZoneID))
            {
                throw new Exception("Experiment does not have a timezone defined.");
            }

            _experimentTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(Experiment.CurrExperiment.GlobalSettings.ExperimentTimeZoneID);

            _studyMinUtc = allSegments.Count == 0 ? DateTime.MaxValue : SegmentDataProvider.GetMinTime(allSegments);
            _studyMaxUtc = allSegments.Count == 0 ? DateTime.MaxValue : SegmentDataProvider.GetMaxTime(allSegments);

            //TimeZero
            TimeZero = Experiment.CurrExperiment.TimeZero;


            // load each channel with its segments and start/end times
            // and add to the channel collection
            var nodes = new ListCollectionView(allSegments.Select(CreateItemViewModel).ToList().Distinct().ToList());
            // Signal-type items are built one per segment, and Distinct removes only those that
            // DataSelectionItemViewModel's own equality treats as equal; this view then sorts the
            // rest by Name.
            nodes.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));

            // SignalTypes starts with this single root holding every signal item;
            // CheckForRequiredSignals and the definition loader still loop over it as a list.
            var signalTypes = new SubjectTreeViewModel
            {
                Name = "All Signals",
                Children = nodes,
                ShouldSelectAll = true
            };

            SignalTypes = new List<SubjectTreeViewModel>();
            SignalTypes.Add(signalTypes);

            ////////////////////
            //Create channel to segment map
            SegmentsByChannel = new Dictionary<long, IEnumerable<ChannelSegment>>(10);
            // Each channel ID maps to its own segments. CalculateSelectedSegments and
            // CalculateParserSegments index this map only with channel IDs taken from those same
            // segments, so their lookups find a key.
            foreach (var channel in allSegments.GroupBy(o => o.ChannelId))
            {
                SegmentsByChannel.Add(channel.Key, channel);
            }

            //Create the subject to segment map
            SegmentsBySubjectId = new Dictionary<long, IEnumerable<ChannelSegment>>();
            // Keyed by SubjectId and indexed directly by AssociatedSignals and
            // CalculateSelectedSegments, which is why subjects without segments are dropped below.
            foreach (var subjectSegments in allSegments.GroupBy(o => o.SubjectId))
            {
                SegmentsBySubjectId.Add(subjectSegments.Key, subjectSegments);
            }

            //get all of the subjects...
            var rawSubjects = Experiment.CurrExperiment.Subjects.Select(CreateItemViewModel).ToList();

            // make a copy of the subjects and remove any subject that doesn't have registered segments
            var subjectsToRemove = new List<long>();
            // IDs are collected first and removed afterwards, since removing from rawSubjects
            // inside this foreach would make the list enumeration throw.
            foreach (DataSelectionItemViewModel itemViewModel in rawSubjects)
            {
                if (!SegmentsBySubjectId.ContainsKey(itemViewModel.Subject.SubjectId))
                {
                    subjectsToRemove.Add(itemViewModel.Subject.SubjectId);
                }
            }

            if (subjectsToRemove.Count > 0)
            {
                rawSubjects.RemoveAll(s => subjectsToRemove.Contains(s.Subject.SubjectId));
            }

            // hook up change notification to the stuff in this collection
            // NOTE: this should happen _after_ we remove the subjects from the list
            InitializeSamplingGroups(rawSubjects);

            // ResetDates sets the default range before DisplayableDuration, whose setter converts
            // both times to UTC and computes the first segment list. The final call after
            // BindToSelectionChanged recomputes only if the definition changed since then.
            ResetDates();
            DisplayableDuration = TimeSpan.FromHours(1);
            BindToSelectionChanged();
            UpdateSelectedSegmentsBasedOnRules();
        }

        /// <summary>
        /// Builds the hover text for a subject found by name. It takes the names of the signal
        /// items made from that subject's segments, de-duplicates them by item equality, sorts them
        /// and joins them with newlines; items A and B give "A\nB". Returns an empty string when no
        /// subject has that name.
        /// </summary>
        private string AssociatedSignals(string subjectName)
        {
            var hoverText = "";
            var subj = Experiment.CurrExperiment.Subjects.Find(s => s.Name == subjectName);
            if (subj == null)
            {
                return hoverText;
            }

            var signals = SegmentsBySubjectId[subj.SubjectId]
                .Select(CreateItemViewModel).ToList()
                .Distinct().ToList()
                .OrderBy(i => i.Name).ToList();
            
            foreach (DataSelectionItemViewModel signal in signals)
            {
                if(hoverText.Length > 0)
                    hoverText += "\n";
                hoverText += signal.Name;
            }
            return hoverText;
        }
        /// <summary>
        /// Builds up to three group nodes, one per sampling method, each a filtered, name-sorted
        /// view over the same subjects list. Live filtering on SamplingMethod re-runs the filter
        /// when an item changes its method, which moves it between views. A group is added only if
        /// its view has items now, so a method with no subjects at construction never gets a node,
        /// and subjects with any other SamplingMethod appear in no group.
        /// </summary>
        private void InitializeSamplingGroups(List<DataSelectionItemViewModel> subjects)
        {
            SamplingGroups = new List<SubjectTreeViewModel>();

            //add continous subjects
            var continousSubjects = new ListCollectionView(subjects);
            continousSubjects.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            continousSubjects.Filter = s => ((DataSelectionItemViewModel) s).SamplingMethod == SamplingTypeID.Continuous;
            continousSubjects.IsLiveFiltering = true;
            continousSubjects.LiveFilteringProperties.Add("SamplingMethod");

            // Hover text is set only for the subjects this view shows; the two blocks below do the
            // same for theirs.
            if (continousSubjects.Count > 0)
            {
                foreach (var continousSubject in continousSubjects)
                {
                    var subject = continousSubject as DataSelectionItemViewModel;
                    if (subject != null)
                    {
                        subject.HoverText = AssociatedSignals(subject.Name);
                    }
                }
                var continousSubjectNode = new SubjectTreeViewModel
                {
                    Name = "Continuous",
                    Children = continousSubjects,
                    ShouldSelectAll = true
                };
                SamplingGroups.Add(continousSubjectNode);
            }
            //add episode 1 subjects
            var episodicSubjects1 = new ListCollectionView(subjects);
            episodicSubjects1.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            episodicSubjects1.Filter = s => ((DataSelectionItemViewModel) s).SamplingMethod == SamplingTypeID.Schedule1;
            episodicSubjects1.IsLiveFiltering = true;
            episodicSubjects1.LiveFilteringProperties.Add("SamplingMethod");

            if (episodicSubjects1.Count > 0)
            {
                foreach (var episodicSubject in episodicSubjects1)
                {
                    var subject = episodicSubject as DataSelectionItemViewModel;
                    if (subject != null)
                    {
                        subject.HoverText = AssociatedSignals(subject.Name);
                    }
                }
                var episodicSubject1Node = new SubjectTreeViewModel
                {
                    Name = "Schedule 1",
                    Children = episodicSubjects1,
                    ShouldSelectAll = true
                };
                SamplingGroups.Add(episodicSubject1Node);
            }

            //add episode 2 subjects
            var episodicSubjects2 = new ListCollectionView(subjects);
            episodicSubjects2.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            episodicSubjects2.Filter = s => ((DataSelectionItemViewModel) s).SamplingMethod == SamplingTypeID.Schedule2;
            episodicSubjects2.IsLiveFiltering = true;
            episodicSubjects2.LiveFilteringProperties.Add("SamplingMethod");

            if (episodicSubjects2.Count > 0)
            {
                foreach (var episodicSubject in episodicSubjects2)
                {
                    var subject = episodicSubject as DataSelectionItemViewModel;
                    if (subject != null)
                    {
                        subject.HoverText = AssociatedSignals(subject.Name);
                    }
                }
                var episodicSubjects2Node = new SubjectTreeViewModel
                {
                    Name = "Schedule 2",
                    Children = episodicSubjects2,
                    ShouldSelectAll = true
                };
                SamplingGroups.Add(episodicSubjects2Node);
            }
        }

        /// <summary>
        /// Definitions saved for this experiment; SaveDefinitions appends to, replaces entries in
        /// and writes back this whole list.
        /// </summary>
        public List<DefinitionModel> StoredDefinitions { get; set; }
        /// <summary>
        /// Menu entries mirror StoredDefinitions by name at load time; the header text is the key
        /// the click handler looks up.
        /// </summary>
        public ObservableCollection<MenuItem> DefinitionsMenuItemCollection { get; set; }

        /// <summary>
        /// Must run before anything reads CurrentDefinition. It creates the fresh definition,
        /// marked IsNew, that all rule and time properties read and write, then loads the stored
        /// definitions and builds the menu from them.
        /// </summary>
        private void InitializeDefinitions()
        {
            _currentDefinition = new DefinitionModel();
            _currentDefinition.IsNew = true;

            StoredDefinitions = new List<DefinitionModel>();
            foreach (var definition in DefinitionModelSerializer.GetDefinitionsForExperiment())
            {
                StoredDefinitions.Add(definition);
            }

            LoadDefinitionsMenu();
        }

        /// <summary>
        /// Replaces the collection instead of clearing it, so the change notification at the end is
        /// what makes the view pick up the new menu.
        /// </summary>
        private void LoadDefinitionsMenu()
        {
            DefinitionsMenuItemCollection = new ObservableCollection<MenuItem>();
            foreach (var storedDefinition in StoredDefinitions)
            {
                var menuItem = new MenuItem();
                menuItem.Header = storedDefinition.Name;
                menuItem.Click += DefinitionsMenuItemClicked;
                DefinitionsMenuItemCollection.Add(menuItem);
            }
            OnPropertyChanged(() => DefinitionsMenuItemCollection);
        }

        /// <summary>
        /// Loads a stored definition into the dialog: it resets dates, switches the rule type, sets
        /// every subject and signal item to the stored choices, restores the stored times and then
        /// recomputes once. Only the name, type, times, duration and selections are copied onto
        /// _currentDefinition; the stored instance itself is not adopted.
        /// </summary>
        private void DefinitionsMenuItemClicked(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem == null)
            {
                return;
            }

            string selection = menuItem.Header.ToString();

            // Matching is by header text, so the first stored definition with that name is used.
            var definition = StoredDefinitions.FirstOrDefault(d => d.Name == selection);
            if (definition == null)
            {
                MessageBox.Show(string.Format("{0} was clicked, but definition wasn't found!", menuItem.Header));
                return;
            }

            try
            {
                // suspend change notification while we select and deselect things
                _suspendEvents = true;
                //Select the subject and the settings based on state
                DefinitionName = selection;
                // Restores the default range first; the stored times assigned after the selection
                // loops then overwrite the selected fields.
                ResetDates();
                _currentDefinition.DefinitionType = definition.DefinitionType;
                // The Use* setters go through SegmentDefinitionType, which recomputes segments
                // directly. _suspendEvents does not gate that path, only the tree handlers.
                switch (definition.DefinitionType)
                {
                    case SegmentDefinitionType.EntireExperiment:
                        UseEntireExperiment = true;
                        break;
                    case SegmentDefinitionType.ParserSegments:
                        UseParserSegments = true;
                        break;
                    case SegmentDefinitionType.RealTime:
                        UseDateTime = true;
                        break;
                    case SegmentDefinitionType.RealDuration:
                        UseDuration = true;
                        break;
                }

                // change the selection state of all the existing tree items to match the definition
                foreach (var subjectTreeViewModel in SamplingGroups)
                {
                    foreach (var item in subjectTreeViewModel.Children)
                    {
                        var itemViewModel = item as DataSelectionItemViewModel;
                        if (itemViewModel != null)
                        {
                            // A stored definition with no subject list deselects every subject
                            // rather than keeping the current selection; names must match exactly.
                            if (definition.ChosenSubjectsList == null)
                            {
                                itemViewModel.IsSelected = false;
                            }
                            else
                            {
                                itemViewModel.IsSelected = definition.ChosenSubjectsList.Contains(itemViewModel.Name);
                            }
                        }
                    }
                }

                // Signal items are matched by Name against the stored signal-type names, which are
                // the same strings UpdateCurrentDefinition saves from SelectedSignalTypes.
                foreach (var subjectTreeViewModel in SignalTypes)
                {
                    foreach (var item in subjectTreeViewModel.Children)
                    {
                        var itemViewModel = item as DataSelectionItemViewModel;
                        if (itemViewModel != null)
                        {
                            if (definition.ChosenSignalTypesList == null)
                            {
                                itemViewModel.IsSelected = false;
                            }
                            else
                            {
                                itemViewModel.IsSelected = definition.ChosenSignalTypesList.Contains(itemViewModel.Name);
                            }
                        }
                    }
                }

                _currentDefinition.StartTime = definition.StartTime;
                _currentDefinition.EndTime = definition.EndTime;
                _currentDefinition.Duration = definition.Duration;
                // A stored duration of zero or less is rebuilt from the stored range; for example,
                // 08:00 to 10:00 UTC gives two hours.
                if (0 >= _currentDefinition.Duration.TotalSeconds)
                {
                    _currentDefinition.Duration = CurrentDefinition.EndTime - CurrentDefinition.StartTime;
                }

                // Written to the fields rather than through the setters, so the RealMinTime and
                // RealMaxTime clamps are not applied to the loaded times.
                _selectedStartTimeLocal = TimeZoneInfo.ConvertTimeFromUtc(_currentDefinition.StartTime, _experimentTimeZoneInfo);
                _selectedEndTimeLocal = TimeZoneInfo.ConvertTimeFromUtc(_currentDefinition.EndTime, _experimentTimeZoneInfo);
            }
            finally
            {
                // always resume change notification
                _suspendEvents = false;
            }

            // update control once
            UpdateOnSelectionChanged();

            // notify anyone else that cares
            OnPropertyChanged(() => DefinitionName);
            OnPropertyChanged(() => SaveDefinition);
            OnPropertyChanged(() => SamplingGroups);
            OnPropertyChanged(() => SignalTypes);
            OnPropertyChanged(() => UseTime);
            OnPropertyChanged(() => UseEntireExperiment);
            OnPropertyChanged(() => UseParserSegments);
            OnPropertyChanged(() => UseDateTime);
            OnPropertyChanged(() => UseDuration);
            OnPropertyChanged(() => SelectedStartTimeLocal);
            OnPropertyChanged(() => SelectedEndTimeLocal);
            OnPropertyChanged(() => DisplayableDuration);
        }

        /// <summary>
        /// Copies the dialog state onto _currentDefinition: the local start converted to UTC, the
        /// current rule type, an end time and fresh subject and signal-type name lists. In duration
        /// mode the end is start plus duration; otherwise it is the converted local end.
        /// UpdateSelectedSegmentsBasedOnRules calls this before comparing, so the compared
        /// definition reflects the on-screen state.
        /// </summary>
        private void UpdateCurrentDefinition()
        {
            _currentDefinition.StartTime = TimeZoneInfo.ConvertTimeToUtc(SelectedStartTimeLocal, _experimentTimeZoneInfo);
            _currentDefinition.DefinitionType = SegmentDefinitionType;
            // For example, a 09:00 local start with a one-hour duration stores an end one hour
            // after the UTC start, and the end picker is ignored.
            if (UseDuration)
            {
                _currentDefinition.EndTime = _currentDefinition.StartTime + (DisplayableDuration);
            }
            else
            {
                _currentDefinition.EndTime = TimeZoneInfo.ConvertTimeToUtc(SelectedEndTimeLocal, _experimentTimeZoneInfo);
            }
            // Both lists are cleared and refilled in place rather than replaced.
            _currentDefinition.ChosenSubjectsList.Clear();
            foreach (var subject in SelectedSubjects)
            {
                _currentDefinition.ChosenSubjectsList.Add(subject.Name);
            }
            _currentDefinition.ChosenSignalTypesList.Clear();
            foreach (var signalTypeName in SelectedSignalTypes)
            {
                _currentDefinition.ChosenSignalTypesList.Add(signalTypeName);
            }
        }

        /// <summary>
        /// true if user wants to create a filter
        /// </summary>
        public bool SaveDefinition { get; set; }

        /// <summary>
        /// Setting null is ignored. Otherwise the outgoing definition is refreshed from the UI and
        /// the new one is adopted. The new one is then overwritten with the current UI state too,
        /// so its own times, type and selections do not survive the assignment.
        /// </summary>
        public DefinitionModel CurrentDefinition
        {
            get
            {
                return _currentDefinition;
            }
            set
            {
                if (value == null)
                    return;
                UpdateCurrentDefinition();
                _currentDefinition = value;
                UpdateCurrentDefinition();
                OnPropertyChanged(()=>CurrentDefinition);
            }
        }

        /// <summary>
        /// Reads and writes the name on _currentDefinition directly; SaveDefinitions rejects an
        /// empty name.
        /// </summary>
        public string DefinitionName
        {
            get
            {
                return _currentDefinition.Name;
            }
            set
            {
                _currentDefinition.Name = value;
            }
        }

        /// <summary>
        /// Returns false only when the user must stay in the dialog: an empty name, a refused
        /// overwrite, or a failed write. When saving is off it returns true and writes nothing.
        /// </summary>
        private bool SaveDefinitions()
        {
            // save definitions
            if (!SaveDefinition)
            {
                return true;
            }

            // Refreshes the definition from the UI so that what gets stored is what the dialog
            // shows.
            UpdateCurrentDefinition();
            if ("" == _currentDefinition.Name)
            {
                MessageBox.Show("Invalid definition name.");
                return false;
            }

            // Only a definition with the same name matters. An equal one ends the search without a
            // prompt; a different one needs the user's consent before it is replaced.
            foreach (var definition in StoredDefinitions)
            {
                if (_currentDefinition.Name != definition.Name)
                {
                    continue;
                }
                if (_currentDefinition.Equals(definition))
                {
                    break;
                }
                var message = string.Format("Duplicate Definition Name: {0}", definition.Name);
                var overwrite = MessageBox.Show("Overwrite existing definition?", message, MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (MessageBoxResult.Cancel == overwrite)
                {
                    return false;
                }
                // Breaking right after Remove means the foreach never advances over the modified
                // list.
                StoredDefinitions.Remove(definition);
                break;
            }

            // The entire list is written on each save; if the write throws, the new entry is taken
            // back out of the list and the dialog stays open.
            StoredDefinitions.Add(_currentDefinition);
            try
            {
                DefinitionModelSerializer.SaveDefinitionsForExperiment(StoredDefinitions.ToList());
            }
            catch (Exception ex)
            {
                StoredDefinitions.Remove(_currentDefinition);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        public IMainUIState MainUIState { get; set; }

        /// <summary>
        /// Attaches one handler per group node rather than per item. Any property change on a node
        /// recomputes, unless a definition is being loaded (_suspendEvents) or a recomputation is
        /// already running (_updateInProgress).
        /// </summary>
        private void BindToSelectionChanged()
        {
            SamplingGroups.ForEach(channel => channel.PropertyChanged += (o, e) =>
            {
                if (_updateInProgress) return;
                if (!_suspendEvents)
                {
                    UpdateOnSelectionChanged();
                }
            });
            SignalTypes.ForEach(channel => channel.PropertyChanged += (o, e) =>
            {
                if (_updateInProgress) return;
                if (!_suspendEvents)
                {
                    UpdateOnSelectionChanged();
                }
            });
        }

        /// <summary>
        /// Recomputes after a selection change. _updateInProgress keeps it from re-entering: the
        /// selections it changes itself, by disabling subjects or adding required signals, raise
        /// notifications that would otherwise restart it. The limitation message is refreshed again
        /// after UpdateSelectedSegmentsBasedOnRules because that call returns early when the
        /// definition is unchanged.
        /// </summary>
        private void UpdateOnSelectionChanged()
        {
            if (_updateInProgress)
            {
                return;
            }

            try
            {
                _updateInProgress = true;

                // In parser mode, subjects without parser segments are deselected before segments
                // are computed, so they contribute nothing.
                if (this.SegmentDefinitionType == SegmentDefinitionType.ParserSegments)
                {
                    DisableSubjectsWithoutParserSegments();
                }

                CheckForRequiredSignals();

                UpdateSelectedSegmentsBasedOnRules();
                UpdateDataLimitationMessage();

                OnPropertyChanged(() => SizeOfChosenChannels);
                OnPropertyChanged(() => DataPercentageOfTotal);
                OnPropertyChanged(() => CanUseFilter);
                OnPropertyChanged(() => CanUseParserSegments);
            }
            finally
            {
                _updateInProgress = false;
            }
        }

        /// <summary>
        /// Sets DataLimitationMessage either to a list of the sample-rate changes found in the
        /// selected segments or to empty. Each change gets one line with the channel name and the
        /// local time of the change. Returns true only when no change was found.
        /// </summary>
        private bool AreSampleRatesConsistent()
        {
            var inconsistencyDetails = SegmentDataProvider.CheckForSampleRateChanges(_channelSegmentSelectionTracker.AggregateSelectedSegments());
            if (inconsistencyDetails.Count > 0)
            {
                var details = new StringBuilder("Sample-rate Inconsistencies:\n");
                foreach (var errorDescription in inconsistencyDetails)
                {
                    var channelName = errorDescription.Item1;
                    // Times come back in UTC and are shown in the experiment's zone.
                    var errorTime = TimeZoneInfo.ConvertTimeFromUtc(errorDescription.Item2, _experimentTimeZoneInfo);
                    details.AppendFormat("- {0}, {1}\n", channelName, errorTime);
                }
                DataLimitationMessage = details.ToString();
            }
            else
            {
                DataLimitationMessage = string.Empty;
            }
            return DataLimitationMessage == string.Empty;
        }

        /// <summary>
        /// If any selected signal item has one of dependentTypes, selects the requiredType item so
        /// that signal is loaded too. The break leaves only the inner loop, so in each signal group
        /// the first matching item is selected if it isn't already. Nothing is deselected when the
        /// dependent signals are cleared.
        /// </summary>
        private void CheckForRequiredSignals(List<SignalType> dependentTypes, SignalType requiredType)
        {
            //check for dependent types
            bool found = false;
            foreach (var channel in SignalTypes)
            {
                foreach (var item in channel.Children)
                {
                    var dataItem = item as DataSelectionItemViewModel;
                    if (dataItem != null && dataItem.IsSelected)
                    {
                        //cast to signal type for type determination
                        var signalType = (SignalType) dataItem.SignalTypeId;

                        //see if the signal type is a dependent type
                        if (dependentTypes.Contains(signalType))
                        {
                            found = true;
                        }
                    }
                }
            }

            // With no dependent signal selected, the selection is left untouched.
            if (!found)
                return;

            //if found then find the required type
            foreach (var channel in SignalTypes)
            {
                foreach (var item in channel.Children)
                {
                    var dataItem = item as DataSelectionItemViewModel;
                    if (dataItem != null && (SignalType) dataItem.SignalTypeId == requiredType)
                    {
                        if (dataItem.IsSelected)
                        {
                            break;
                        }
                        dataItem.IsSelected = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Fixed dependency rules: any of the five pressure types pulls in AmbientPressure, and
        /// Glucose pulls in Temperature. For example, selecting a BloodPressure channel also
        /// selects the AmbientPressure item.
        /// </summary>
        private void CheckForRequiredSignals()
        {
            //check for pressure
            var pressureTypes = new List<SignalType>();
            pressureTypes.Add(SignalType.ArterialPressure);
            pressureTypes.Add(SignalType.BloodPressure);
            pressureTypes.Add(SignalType.LeftVentricularPressure);
            pressureTypes.Add(SignalType.VenousPressure);
            pressureTypes.Add(SignalType.VentricularPressure);
            var requiredPressureTypes =
                SignalType.AmbientPressure;
            CheckForRequiredSignals(pressureTypes, requiredPressureTypes);

            //check for temp
            var tempTypes = new List<SignalType>();
            tempTypes.Add(SignalType.Glucose);
            var requiredTempTypes = SignalType.Temperature;
            CheckForRequiredSignals(tempTypes, requiredTempTypes);
        }

        /// <summary>
        /// Raised to close the dialog; the args carry a dialog result only when raised from
        /// OnRequestClose.
        /// </summary>
        public event EventHandler<RequestCloseEventArgs> RequestClose;

        /// <summary>
        /// A new command object is created on each read.
        /// </summary>
        public ICommand CloseCommand => new RequestCloseCommand(this);

        /// <summary>
        /// Both trees are emptied and the close requested only when a listener exists; with no
        /// listener nothing changes. After the trees are emptied, SelectedSubjects and
        /// SelectedSignalTypes return nothing.
        /// </summary>
        public void DoRequestClose()
        {
            if (RequestClose != null)
            {
                SamplingGroups.Clear();
                SignalTypes.Clear();
                RequestClose(this, new RequestCloseEventArgs());
            }
        }

        /// <summary>
        /// true to bypass sub-setting the data
        /// </summary>
        public bool SelectEntireExperiment { get; set; }

        /// <summary>
        /// true to detect the end 'time' only
        /// </summary>
        public bool SelectEndTime
        {
            get
            {
                return _selectEndTime;
            }
            set
            {
                _selectEndTime = value;
                OnPropertyChanged(() => SelectEndTime);
            }
        }

        /// <summary>
        /// true to define the duration via a end time
        /// </summary>
        public bool SelectEndDuration
        {
            get
            {
                return _selectEndDuration;
            }
            set
            {
                _selectEndDuration = value;
                OnPropertyChanged(() => SelectEndDuration);
            }
        }

        /// <summary>
        /// calculate the experiment scanning start/stop
        /// </summary>
        private void ResetDates()
        {
            // The cut-off is DateTime.MaxValue outside review-only mode, so the scanned range is
            // used unchanged. In review-only mode both ends are pulled back to the cut-off; for
            // example, data ending 12:00 UTC with a cut-off of 11:25 gives an end of 11:25, and a
            // start after 11:25 also becomes 11:25.
            var maxDate = GetTimeLimitationForReview();

            // Use the calculated min/max unless it exceeds the experiment max date
            var minDate = _studyMinUtc;
            var maxTime = _studyMaxUtc;
            if (minDate > maxDate)
            {
                minDate = maxDate;
            }
            if (maxTime > maxDate)
            {
                maxTime = maxDate;
            }

            // Written to the fields, bypassing the setters' clamps, so the definition keeps its
            // old UTC times until UpdateCurrentDefinition next runs.
            _selectedStartTimeLocal = TimeZoneInfo.ConvertTimeFromUtc(minDate, _experimentTimeZoneInfo);
            _selectedEndTimeLocal = TimeZoneInfo.ConvertTimeFromUtc(maxTime, _experimentTimeZoneInfo);

            var localMinDate = TimeZoneInfo.ConvertTimeFromUtc(minDate, _experimentTimeZoneInfo);
            var localMaxDate = TimeZoneInfo.ConvertTimeFromUtc(maxTime, _experimentTimeZoneInfo);
            // Rebuilding from components drops milliseconds, e.g. 10:15:30.750 becomes 10:15:30;
            // these bounds are what the time setters clamp against.
            RealMinTime = new DateTime(localMinDate.Year, localMinDate.Month, localMinDate.Day, localMinDate.Hour, localMinDate.Minute, localMinDate.Second);
            RealMaxTime = new DateTime(localMaxDate.Year, localMaxDate.Month, localMaxDate.Day, localMaxDate.Hour, localMaxDate.Minute, localMaxDate.Second);
            // The text forms use the general "G" format, or a single space when the bound equals
            // the sentinel compared here.
            RealMin = DateTime.MaxValue == RealMinTime ? " " : RealMinTime.ToString("G");
            RealMax = DateTime.MinValue == RealMaxTime ? " " : RealMaxTime.ToString("G");

            OnPropertyChanged(() => SelectedStartTimeLocal);
            OnPropertyChanged(() => SelectedEndTimeLocal);
            OnPropertyChanged(() => RealMin);
            OnPropertyChanged(() => RealMax);
            OnPropertyChanged(() => RealMinTime);
            OnPropertyChanged(() => RealMaxTime);
        }

        /// <summary>
        /// experiment timezero
        /// </summary>
        public DateTime TimeZero { get; set; }

        /// <summary>
        /// experiment minimum date as calculated by the current options
        /// </summary>
        public DateTime RealMinTime { get; set; }

        /// <summary>
        /// Latest selectable local time, set only by ResetDates; SelectedEndTimeLocal clamps to it.
        /// </summary>
        public DateTime RealMaxTime { get; set; }

        /// <summary>
        /// Display text for the two bounds, filled in by ResetDates.
        /// </summary>
        public string RealMin { get; set; }
        public string RealMax { get; set; }

        /// <summary>
        /// Reads and writes the duration on CurrentDefinition. Zero or negative values are ignored,
        /// so TimeSpan.Zero leaves the old duration. An accepted value pushes the current picker
        /// times to the definition and recomputes segments.
        /// </summary>
        public TimeSpan DisplayableDuration
        {
            get
            {
                return CurrentDefinition.Duration;
            }
            set
            {
                if (0d >= value.TotalSeconds)
                {
                    return;
                }

                CurrentDefinition.Duration = value;
                OnRealTimeControlChanged();
            }
        }

        /// <summary>
        /// used to format the message displayed to the user for validation
        /// </summary>
        public string DataLimitationMessage
        {
            get
            {
                return _dataLimitationMessage;
            }
            set
            {
                // Identical text returns early, so repeated identical checks raise no
                // notifications; IsValid is derived from this text and is notified along with it.
                if (_dataLimitationMessage == value)
                {
                    return;
                }

                _dataLimitationMessage = value;
                OnPropertyChanged(()=>IsValid);
                OnPropertyChanged(() => DataLimitationMessage);
            }
        }

        /// <summary>
        /// validation based on the message
        /// </summary>
        public bool IsValid
        {
            get
            {
                return DataLimitationMessage == string.Empty;
            }
        }

        /// <summary>
        /// start time selet control
        /// </summary>
        public DateTime SelectedStartTimeLocal
        {
            get
            {
                return _selectedStartTimeLocal;
            }
            // Clamps to RealMinTime, keeps the old start when the new value is after the current
            // end, and truncates to whole seconds. With RealMinTime 08:00 and an end of 10:00,
            // 07:00 becomes 08:00 and 11:00 leaves the start unchanged.
            set
            {
                if (value < RealMinTime)
                {
                    value = RealMinTime;
                }

                if (value > _selectedEndTimeLocal)
                {
                    value = _selectedStartTimeLocal;
                }

                _selectedStartTimeLocal = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second);

                // Keeps the end at or after the start in case the end was earlier than the clamped
                // start.
                if (_selectedEndTimeLocal < _selectedStartTimeLocal)
                {
                    _selectedEndTimeLocal = _selectedStartTimeLocal;
                }

                OnRealTimeControlChanged();
            }
        }

        /// <summary>
        /// end time selet control
        /// </summary>
        public DateTime SelectedEndTimeLocal
        {
            get
            {
                return _selectedEndTimeLocal;
            }
            // A value before the start keeps the old end, a value after RealMaxTime becomes
            // RealMaxTime, and the result is truncated to whole seconds; there is no RealMinTime
            // check on this side.
            set
            {
                if (value < _selectedStartTimeLocal)
                {
                    value = _selectedEndTimeLocal;
                }

                if (value > RealMaxTime)
                {
                    value = RealMaxTime;
                }

                _selectedEndTimeLocal = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second);
                OnRealTimeControlChanged();
            }
        }

        /// <summary>
        /// Upper bound for selectable data. Outside review-only mode it is DateTime.MaxValue. In
        /// review-only mode it is the current UTC time truncated to whole seconds minus five
        /// minutes, e.g. 14:07:33.812 gives 14:02:33.
        /// </summary>
        private DateTime GetTimeLimitationForReview()
        {
            if (!MainUIState.InReviewOnlyMode)
            {
                return DateTime.MaxValue;
            }

            var currentTimeUtc = DateTime.UtcNow;
            var currentTime = new DateTime(currentTimeUtc.Year, currentTimeUtc.Month, currentTimeUtc.Day, currentTimeUtc.Hour, currentTimeUtc.Minute, currentTimeUtc.Second);
            return currentTime.AddMinutes(-5);
        }

        /// <summary>
        /// Pushes the picker times to CurrentDefinition in UTC, then notifies the pickers and
        /// recomputes segments.
        /// </summary>
        private void OnRealTimeControlChanged()
        {
            try
            {
                var startTime = SelectedStartTimeLocal;
                var endTime = SelectedEndTimeLocal;

                // DateTime.MinValue and DateTime.MaxValue pass through unconverted as open bounds.
                startTime = startTime == DateTime.MinValue ? DateTime.MinValue : TimeZoneInfo.ConvertTimeToUtc(startTime, _experimentTimeZoneInfo);
                endTime = endTime == DateTime.MaxValue ? DateTime.MaxValue : TimeZoneInfo.ConvertTimeToUtc(endTime, _experimentTimeZoneInfo);

                CurrentDefinition.StartTime = startTime;
                CurrentDefinition.EndTime = endTime;
            }
            catch (Exception ex)
            {
                // ConvertTimeToUtc throws for a local time the zone skips, such as one inside a
                // daylight-saving spring-forward gap. After the error is shown, any such picker
                // value is reset from the definition's UTC time, which the failed attempt left
                // unchanged because both assignments come after both conversions.
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                if (_experimentTimeZoneInfo.IsInvalidTime(_selectedStartTimeLocal))
                {
                    _selectedStartTimeLocal = TimeZoneInfo.ConvertTimeFromUtc(CurrentDefinition.StartTime, _experimentTimeZoneInfo);
                }
                if (_experimentTimeZoneInfo.IsInvalidTime(_selectedEndTimeLocal))
                {
                    _selectedEndTimeLocal = TimeZoneInfo.ConvertTimeFromUtc(CurrentDefinition.EndTime, _experimentTimeZoneInfo);
                }
            }

            // Notifications are raised even after an error, so the pickers show the restored
            // values.
            OnPropertyChanged(() => SelectedStartTimeLocal);
            OnPropertyChanged(() => SelectedEndTimeLocal);

            UpdateSelectedSegmentsBasedOnRules();
        }

        /// <summary>
        /// Central recomputation. It syncs the definition from the UI and returns early when it
        /// equals the snapshot from the last run. Otherwise it materializes the clipped segments,
        /// hands them to the tracker, refreshes the limitation message and size displays, and
        /// stores a new snapshot.
        /// </summary>
        private void UpdateSelectedSegmentsBasedOnRules()
        {
            UpdateCurrentDefinition();
            if((_lastUpdateDefinition != null) && _lastUpdateDefinition.Equals(_currentDefinition))
            {
                return;
            }
            // CalculateSelectedSegments is a lazy iterator, so nothing is computed until ToList
            // runs it here, once.
            SelectedSegments = CalculateSelectedSegments().ToList();
            _channelSegmentSelectionTracker.ReplaceSegmentTimes(SelectedSegments);
            UpdateDataLimitationMessage();
            OnPropertyChanged(() => SizeOfChosenChannels);
            OnPropertyChanged(() => DataPercentageOfTotal);
            // The snapshot is taken last, so an exception above leaves the old snapshot and the
            // next call computes again.
            _lastUpdateDefinition = new DefinitionModel(_currentDefinition);
        }

        //calculate the new segements when the filter rules change
        private IEnumerable<ChannelSegment> CalculateSelectedSegments()
        {
            //get the channel ids that are requested by filter
            var channelIDs = new List<long>();

            var subjects = SelectedSubjects;
            if (subjects == null)
            {
                var channelSegmentList = new List<ChannelSegment>();
                _channelSegmentSelectionTracker.ReplaceAll(channelSegmentList);
            }
            else
            {
                // Signal items are matched by name: a segment counts only when its SignalType enum
                // name equals a selected item's Name, so a SignalType.Temperature segment needs a
                // selected item named "Temperature". Each channel ID is added once.
                var signalTypes = SelectedSignalTypes.ToList();

                foreach (var subject in subjects)
                {

                    foreach (var segment in SegmentsBySubjectId[subject.SubjectId])
                    {
                        //cast to signal type for type determination
                        var signalType = (SignalType) segment.SignalTypeId;
                        var type = signalType.ToString();

                        if (signalTypes.Contains(type)
                            && !channelIDs.Contains(segment.ChannelId))
                        {
                            channelIDs.Add(segment.ChannelId);
                        }
                    }
                }

                // Parser mode clips each channel's segments to that channel's parser segments; the
                // other modes clip to one fixed window.
                if (this.CurrentDefinition.DefinitionType == SegmentDefinitionType.ParserSegments)
                {
                    foreach (var resultSegment in CalculateParserSegments(channelIDs))
                    {
                        yield return resultSegment;
                    }
                }
                else
                {
                    //create the existing channel length
                    DateTime start;
                    DateTime end;

                    switch (this.CurrentDefinition.DefinitionType)
                    {
                        // Open window, so every segment is returned whole.
                        case SegmentDefinitionType.EntireExperiment:

                            start = DateTime.MinValue;
                            end = DateTime.MaxValue;

                            break;

                        case SegmentDefinitionType.RealTime:
                            {
                                start = CurrentDefinition.StartTime;
                                end = CurrentDefinition.EndTime;

                                break;
                            }
                        // For example, a 10:00 UTC start with a 30-minute duration gives a 10:00
                        // to 10:30 window.
                        case SegmentDefinitionType.RealDuration:
                            {
                                start = CurrentDefinition.StartTime;
                                end = start + CurrentDefinition.Duration;
                                break;
                            }
                        // An unrecognized rule type yields no segments, so nothing is selected.
                        default:

                            //else not recognized
                            yield break;
                    }

                    // get the data selected
                    foreach (var selectedChannelId in channelIDs)
                    {
                        List<ParserSegmentConverter.ManagedParserSegment> parserSegments = null;
                        if (UseParserSegments)
                        {
                            parserSegments = ParserSegmentConverter.ParserSegmentInterop.GetSegmentsForChannel(selectedChannelId);
                            if (parserSegments == null)
                            {
                                continue;
                            }
                        }

                       
                        //find the corresponding gap time
                        foreach (var segment in SegmentsByChannel[selectedChannelId])
                        {
                            if (parserSegments != null)
                            {
                                foreach (var parserSegment in parserSegments)
                                {
                                    var segStart = TimeZero.AddSeconds(parserSegment.Start/1000000000.0);
                                    var segEnd = TimeZero.AddSeconds(parserSegment.End/1000000000.0);

                                    var subSegment = this.CalculateSubSegment(segment, segStart, segEnd);
                                    if (subSegment != null)
                                    {
                                        yield return subSegment;
                                    }
                                }
                            }
                            else
                            {
                                // Each recorded segment of the channel is clipped to the window,
                                // and segments outside it are dropped.
                                var subSegment = this.CalculateSubSegment(segment, start, end);
                                if (subSegment != null)
                                {
                                    yield return subSegment;
                                }
                            }
                        }
                    }

                    yield break;
                }
            }
        }

        /// <summary>
        /// For each channel, yields every overlap between its recorded segments and each of its
        /// parser segments. A channel whose parser segment list is null is skipped. When
        /// UseParserSegments is false the list stays null, so the channel yields nothing.
        /// </summary>
        private IEnumerable<ChannelSegment> CalculateParserSegments(List<long> channelIDs)
        {
            // get the data selected
            foreach (var selectedChannelId in channelIDs)
            {
                List<ParserSegmentConverter.ManagedParserSegment> parserSegments = null;
                if (UseParserSegments)
                {
                    parserSegments = ParserSegmentConverter.ParserSegmentInterop.GetSegmentsForChannel(selectedChannelId);
                    if (parserSegments == null)
                    {
                        continue;
                    }
                }

                //find the corresponding gap time
                foreach (var segment in SegmentsByChannel[selectedChannelId])
                {
                    if (parserSegments != null)
                    {
                        foreach (var parserSegment in parserSegments)
                        {
                            // Parser segment bounds are offsets from TimeZero in billionths of a
                            // second, so a Start of 90,000,000,000 lands 90 seconds after
                            // TimeZero.
                            var segStart = TimeZero.AddSeconds(parserSegment.Start / 1000000000.0);
                            var segEnd = TimeZero.AddSeconds(parserSegment.End / 1000000000.0);

                            // Every recorded segment is tested against every parser segment, so
                            // one recording can yield several pieces.
                            var subSegment = this.CalculateSubSegment(segment, segStart, segEnd);
                            if (subSegment != null)
                            {
                                yield return subSegment;
                            }
                        }
                    }
                }
            }
        }

        //calculate the new segments whenever the filter rule changes
        private ChannelSegment CalculateSubSegment(ChannelSegment segment, DateTime start, DateTime end)
        {
            //if the segment ends it will end at the start time, exit
            if (segment.End < start)
            {
                return null;
            }

            //if the segment starts after the end time, exit
            if (segment.Start > end)
            {
                return null;
            }

            //if the segment starts before the start time then start at the start time
            //create the new segment
            var newSegment = new ChannelSegment();
            // Only the channel ID, sample spacing, label, clipped bounds and SubjectChannelID are
            // carried over; other properties keep the values of a new ChannelSegment. For example,
            // a 10:00 to 11:00 segment clipped to a 10:30 to 12:00 window becomes 10:30 to 11:00.
            newSegment.ChannelId = segment.ChannelId;
            newSegment.InterSampleSpan = segment.InterSampleSpan;
            newSegment.Label = segment.Label;
            newSegment.Start = segment.Start < start ? start : segment.Start;
            newSegment.End = segment.End > end ? end : segment.End;
            newSegment.SubjectChannelID = segment.SubjectChannelID;
            //if the segment is empty or never started because the end of the segment came
            //before the beginning of the filter then exit
            if (newSegment.End <= newSegment.Start)
            {
                // A segment that only touches the window, such as one ending exactly at the window
                // start, clips to zero length and is dropped.
                return null;
            }

            //segment is in range, add
            return newSegment;
        }

        /// <summary>
        /// Setting true clears the date-time flag, switches the rule and re-enables all subjects.
        /// Setting false does nothing, so leaving this rule means choosing another.
        /// </summary>
        public bool UseEntireExperiment
        {
            get
            {
                return this.SegmentDefinitionType == SegmentDefinitionType.EntireExperiment;
            }
            set
            {
                if (value == true)
                {
                    _useDateTime = false;
                    OnPropertyChanged(() => UseDateTime);
                    this.SegmentDefinitionType = SegmentDefinitionType.EntireExperiment;
                    OnPropertyChanged(() => UseEntireExperiment);

                    //make sure all the subjects are selectable
                    this.EnableAllSubjects();
                }
            }
        }

        /// <summary>
        /// Switches the rule to RealTime only on a change from false to true; setting it true
        /// again, or false, leaves the rule type alone. Every set re-enables all subjects.
        /// </summary>
        public bool UseDateTime
        {
            get
            {
                return _useDateTime;
            }
            set
            {
                if((value == true) && (_useDateTime == false))
                {
                    this.SegmentDefinitionType = SegmentDefinitionType.RealTime;
                }

                _useDateTime = value;
                OnPropertyChanged(() => UseDateTime);

                //make sure all the subjects are selectable
                this.EnableAllSubjects();

            }
        }

        /// <summary>
        /// Reports RealTime mode. Setting true marks date-time use, switches to RealTime and
        /// re-enables subjects; setting false is ignored.
        /// </summary>
        public bool UseTime
        {
            get
            {
                return this.SegmentDefinitionType == SegmentDefinitionType.RealTime;
            }
            set
            {
                if (value == true)
                {
                    _useDateTime = true;
                    OnPropertyChanged(() => UseDateTime);
                    this.SegmentDefinitionType = SegmentDefinitionType.RealTime;

                    //make sure all the subjects are selectable
                    this.EnableAllSubjects();
                }
            }
        }

        /// <summary>
        /// Works like UseTime, but for RealDuration, where the end comes from the start plus
        /// DisplayableDuration.
        /// </summary>
        public bool UseDuration
        {
            get
            {
                return this.SegmentDefinitionType == SegmentDefinitionType.RealDuration;
            }
            set
            {
                if (value == true)
                {
                    _useDateTime = true;
                    OnPropertyChanged(() => UseDateTime);
                    this.SegmentDefinitionType = SegmentDefinitionType.RealDuration;

                    //make sure all the subjects are selectable
                    this.EnableAllSubjects();
                }
            }
        }

        /// <summary>
        /// Setting true switches to parser segments and disables subjects that lack them. Setting
        /// false only re-enables subjects and leaves the rule type unchanged.
        /// </summary>
        public bool UseParserSegments
        {
            get
            {
                return this.SegmentDefinitionType == SegmentDefinitionType.ParserSegments;
            }
            set
            {
                if (value == true)
                {
                    _useDateTime = false;
                    OnPropertyChanged(() => UseDateTime);
                    this.SegmentDefinitionType = SegmentDefinitionType.ParserSegments;

                    //make sure all the channels have the appropriate parser segments
                    this.DisableSubjectsWithoutParserSegments();
                }
                else
                {
                    //make sure all the subjects are selectable
                    this.EnableAllSubjects();
                }
            }
        }

        /// <summary>
        /// A subject stays enabled if at least one of its channels has parser segments; otherwise
        /// it is deselected and disabled so it cannot contribute. Subjects are looked up in the
        /// experiment by item name.
        /// </summary>
        private void DisableSubjectsWithoutParserSegments()
        {
            foreach (var subjectTreeViewModel in SamplingGroups)
            {
                foreach (var item in subjectTreeViewModel.Children)
                {
                    var itemViewModel = item as DataSelectionItemViewModel;
                    if (itemViewModel != null)
                    {
                        var subject = Experiment.CurrExperiment.Subjects.Find(s => s.Name == itemViewModel.Name);
                        var subjectHasParserSegment = subject.Channels.Any(channel => ParserSegmentConverter.ParserSegmentInterop.ChannelHasParserSegments(channel.SubjectChannelId));
                        if (!subjectHasParserSegment)
                        {
                            itemViewModel.IsSelected = false;
                            itemViewModel.IsEnabled = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only clears the disabled state, so subjects deselected in parser mode stay deselected.
        /// </summary>
        private void EnableAllSubjects()
        {
            //make sure all the subjects are selectable
            foreach (var subjectTreeViewModel in SamplingGroups)
            {
                foreach (var item in subjectTreeViewModel.Children)
                {
                    var itemViewModel = item as DataSelectionItemViewModel;
                    if (itemViewModel != null)
                    {

                        itemViewModel.IsEnabled = true;
                    }
                }
            }
        }
     
        /// <summary>
        /// True when the tracker holds any segment from the last computation; it is notified after
        /// each selection change.
        /// </summary>
        public bool CanUseFilter
        {
            get
            {
                return _channelSegmentSelectionTracker.AreAnySegmentsSelected();
            }
        }

        /// <summary>
        /// True when any channel in the last computation has parser segments; it is notified after
        /// each selection change.
        /// </summary>
        public bool CanUseParserSegments
        {
            get
            {
                return _channelSegmentSelectionTracker.DoAnySelectedChannelsHaveParserSegments();
            }
        }

        /// <summary>
        /// The rule type lives on CurrentDefinition. Setting it notifies the Use* flags and
        /// recomputes at once, outside the _suspendEvents and _updateInProgress guards.
        /// </summary>
        private SegmentDefinitionType SegmentDefinitionType
        {
            get
            {
                return CurrentDefinition.DefinitionType;
            }
            set
            {
                CurrentDefinition.DefinitionType = value;
                OnPropertyChanged(() => UseEntireExperiment);
                OnPropertyChanged(() => UseTime);
                OnPropertyChanged(() => UseParserSegments);
                UpdateSelectedSegmentsBasedOnRules();
            }
        }

        /// <summary>
        /// Size is checked first: over the threshold, the size message wins and sample rates are
        /// not checked. For example, 4 GB selected against the default 3 GB limit shows the size
        /// message.
        /// </summary>
        private void UpdateDataLimitationMessage()
        {
            var size = _channelSegmentSelectionTracker.TotalSize;
            if (IsDataAboveThreshold(size))
            {
                DataLimitationMessage = "For performance reasons data loaded cannot exceed " + ReviewDataFormatter.FormatDataSize(DataLoadingThreshold());
                return;
            }
            if (!AreSampleRatesConsistent())
            {
                return;
            }
            DataLimitationMessage = string.Empty;
        }

        private bool IsDataAboveThreshold(long byteCount)
        {
            return byteCount > DataLoadingThreshold();
        }

        /// <summary>
        /// The setting is in megabytes. Multiplying by a long keeps the result 64-bit: the default
        /// of 3,072 MB is 3,221,225,472 bytes, beyond int's maximum of 2,147,483,647.
        /// </summary>
        private long DataLoadingThreshold()
        {
            return SettingsHelper.GetInt("Review.Data.LoadLimit", DefaultMaxLoadSizeInMb) * (1024L * 1024L);
        }

        /// <summary>
        /// format the size of the selected channels
        /// </summary>
        public string SizeOfChosenChannels
        {
            get
            {
                return ReviewDataFormatter.FormatDataSize(_channelSegmentSelectionTracker.TotalSize);
            }
        }

        /// <summary>
        /// format the limit for loading
        /// </summary>
        public string SizeLimitForLoading
        {
            get
            {
                return ReviewDataFormatter.FormatDataSize(DataLoadingThreshold());
            }
        }

        /// <summary>
        /// format the length of the selected as a percentage
        /// </summary>
        public double DataPercentageOfTotal
        {
            get
            {
                // This is a share of the load limit, not of the experiment: 1,610,612,736 bytes
                // against the default of 3,221,225,472 bytes gives 50. A limit of zero or less
                // returns 0 instead of dividing by it.
                if (_channelSegmentSelectionTracker != null && DataLoadingThreshold() > 0)
                {
                    return (double)_channelSegmentSelectionTracker.TotalSize / DataLoadingThreshold() * 100.0;
                }

                return 0.0f;
            }
        }

        /// <summary>
        /// subjects grouped by sampling method
        /// </summary>
        public List<SubjectTreeViewModel> SamplingGroups { get; private set; }

        /// <summary>
        /// Built in the constructor with one "All Signals" root and emptied by DoRequestClose.
        /// </summary>
        public List<SubjectTreeViewModel> SignalTypes { get; private set; }
        
        /// <summary>
        /// Subject items mark the experiment as changed when their SamplingMethod or PriorityIndex
        /// changes, so moving a subject between sampling groups counts as an experiment edit.
        /// </summary>
        private DataSelectionItemViewModel CreateItemViewModel(Subject s)
        {
            var viewModel = new DataSelectionItemViewModel(s);
            viewModel.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "SamplingMethod" || args.PropertyName == "PriorityIndex")
                {
                    Experiment.CurrExperiment.HasChanges = true;
                }
            };
            return viewModel;
        }

        /// <summary>
        /// Signal-type items get the same change marking as subject items.
        /// </summary>
        private DataSelectionItemViewModel CreateItemViewModel(ChannelSegment channelSegment)
        {
            var viewModel = new DataSelectionItemViewModel(channelSegment);
            viewModel.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "SamplingMethod" || args.PropertyName == "PriorityIndex")
                {
                    Experiment.CurrExperiment.HasChanges = true;
                }
            };
            return viewModel;
        }

        /// <summary>
        /// get the selected segment rules
        /// </summary>
        public List<ChannelSegment> SelectedSegments { get; set; }

        /// <summary>
        /// collect all the selected subjects
        /// </summary>
        public IEnumerable<Subject> SelectedSubjects
        {
            // Evaluated afresh on each read. Each subject appears at most once, because the groups
            // filter one list on different SamplingMethod values.
            get
            {
                return SamplingGroups.SelectMany(o => o.Children.Cast<DataSelectionItemViewModel>()).Where(o => o.IsSelected).Select(o => o.Subject);
            }
        }

        /// <summary>
        /// collect all the selected signal types
        /// </summary>
        public IEnumerable<string> SelectedSignalTypes
        {
            // Item names, matched against SignalType enum names in CalculateSelectedSegments and
            // stored as the definition's signal-type list.
            get
            {
                return SignalTypes.SelectMany(o => o.Children.Cast<DataSelectionItemViewModel>()).Where(o => o.IsSelected).Select(o => o.Name);
            }
        }

        /// <summary>
        /// split the segments between channels for easier lookup
        /// </summary>
        private Dictionary<long, IEnumerable<ChannelSegment>> SegmentsByChannel { get; set; }

        /// <summary>
        /// split the segments between subjectId for easier lookup
        /// </summary>
        private Dictionary<long, IEnumerable<ChannelSegment>> SegmentsBySubjectId { get; set; }

        #region dialog

        /// <summary>
        /// OK button
        /// </summary>
        public DelegateCommand OkCommand { get; private set; }

        /// <summary>
        /// close the dialog
        /// </summary>
        public void Ok()
        {
            // OK closes only after the checks in OnRequestClose pass.
            OnRequestClose(true);
        }

        /// <summary>
        /// Cancel button
        /// close the dialog
        /// </summary>
        public ICommand CancelCommand { get; private set; }

        public void Cancel()
        {
            // Cancel skips every check and any saving, and closes with a false result.
            OnRequestClose(false);
        }

        /// <summary>
        /// close the dialog
        /// </summary>
        /// <param name="result"></param>
        private void OnRequestClose(bool? result)
        {
            // On OK the dialog stays open when no data is selected, the save fails or a limitation
            // message remains. Saving runs before ValidateSegments, so a definition is written
            // even when validation then keeps the dialog open.
            var isValid = true;
            if (result == true)
            {
                // make sure we got data
                if (0 >= _channelSegmentSelectionTracker.TotalSize)
                {
                    MessageBox.Show("No data selected to load for Review", "Load Review Data Error");
                    return;
                }

                //don't allow close if the definitions fail to save
                if (!SaveDefinitions())
                {
                    return;
                }

                string errorDescription;
                if (!SegmentDataProvider.ValidateSegments(out errorDescription, _channelSegmentSelectionTracker.AggregateSelectedSegments()))
                {
                    DataLimitationMessage = errorDescription;
                }
                else
                {
                    UpdateDataLimitationMessage();
                }

                // A failed ValidateSegments shows its error; a success rechecks size and sample
                // rates.
                isValid = IsValid;
            }

            if (isValid)
            {
                // Closing needs a listener; without one the call returns without doing anything.
                if (RequestClose != null)
                {
                    RequestClose(this, new RequestCloseEventArgs { DialogResult = result });
                }
            }
        }
        #endregion
    }
}
