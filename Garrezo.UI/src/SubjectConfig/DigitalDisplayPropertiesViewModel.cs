/*
 * Lets a dialog edit an experiment's DigitalDisplayParameters without changing them until the user
 * confirms. The constructor copies the model's values into the view model's own properties. Ok
 * writes them back and raises RequestClose with true, while Cancel raises it with false and writes
 * nothing. The timer has no flag of its own in the model: it counts as enabled when TimerCondition
 * is not None, and Ok turns a disabled timer back into None. Turning the timer on is refused once
 * the subjects already use 33 digital displays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Garrezo.Objects;

namespace Garrezo.UI.SubjectConfig
{
    public class DigitalDisplayPropertiesViewModel : NotifyPropertyChangedViewModel, IRequestClose
    {
        private readonly DigitalDisplayParameters _model;
        private readonly Experiment _parentExperiment;
        private readonly IUserInterface _userInterface;
        private bool _isTimerEnabled;

        /// <summary>
        /// The model is only read here and written only in Ok, so closing the dialog any other way
        /// leaves it untouched.
        /// </summary>
        public DigitalDisplayPropertiesViewModel(DigitalDisplayParameters model, Experiment parentExperiment, IUserInterface userInterface)
        {
            _model = model;
            _parentExperiment = parentExperiment;
            _userInterface = userInterface;

            IsAlwaysOnTop = _model.IsAlwaysOnTop;

            // A SortDescription with a null property name sorts the items by their own value, so
            // font names appear in alphabetical order.
            AvailableFonts = (ListCollectionView)CollectionViewSource.GetDefaultView(DigitalDisplayParameters.AllFonts.Value);
            AvailableFonts.SortDescriptions.Add( new SortDescription( null, ListSortDirection.Ascending ) );
            SelectedFont = _model.SelectedFontFamily ?? "Arial Unicode MS";

            // This goes through the property setter, not the field, so the display limit check
            // also runs here. If the model has a timer but the subjects already hold 33 or more
            // displays, the user is notified and the timer opens as disabled.
            IsTimerEnabled = _model.TimerCondition != TimerCondition.None;
            AvailableTimerConditions = new List<TimerConditionViewModel>
                {
                    new TimerConditionViewModel{Condition = TimerCondition.Up, Description = "Timer Up"},
                    new TimerConditionViewModel { Condition = TimerCondition.Down, Description = "Timer Down" }
                };
            // When the model's condition is None, neither entry matches and "Timer Up" is
            // preselected, so re-enabling the timer always starts from a valid choice.
            SelectedTimerCondition = AvailableTimerConditions.FirstOrDefault(b => b.Condition == _model.TimerCondition) ?? AvailableTimerConditions.First();

            AvailableTimerActions = new List<TimerActionViewModel>
                {
                    new TimerActionViewModel{Action = TimerActionOnCompletion.Alarm, Description = "Go into Alarm Condition"},
                    new TimerActionViewModel{Action = TimerActionOnCompletion.ResetAutomatically, Description = "Reset Timer Automatically"}
                };
            // Single throws if the model's action matches neither entry, so the model must hold
            // Alarm or ResetAutomatically.
            SelectedTimerAction = AvailableTimerActions.Single(b => b.Action == _model.TimerActionOnCompletion);
            TimerLabel = _model.TimerLabel;
            TimerDuration = _model.TimerDuration;
            TimerTextColor = _model.TimerTextColor;
            TimerBackgroundColor = _model.TimerBackgroundColor;

            OkCommand = new DelegateCommand(Ok);
            CancelCommand = new DelegateCommand(() => OnRequestClose(false));
        }

        public bool IsAlwaysOnTop { get; set; }

        public ListCollectionView AvailableFonts { get; set; }

        public string SelectedFont { get; set; }

        public bool IsTimerEnabled
        {
            get { return _isTimerEnabled; }
            set
            {
                // The check runs only for a real change from off to on. Turning the timer off
                // never hits the limit.
                if (_isTimerEnabled != value)
                {
                    if (value)
                    {
                        // Limit is 32 alarms now back to 33 Channel Digital Displays.
                        int digitalDisplayCount = _parentExperiment.Subjects.Sum(s => s.GetDigitalDisplayCount());
                        // This counts only subject displays; the timer itself is not added.
                        // Example: subjects with 20 and 13 displays give 33, so the request is
                        // refused and the field stays false.
                        if (digitalDisplayCount >= 33)
                        {
                            _userInterface.Notify(string.Format("A maximum of {0} digital displays can be enabled", 33), "Error");
                            return;
                        }
                    }

                    _isTimerEnabled = value;
                    OnPropertyChanged(() => IsTimerEnabled);
                }
            }
        }

        public IList<TimerConditionViewModel> AvailableTimerConditions { get; set; }

        public TimerConditionViewModel SelectedTimerCondition { get; set; }

        public IList<TimerActionViewModel> AvailableTimerActions { get; set; }

        public TimerActionViewModel SelectedTimerAction { get; set; }

        public string TimerLabel { get; set; }

        public TimeSpan TimerDuration { get; set; }

        public int TimerTextColor { get; set; }

        public int TimerBackgroundColor { get; set; }

        public ICommand OkCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public event EventHandler<RequestCloseEventArgs> RequestClose;

        /// <summary>
        /// Copies every edited value back in one step, then asks the view to close with a positive
        /// result.
        /// </summary>
        private void Ok(object obj)
        {
            _model.IsAlwaysOnTop = IsAlwaysOnTop;
            _model.SelectedFontFamily = SelectedFont;
            // If the timer is disabled, None is stored whatever condition is selected in the list.
            _model.TimerCondition = IsTimerEnabled ? SelectedTimerCondition.Condition : TimerCondition.None;
            _model.TimerActionOnCompletion = SelectedTimerAction.Action;
            _model.TimerLabel = TimerLabel;
            _model.TimerDuration = TimerDuration;
            _model.TimerTextColor = TimerTextColor;
            _model.TimerBackgroundColor = TimerBackgroundColor;
            OnRequestClose(true);
        }

        /// <summary>
        /// The nullable result is passed on as the dialog result: true from Ok, false from Cancel.
        /// </summary>
        private void OnRequestClose(bool? result)
        {
            if (RequestClose != null)
            {
                RequestClose(this, new RequestCloseEventArgs { DialogResult = result });
            }
        }
    }

    /// <summary>
    /// Pairs a TimerCondition with the text shown in the condition list.
    /// </summary>
    public class TimerConditionViewModel
    {
        public TimerCondition Condition { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// Pairs a completion action with the text shown in the action list.
    /// </summary>
    public class TimerActionViewModel
    {
        public TimerActionOnCompletion Action { get; set; }

        public string Description { get; set; }
    }
}
