/*
 * Collects the hardware notifications raised by the sampling manager into a list sorted by subject
 * name and then by ZalsavioId, and raises a flag when one reaches warning severity. For each
 * event, the handler builds a HardwareNotification, which captures the subject's name once,
 * removes the entries it supersedes and adds the new one. The collection's InsertItem override
 * then places it in order. The flag stays set until ClearAll or an outside caller resets it. A
 * command asks the window that owns the application's main window to show the experiment log by
 * sending it a Win32 command message.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Garrezo.Objects;
using Garrezo.SamplingManager;
using Subject = Garrezo.Objects.Subject;

namespace Garrezo.UI.SamplingControl
{
    public class HardwareNotificationViewModel : NotifyPropertyChangedViewModel
    {
        /// <summary>
        /// Win32 SendMessage is synchronous, so the call returns only after the target window has
        /// processed the message.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        private bool _notificationCond;

        public SortedHardwareNotificationsObservableCollection HardwareNotifications { get; private set; }

        /// <summary>
        /// Bound indicator that a notification of WARNING severity or higher has arrived. The event
        /// handler only ever sets it to true, and ClearAll or an outside setter clears it. Every
        /// set raises PropertyChanged, even when the value does not change.
        /// </summary>
        public bool NotificationCondition
        {
            get { return _notificationCond; }
            set
            {
                _notificationCond = value;
                OnPropertyChanged(() => NotificationCondition);
            }
        }

        public HardwareNotificationViewModel(ISamplingManager samplingManager)
        {
            HardwareNotifications = new SortedHardwareNotificationsObservableCollection();
            NotificationCondition = false;
            // Notifications arrive only through this subscription, and the list starts empty.
            samplingManager.ZalsavioEngineEventHandler += SamplingManagerOnZalsavioEngineEventHandler;
            // The command does nothing when there is no current Application, no main window, or
            // the main window has no Win32 owner.
            OpenExperimentLogCommand = new DelegateCommand(
                () =>
                {
                    Window window = null;
                    IntPtr ownerWindowHandle = IntPtr.Zero;

                    if (Application.Current != null)
                    {
                        window = Application.Current.MainWindow;
                    }
                    if (window != null)
                    {
                        var winInteropHelper = new WindowInteropHelper(window);
                        // Owner is the handle of the window that owns the WPF main window, not the
                        // main window's own handle, so the message goes to the hosting window.
                        ownerWindowHandle = winInteropHelper.Owner;

                        if (ownerWindowHandle != IntPtr.Zero)
                        {
                            // 0x111 is the standard Win32 WM_COMMAND message. The command id
                            // travels in wParam and lParam is zero, as for a menu command.
                            const int WM_COMMAND = 0x111;
                            const int ID_EXPERIMENT_VIEW_LOG = 40241;
                            SendMessage(ownerWindowHandle, WM_COMMAND, new IntPtr(ID_EXPERIMENT_VIEW_LOG), IntPtr.Zero);
                        }
                    }
                });
        }

        /// <summary>
        /// Empties the list and lowers the flag; on an ObservableCollection, Clear raises a single
        /// Reset change rather than one removal per item.
        /// </summary>
        public void ClearAll()
        {
            HardwareNotifications.Clear();
            NotificationCondition = false;

        }

        private void SamplingManagerOnZalsavioEngineEventHandler(object sender, SamplingManagerEventArgs samplingManagerEventArgs)
        {
            // Built before the removals, so the subject name is looked up in the current
            // experiment when the event arrives.
            var hnObject = new HardwareNotification(samplingManagerEventArgs);

            // A non-zero subject id replaces every earlier notification for that subject, whatever
            // its ZalsavioId. With a null or zero subject id, only an entry with the same ZalsavioId and
            // the exact same SubjectId is replaced, so null and 0 do not match each other.
            if (samplingManagerEventArgs.SubjectId != null && 0 != samplingManagerEventArgs.SubjectId)
            {
                HardwareNotifications.Remove(x => x.NotificationArgs.SubjectId == samplingManagerEventArgs.SubjectId);
            }
            else if(samplingManagerEventArgs.ZalsavioId!= null)
            {
                // If the ZalsavioId's text is empty, earlier entries stay and the new one is added
                // next to them.
                if (samplingManagerEventArgs.ZalsavioId.ToString().Length > 0)
                {
                    HardwareNotifications.Remove(x => x.NotificationArgs.ZalsavioId == samplingManagerEventArgs.ZalsavioId &&
                                                      x.NotificationArgs.SubjectId == samplingManagerEventArgs.SubjectId);
                }
            }

            // Add goes through the InsertItem override, so the new entry lands in its sorted
            // position rather than at the end.
            HardwareNotifications.Add(hnObject);
            // Only severities at or above WARNING raise the flag. Lower ones are listed but leave
            // the flag as it was, so an earlier warning still shows.
            if (samplingManagerEventArgs.Severity >= StandardError.StandardErrors.WARNING)
            {   
                NotificationCondition = true;

            }
            OnPropertyChanged("HardwareNotifications");
            OnPropertyChanged("NotificationsSortedBySubject");
        }
        public ICommand OpenExperimentLogCommand { get; private set; }

        /// <summary>
        /// Pairs the raw event arguments with the subject name resolved when the notification was
        /// created; renaming or removing the subject later does not change the stored name.
        /// </summary>
        public class HardwareNotification
        {
            readonly private string _subject;
            public readonly SamplingManagerEventArgs NotificationArgs;

            public HardwareNotification(SamplingManagerEventArgs args)
            {
                NotificationArgs = args;
                // Subject is the matching subject's name, or empty when the event has no SubjectId
                // or no subject in the current experiment has that id.
                if (NotificationArgs.SubjectId != null)
                {
                    var id = NotificationArgs.SubjectId.Value;
                    // Reads Experiment.CurrExperiment at construction, so a current experiment
                    // must exist whenever an event carries a subject id.
                    var sub = Experiment.CurrExperiment.Subjects.Find(x => x.SubjectId == id);
                    _subject = sub == null ? "" : sub.Name;
                }
                else
                {
                    _subject = "";
                }
            }

            public string Message
            {
                get
                {
                    return NotificationArgs.Message;
                }
            }
            public string Subject
            {
                get
                {
                    return _subject;
                }
            }
        }
        /// <summary>
        /// In ObservableCollection, Add and Insert both route through InsertItem, so every
        /// insertion keeps the sort order.
        /// </summary>
        public class SortedHardwareNotificationsObservableCollection : ObservableCollection<HardwareNotification>
        {
            /// <summary>
            /// The requested index is ignored. A binary search orders by Subject (ordinal), then by
            /// ZalsavioId ascending. An equal ZalsavioId goes after the existing entries, so they keep
            /// arrival order.
            /// </summary>
            protected override void InsertItem(int index, HardwareNotification item)
            {
                // low and high bound the half-open range where the item may go, and low is the
                // insertion point when the loop ends. With a null Subject the search is skipped
                // and the item goes first.
                int low = 0;
                int high = this.Count;

                if (null != item.Subject)
                {
                    while (low < high)
                    {
                        // Example: existing entries "A"/1, "A"/3, "B"/2 and a new "A"/3. At middle
                        // 1 the subjects match and 3 is not greater than 3, so low becomes 2. At
                        // middle 2, "B" sorts after "A", so high becomes 2. The item goes in at 2,
                        // after the existing "A"/3.
                        int middle = (low + high) / 2;
                        int comparison = String.Compare(this[middle].Subject, item.Subject, System.StringComparison.Ordinal);
                        if (comparison == 0)
                        {
                            // If either ZalsavioId is null the search stops, and the item goes at the
                            // current low bound, which can fall inside a run with the same
                            // subject.
                            if(null == this[middle].NotificationArgs.ZalsavioId || null == item.NotificationArgs.ZalsavioId)
                            {
                                break;
                            }

                            if(this[middle].NotificationArgs.ZalsavioId.Value.CompareTo(item.NotificationArgs.ZalsavioId.Value) > 0)
                            {
                                high = middle;
                            }
                            else
                            {
                                low = middle + 1;
                            }
                        }
                        else if (comparison > 0)
                        {
                            high = middle;
                        }
                        else
                        {
                            low = middle + 1;
                        }
                    }
                }

                base.InsertItem(low, item);
            }
        }
    }
}
