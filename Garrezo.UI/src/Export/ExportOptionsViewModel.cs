/*
 * Backs the export options window. It reads the experiment's earliest and latest result times for
 * the date filter, holds the export flags, and groups the experiment's subjects by sampling method
 * for selection. The three groups are live-filtered views over one shared list of subject view
 * models, so a subject whose sampling method changes moves to another group. Any group change
 * makes the export command re-check whether it can run. The view model is itself the parameter
 * passed to DoExport, which reads the chosen subjects through IExportOptionsRetriever and then
 * calls DoRequestClose.
 */
using Garrezo.Objects;
using Garrezo.UI.SamplingControl;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Garrezo.UI.Export {
    class ExportOptionsViewModel : NotifyPropertyChangedViewModel, IRequestClose, IFireRequestClose, Garrezo.Objects.IExportOptionsRetriever {
        private readonly TimeZoneInfo _experimentTimeZoneInfo;

        public ExportOptionsViewModel() {
            // The database is opened only to read the overall result time range, and it is
            // disposed before the groups are built.
            using (var resultsDatabase = new ResultsDatabase(Experiment.CurrExperiment, Experiment.CurrExperiment.GlobalSettings.ExperimentTimeZoneID)) {
                DateTime? earliest = resultsDatabase.MinResultTime;
                _experimentTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(Experiment.CurrExperiment.GlobalSettings.ExperimentTimeZoneID);
                if (earliest.HasValue) {
                    // Both bounds must come back as UTC, or this throws. A minimum equal to
                    // DateTime.MinValue sets ContainsInvalidDates. With no results, the
                    // displayable times keep their default values.
                    if (earliest.Value.Kind != DateTimeKind.Utc)
                        throw new Exception("Max Date time for filtering has to be retrieved as UTC");
                    if (earliest.Value == DateTime.MinValue) {
                        ContainsInvalidDates = true;
                    }
                    // Stored in the experiment's time zone: in a UTC+2 zone, an earliest result at
                    // 08:00 UTC shows as 10:00.
                    DisplayableStartDateTime = TimeZoneInfo.ConvertTimeFromUtc(earliest.Value.ToUniversalTime(), _experimentTimeZoneInfo);                    
                }
                var latest = resultsDatabase.MaxResultTime;
                if (latest.HasValue) {
                    if (latest.Value.Kind != DateTimeKind.Utc)
                        throw new Exception("Max Date time for filtering has to be retrieved as UTC");                    
                    
                    DisplayableEndDateTime  = TimeZoneInfo.ConvertTimeFromUtc(latest.Value.ToUniversalTime(), _experimentTimeZoneInfo);
                }
            }
            
            // Default options: the whole experiment, with one sheet per subject, pivot-compatible
            // sheets and no aggregate export.
            ExportEntireExperiment = true;
            SubjectSheets = true;
            AggregateExport = false;
            PivotCompatibleSheets = true;

            var allSubjectsViewModel = Experiment.CurrExperiment.Subjects.Select(CreateSubjectSamplingViewModel).ToList();

            MasterSamplingGroups = new List<SubjectTreeViewModel>();
            SamplingGroups = new List<SubjectTreeViewModel>();
            // Each view sorts subjects by name and shows only one sampling method. Live filtering
            // re-applies the filter when SamplingMethod or State changes, rather than only when
            // the view is refreshed.
            var continuousCollectionView = new ListCollectionView(allSubjectsViewModel);
            continuousCollectionView.SortDescriptions.Add(new SortDescription(nameof(SubjectSamplingViewModel.Name), ListSortDirection.Ascending));
            continuousCollectionView.Filter = s => ((SubjectSamplingViewModel)s).SamplingMethod == SamplingTypeID.Continuous;
            continuousCollectionView.IsLiveFiltering = true;
            continuousCollectionView.LiveFilteringProperties.Add(nameof(SubjectSamplingViewModel.SamplingMethod));
            continuousCollectionView.LiveFilteringProperties.Add(nameof(SubjectSamplingViewModel.State));
            var continuousSamplingGroup = new SubjectTreeViewModel() { Name = "Continuous Group", Children = continuousCollectionView, ShouldSelectAll = true };
            continuousSamplingGroup.PropertyChanged += SamplingGroup_PropertyChanged;
            SamplingGroups.Add(continuousSamplingGroup);
            MasterSamplingGroups.Add(continuousSamplingGroup);
            var schedule1CollectionView = new ListCollectionView(allSubjectsViewModel);
            schedule1CollectionView.SortDescriptions.Add(new SortDescription(nameof(SubjectSamplingViewModel.Name), ListSortDirection.Ascending));
            schedule1CollectionView.Filter = s => ((SubjectSamplingViewModel)s).SamplingMethod == SamplingTypeID.Schedule1;
            schedule1CollectionView.IsLiveFiltering = true;
            schedule1CollectionView.LiveFilteringProperties.Add(nameof(SubjectSamplingViewModel.SamplingMethod));
            schedule1CollectionView.LiveFilteringProperties.Add(nameof(SubjectSamplingViewModel.State));
            var schedule1SamplingGroup = new SubjectTreeViewModel() { Name = "Schedule 1", Children = schedule1CollectionView, ShouldSelectAll = true };
            schedule1SamplingGroup.PropertyChanged += SamplingGroup_PropertyChanged;
            SamplingGroups.Add(schedule1SamplingGroup);
            MasterSamplingGroups.Add(schedule1SamplingGroup);
            var schedule2CollectionView = new ListCollectionView(allSubjectsViewModel);
            schedule2CollectionView.SortDescriptions.Add(new SortDescription(nameof(SubjectSamplingViewModel.Name), ListSortDirection.Ascending));
            schedule2CollectionView.Filter = s => ((SubjectSamplingViewModel)s).SamplingMethod == SamplingTypeID.Schedule2;
            schedule2CollectionView.IsLiveFiltering = true;
            schedule2CollectionView.LiveFilteringProperties.Add(nameof(SubjectSamplingViewModel.SamplingMethod));
            schedule2CollectionView.LiveFilteringProperties.Add(nameof(SubjectSamplingViewModel.State));
            var schedule2SamplingGroup = new SubjectTreeViewModel() { Name = "Schedule 2", Children = schedule2CollectionView, ShouldSelectAll = true };
            schedule2SamplingGroup.PropertyChanged += SamplingGroup_PropertyChanged;
            SamplingGroups.Add(schedule2SamplingGroup);
            MasterSamplingGroups.Add(schedule2SamplingGroup);
        }

        /// <summary>
        /// Any group property change can affect which subjects are selected, so the export
        /// command's CanExecute is queried again.
        /// </summary>
        private void SamplingGroup_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            _doExportCommand.FireCanExecuteChanged();
        }

       public List<SubjectTreeViewModel> SamplingGroups { get; private set; }
        public List<SubjectTreeViewModel> MasterSamplingGroups { get; private set; }

        /// <summary>
        /// Field initializers run before the constructor body, so this command already exists when
        /// the constructor subscribes the groups to the handler that uses it. DoExport receives the
        /// command parameter, which is expected to be this view model.
        /// </summary>
        private readonly DelegateCommand _doExportCommand = new DelegateCommand(DoExport.Execute, DoExport.CanExecute);

        /// <summary>
        /// Changing a subject's sampling method or priority in this window marks the experiment as
        /// changed.
        /// </summary>
        private SubjectSamplingViewModel CreateSubjectSamplingViewModel(Subject s) {
            SubjectSamplingViewModel subjSamplignViewModel = new SubjectSamplingViewModel(s, null, null, null);
            subjSamplignViewModel.PropertyChanged += (sender, args) => {
                if (args.PropertyName == nameof(SubjectSamplingViewModel.SamplingMethod) ||
                    args.PropertyName == nameof(SubjectSamplingViewModel.PriorityIndex)) {
                    Experiment.CurrExperiment.HasChanges = true;
                }
            };

            return subjSamplignViewModel;
        }

        public SubjectTreeViewModel UnassignedSubjects { get; private set; }
        public event EventHandler<RequestCloseEventArgs> RequestClose;
        public ICommand CloseCommand => new RequestCloseCommand(this);
        /// <summary>
        /// Used by Excel button so user can execute export 
        /// </summary>
        public ICommand DoExportCommand => _doExportCommand;
        /// <summary>
        /// Lists every subject whose own results have a minimum time of DateTime.MinValue or a
        /// maximum of DateTime.MaxValue, and shows them in ExportErrorMessage. The dialog is owned
        /// by the active window, or has no owner when no window is active.
        /// </summary>
        public ICommand ViewInvalidDateTimes { get; } = new DelegateCommand(() => {
            var invalidExportSubjectList = new List<string>();
            using (var resultsDatabase = new ResultsDatabase(Experiment.CurrExperiment, Experiment.CurrExperiment.GlobalSettings.ExperimentTimeZoneID)) {
                foreach (var subject in Experiment.CurrExperiment.Subjects) {
                    var minSubjectResultTime = resultsDatabase.GetSubjectShard(subject).MinResultTime;
                    var maxSubjectResultTime = resultsDatabase.GetSubjectShard(subject).MaxResultTime;
                    if (minSubjectResultTime == DateTime.MinValue || maxSubjectResultTime == DateTime.MaxValue) {
                        invalidExportSubjectList.Add(subject.Name);
                    }
                }
            }

            var dialog = new ExportErrorMessage(invalidExportSubjectList) { Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(w => w.IsActive), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.ShowDialog();
        });

        /// <summary>
        /// Cleanup runs only while something listens to RequestClose. Group handlers are detached
        /// and both group lists are emptied, so SubjectsToExport is empty afterwards.
        /// </summary>
        public void DoRequestClose() {
            if (RequestClose != null) {
                foreach (var subjViewModel in SamplingGroups) {
                    subjViewModel.PropertyChanged -= SamplingGroup_PropertyChanged;
                }

                SamplingGroups.Clear();
                MasterSamplingGroups.Clear();

                RequestClose(this, new RequestCloseEventArgs());
            }
        }
        public bool ExportEntireExperiment { get; set; }
        public bool ExportOnlyDefinition { get; set; }
        private bool _exportDateTimeFilter;
        public bool ExportDateTimeFilter {
            get { return _exportDateTimeFilter; }
            set {
                _exportDateTimeFilter = value;
                OnPropertyChanged(()=> ExportDateTimeFilter);
            }
        }

        /// <summary>
        /// UTC forms of the displayed times: in a UTC+2 zone, 10:00 displayed becomes 08:00 UTC.
        /// </summary>
        public DateTime StartDateTime => ToUtc(DisplayableStartDateTime);
        public DateTime EndDateTime => ToUtc(DisplayableEndDateTime);

        // Converted by the experiment zone's offset, so a time that its clock skips still converts.
        private DateTime ToUtc(DateTime displayed)
        {
            displayed = DateTime.SpecifyKind(displayed, DateTimeKind.Unspecified);
            return DateTime.SpecifyKind(displayed - _experimentTimeZoneInfo.GetUtcOffset(displayed), DateTimeKind.Utc);
        }
        public DateTime DisplayableStartDateTime { get; set; }
        public DateTime DisplayableEndDateTime { get; set; }

        public bool ContainsInvalidDates { get; set; }
        private bool _includeExperimentLog;
        public bool IncludeExperimentLog {
            get {
                return _includeExperimentLog;
            }
            set {
                _includeExperimentLog = value;
                OnPropertyChanged(()=> IncludeExperimentLog);
                _doExportCommand.FireCanExecuteChanged();
            }
        }

        /// <summary>
        /// Re-evaluated on each read, so it reflects the current selection. Each group shows only
        /// one sampling method, so a subject appears at most once. Subjects whose method is none of
        /// the three are never exported.
        /// </summary>
        public IEnumerable<Subject> SubjectsToExport => MasterSamplingGroups.SelectMany(o => o.Children.Cast<SubjectSamplingViewModel>()).Where(o => o.IsSelected).Select(o => o.Subject);
        public bool AggregateExport { get; set; }
        public bool PivotCompatibleSheets { get; set; }
        private bool _subjectSheets;
        public bool SubjectSheets {
            get {
                return _subjectSheets;
            }
            set {
                _subjectSheets = value;
                OnPropertyChanged(()=> SubjectSheets);
            }
        }
    }
}
