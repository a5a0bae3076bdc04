/*
 * Code-behind for a progress window that forwards mouse clicks to the bound view model's label
 * action. Once its native window exists, it hides the minimize and maximize buttons and disables
 * the close button, so the user cannot close the window from its title bar.
 */
using System;
using System.Windows;
using Garrezo.UI.Extensions;

namespace Garrezo.UI
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml.
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
        }

        private void UIElement_OnMouseDown(object sender, RoutedEventArgs e)
        {
            // Clicks do nothing unless the data context is a ProgressViewModel and its
            // ClickLabelAction has been set.
            if (DataContext is ProgressViewModel)
            {
                var viewModel = DataContext as ProgressViewModel;
                if (viewModel.ClickLabelAction != null)
                {
                    viewModel.ClickLabelAction();
                }
            }
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            // The title-bar changes below need the native window handle, which WPF has created by
            // the time this override runs.
            base.OnSourceInitialized(e);
            // Prevent maximize and minimize.
            this.HideMinimizeAndMaximizeButtons();
            // Prevent closing of window.
            this.DisableCloseButton();
        }
    }

}
