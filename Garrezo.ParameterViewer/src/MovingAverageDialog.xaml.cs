/*
 * Modal dialog that gathers moving-average settings: the averaging interval, whether to align
 * intervals, and the alignment start time of day. The dialog is its own DataContext, so the XAML
 * binds straight to these properties and is refreshed through PropertyChanged. OK checks that the
 * interval is greater than zero and at most 7 days, and that the alignment start is at most one
 * day. Only then does it set DialogResult to true.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

using Garrezo.ParameterViewer.Annotations;


namespace Garrezo.ParameterViewer
{
    /// <summary>
    /// Interaction logic for MovingAverageDialog.xaml
    /// </summary>
    public partial class MovingAverageDialog : Window, INotifyPropertyChanged
    {
        public MovingAverageDialog()
        {
            InitializeComponent();

            // This is set before DataContext, so the first binding pass already sees alignment
            // switched on.
            AlignIntervals = true;

            DataContext = this;
        }


        public TimeSpan AveragingInterval
        {
            get { return _averagingInterval; }
            set
            {
                _averagingInterval = value;
                OnPropertyChanged();
            }
        }
        

        public bool AlignIntervals
        {
            get
            {
                return _alignIntervals; 
            }
            set
            {
                // The equality guard skips notifications when nothing changed. The
                // AveragingInterval setter has no such guard and always notifies.
                if (_alignIntervals == value)
                {
                    return;
                }
                _alignIntervals = value;
                OnPropertyChanged();
                // Also notifies on AlignmentStart so that anything bound to it is re-read whenever
                // alignment is switched on or off.
                OnPropertyChanged("AlignmentStart");
            }
        }


        public TimeSpan AlignmentStart
        {
            get { return _alignmentStart; }
            set
            {
                if (value == _alignmentStart)
                {
                    return;
                }
                _alignmentStart = value;
                OnPropertyChanged();
            }
        }


        private void ButtonOK_OnClick(object sender, RoutedEventArgs e)
        {
            // A zero interval is rejected along with negative ones.
            if (TimeSpan.Zero >= AveragingInterval)
            {
                MessageBox.Show(this, "Averaging interval must be greater than zero.");
                return;
            }

            if (AveragingInterval > TimeSpan.FromDays(7))
            {
                MessageBox.Show(this, "Averaging interval must be less than, or equal to, 7 days.");
                return;
            }

            if (AlignmentStart > TimeSpan.FromDays(1))
            {
                MessageBox.Show("Alignment time must be less than 24:00:00");
                return;
            }
           
            DialogResult = true;
        }


        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }


        #region Private data

        private TimeSpan _averagingInterval;
        private TimeSpan _alignmentStart;
        private bool _alignIntervals;

        #endregion


        #region Required boilerplate code because WPF is ugly.

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate to a local keeps it from turning null between the check and the
            // call if the last subscriber detaches in between.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }

}
