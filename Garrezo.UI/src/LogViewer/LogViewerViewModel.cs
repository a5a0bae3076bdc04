using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Garrezo.Log;
using Garrezo.Objects;

namespace Garrezo.UI.LogViewer
{
    /// <summary>
    /// View model of the modeless experiment log viewer. It reads the application's current
    /// experiment log through a query provider, newest entry first, and follows the log's count
    /// changes while it is open.
    /// </summary>
    public class LogViewerViewModel : NotifyPropertyChangedViewModel, IRequestClose, IFireRequestClose
    {
        private readonly ExperimentLog _experimentLog;
        private readonly ExperimentLogQueryProvider _queryProvider;

        /// <summary>
        /// False until the host has opened an experiment log and made it the current one.
        /// </summary>
        public static bool CanCreateLogViewerViewModel
        {
            get { return ExperimentLogInstanceTracker.CurrentAppLevelExperimentLog != null; }
        }

        public LogViewerViewModel(IMainUIState mainUIState)
        {
            MainUIState = mainUIState;
            _experimentLog = ExperimentLogInstanceTracker.CurrentAppLevelExperimentLog;
            _queryProvider = _experimentLog.CreateExperimentLogQueryProvider();
            _queryProvider.CountChanged += (sender, args) => Refresh();
            Entries = new ObservableCollection<ExperimentLogEntry>();
            RefreshCommand = new DelegateCommand(Refresh);
            PrintCommand = new DelegateCommand(() => _experimentLog.Print(Entries));
            CloseCommand = new RequestCloseCommand(this);
            Refresh();
        }

        public IMainUIState MainUIState { get; private set; }

        public ObservableCollection<ExperimentLogEntry> Entries { get; private set; }

        public ICommand RefreshCommand { get; private set; }
        public ICommand PrintCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }

        public bool FilterToHardwareEvents
        {
            get { return _queryProvider.FilterToHardwareEvents; }
            set { _queryProvider.FilterToHardwareEvents = value; OnPropertyChanged(); Refresh(); }
        }

        public bool FilterToDateRange
        {
            get { return _queryProvider.FilterToDateRange; }
            set { _queryProvider.FilterToDateRange = value; OnPropertyChanged(); Refresh(); }
        }

        public DateTime QueryStartTime
        {
            get { return _queryProvider.QueryStartTime; }
            set { _queryProvider.QueryStartTime = value; OnPropertyChanged(); Refresh(); }
        }

        public DateTime QueryEndTime
        {
            get { return _queryProvider.QueryEndTime; }
            set { _queryProvider.QueryEndTime = value; OnPropertyChanged(); Refresh(); }
        }

        /// <summary>
        /// Reloads every entry that passes the current filters.
        /// </summary>
        public void Refresh()
        {
            IList<ExperimentLogEntry> entries = _queryProvider.GetAll();
            Entries.Clear();
            foreach (var entry in entries)
                Entries.Add(entry);
        }

        public void Export(string destinationFilePath)
        {
            _experimentLog.Export(destinationFilePath, Entries);
        }

        public event EventHandler<RequestCloseEventArgs> RequestClose;

        public void DoRequestClose()
        {
            RequestClose?.Invoke(this, new RequestCloseEventArgs());
        }
    }
}
