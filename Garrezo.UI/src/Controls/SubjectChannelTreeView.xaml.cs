/*
 * Wraps a TreeView of subjects and channels, exposes its selection with change notification, and
 * finds the subject under the cursor, for example during drag and drop. SelectedValue is read
 * straight from the TreeView, and each SelectedItemChanged raises PropertyChanged for it so that
 * bindings read it again. GetTargetSubject hit-tests at the cursor position and stops at the first
 * hit it can resolve to a subject.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Garrezo.UI.DragDrop;
using Garrezo.UI.SubjectConfig;

namespace Garrezo.UI.Controls
{
    public partial class SubjectChannelTreeView : UserControl, INotifyPropertyChanged
    {
        public static readonly DependencyProperty ShowChannelCheckBoxesProperty = 
            DependencyProperty.Register("ShowChannelCheckBoxes", typeof(bool), typeof(SubjectChannelTreeView), 
                                        new FrameworkPropertyMetadata(false));
        public SubjectChannelTreeView()
        {
            InitializeComponent();

            // SelectedValue has no stored value of its own, so this handler is its only change
            // notification.
            treeView.SelectedItemChanged += (o, e) =>
            {
                if (PropertyChanged != null) 
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectedValue"));
            };
        }

        public TreeView TreeView
        {
            get { return treeView; }
        }

        public object SelectedValue
        {
            get { return treeView.SelectedValue; }
        }

        public bool ShowChannelCheckBoxes
        {
            get { return (bool)GetValue(ShowChannelCheckBoxesProperty); }
            set { SetValue(ShowChannelCheckBoxesProperty, value); }
        }

        /// <summary>
        /// Returns null when nothing under the cursor resolves to a subject.
        /// </summary>
        public SubjectViewModel GetTargetSubject()
        {
            SubjectViewModel targetSubject = null;
            // Visual hits arrive from the topmost element outward, and the first element whose
            // DataContext is a subject wins. A channel counts as its owning subject only when this
            // control's DataContext is a SubjectConfigViewModel.
            HitTestResultCallback myHitTestResult = delegate(HitTestResult result)
            {
                var fe = result.VisualHit as FrameworkElement;
                if (fe != null)
                {
                    targetSubject = fe.DataContext as SubjectViewModel;
                    if (targetSubject != null)
                    {
                        return HitTestResultBehavior.Stop;
                    }

                    var channelViewModel = fe.DataContext as ChannelViewModel;
                    if (channelViewModel != null)
                    {
                        if (DataContext is SubjectConfigViewModel)
                        {
                            var subjectViewModel = (SubjectConfigViewModel)DataContext;
                            targetSubject = subjectViewModel.GetSubjectByChannel(channelViewModel);
                            return HitTestResultBehavior.Stop;
                        }
                        else if (DataContext is System.Windows.Data.ListCollectionView)
                        {
                            //If showing all subjects, then we don't want any target when the mouse is over a channel
                            targetSubject = null;
                            // Continue lets the search go on, so a later hit whose DataContext is
                            // a subject can still become the result.
                            return HitTestResultBehavior.Continue;
                        }
                    }
                }
                // Hits that are not FrameworkElements, or that carry any other DataContext, are
                // passed over.
                return HitTestResultBehavior.Continue;
            }; 

            // Create the point and then do a hit test against the tree view
            var point = DragDropHelper.GetCursorPosition(treeView);
            var hitTestParameters = new PointHitTestParameters(point);

            // The null filter lets every visual be tested, and the callback decides when to stop.
            VisualTreeHelper.HitTest(treeView, null, myHitTestResult, hitTestParameters);

            return targetSubject;
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
