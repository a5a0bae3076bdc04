/*
 * Code-behind for the subject configuration view. It keeps focus on the tree, places validation
 * popups, shows the digital display properties dialog, and lets a source label be dragged from the
 * content area onto another subject in the tree. During a drag, PreviewDrop and TryDrop both clear
 * every subject's drop highlight first. PreviewDrop then highlights the subject under the pointer.
 * TryDrop then copies the dragged source to that subject unless it is the same subject or already
 * has review data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Garrezo.Log;
using Garrezo.UI.Controls;
using Garrezo.UI.DragDrop;

namespace Garrezo.UI.SubjectConfig
{
    /// <summary>
    ///     Interaction logic for SubjectConfigView.xaml
    /// </summary>
    public partial class SubjectConfigView : UserControl, IDragDropImplementor
    {
        /// <summary>
        /// Carries the drag payload between CreateCustomPayload and TryDrop: the subject being
        /// shown and the label text naming the dragged source.
        /// </summary>
        private class CustomDragDropContext
        {
            public SubjectViewModel Subject { get; set; }

            public string SourceDescription { get; set; }
        }

        public SubjectConfigView()
        {
            InitializeComponent();
        }

        private SubjectConfigViewModel ViewModel
        {
            get { return (SubjectConfigViewModel)DataContext; }
        }

        protected override void OnInitialized( EventArgs e )
        {
            base.OnInitialized( e );

            treeView.Focus();
        }

        private void ExpandCollapseAll_OnClick( object sender, RoutedEventArgs e )
        {
            treeView.Focus();
        }

        /// <summary>
        /// Points each validation popup at the element just before it among its logical parent's
        /// children, so the popup must never be its parent's first child.
        /// </summary>
        private void ValidationPopup_OnLoaded( object sender, RoutedEventArgs e )
        {
            var popup = (Popup)sender;

            var parent = LogicalTreeHelper.GetParent( popup );
            var parentsChildren = LogicalTreeHelper.GetChildren( parent ).Cast<DependencyObject>().ToList();
            var index = parentsChildren.IndexOf( popup );
            popup.PlacementTarget = parentsChildren[index - 1] as UIElement;
        }

        private void DeleteSubject_Click( object sender, RoutedEventArgs e )
        {
            // Deferred to ApplicationIdle so the check sees the item source after the work queued
            // by the click has run. When the tree is empty, SelectedValuePath is set and then
            // cleared.
            Dispatcher.BeginInvoke( new Action(
                () =>
                {
                    if ( !treeView.TreeView.ItemsSource.Cast<object>().Any() )
                    {
                        treeView.TreeView.SelectedValuePath = ".";
                        treeView.TreeView.ClearValue( TreeView.SelectedValuePathProperty );
                    }
                } ), System.Windows.Threading.DispatcherPriority.ApplicationIdle );
        }

        private void TextBox_GotFocus( object sender, RoutedEventArgs e )
        {
            ( ( TextBox )sender ).SelectAll();
        }

        /// <summary>
        /// The dialog is modal and owned by this control's window. The experiment's parameters
        /// change only if the user presses OK.
        /// </summary>
        private void DigitalDisplayProperties_Click( object sender, RoutedEventArgs e )
        {
            var viewModel = new DigitalDisplayPropertiesViewModel( ViewModel.Experiment.DigitalDisplayParameters, ViewModel.Experiment, new WpfUserInterface() );
            var view = new DigitalDisplayPropertiesView { DataContext = viewModel };
            var window = WpfWindow.Create("Digital Display Properties", view);
            window.Owner = Window.GetWindow( this );
            window.ShowDialog();
        }

        Popup IDragDropImplementor.DragDropPreview
        {
            get { return DragDropPreview; }
        }

        /// <summary>
        /// Because this is an iterator, focus is cleared only when the caller starts enumerating.
        /// The element returned is the GroupItem that contains the drag source.
        /// </summary>
        public IEnumerable<FrameworkElement> GetElementsToDrag( FrameworkElement dragSource )
        {
            Keyboard.ClearFocus();

            //only the apperance group item can be dragged
            yield return dragSource.FindInVisualHierarchy<GroupItem>();
        }

        /// <summary>
        /// Assumes the drag source is a Label whose content is a string, and that the content area
        /// shows a SubjectViewModel. Any other type makes the cast throw.
        /// </summary>
        object IDragDropImplementor.CreateCustomPayload( FrameworkElement dragSource )
        {
            return new CustomDragDropContext
            {
                SourceDescription = ( string )( ( Label )dragSource ).Content,
                Subject = ( SubjectViewModel )contentArea.Content
            };
        }

        /// <summary>
        /// Clears every highlight first so that only the subject currently under the pointer stays
        /// marked.
        /// </summary>
        void IDragDropImplementor.PreviewDrop( object customPayload )
        {
            ClearDropPreview();
            var target = treeView.GetTargetSubject();

            if ( target != null )
            {
                target.IsPreviewingDrop = true;
            }
        }

        bool IDragDropImplementor.TryDrop( object customPayload )
        {
            var payload = ( CustomDragDropContext )customPayload;
            ClearDropPreview();

            var target = treeView.GetTargetSubject();

            // A missing target or a drop onto the source's own subject returns false without
            // copying anything.
            if ( target != null &&
                 target != payload.Subject )
            {
                try
                {
                    // A source subject that has already acquired data is refused with a message
                    // before any copy is attempted.
                    if ( payload.Subject.HasReviewData() )
                    {
                        MessageBox.Show( "Subject cannot be moved since it has already acquired data.", "Error", MessageBoxButton.OK );
                        return false;
                    }
                    payload.Subject.CopySourceTo( target, payload.SourceDescription );

                    return true;
                }
                catch ( InvalidOperationException ex )
                {
                    MessageBox.Show( ex.Message, "Error", MessageBoxButton.OK );
                }
            }

            return false;
        }

        /// <summary>
        /// Resets the highlight on every subject in the view model's collection, not only the one
        /// marked last.
        /// </summary>
        private void ClearDropPreview()
        {
            var viewModel = ( SubjectConfigViewModel )DataContext;

            foreach ( var subjectViewModel in viewModel.Subjects.SourceCollection.Cast<SubjectViewModel>() )
            {
                subjectViewModel.IsPreviewingDrop = false;
            }
        }
    }
}
