using System;
using System.Windows;
using System.Windows.Interop;
using System.Collections.Generic;
using Garrezo.UI.StartReview;
using Garrezo.UI.DataSelectionControl;
using Garrezo.Objects;
using Experiment = Garrezo.Objects.Experiment;

namespace Garrezo.UI.StartReview
{
    /// <summary>
    /// Interaction logic for StartReviewWizardWindow.xaml
    /// </summary>
    public partial class StartReviewWizardWindow : Window
    {
        /// <summary>
        /// The window only closes itself through the view model's RequestClose event, so it must be
        /// given its view model through the ViewModel property.
        /// </summary>
        public StartReviewWizardWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting DialogResult in the handler below only works while the window is shown with
        /// ShowDialog. If RequestClose fires while the window is not shown as a dialog, WPF throws
        /// InvalidOperationException.
        /// </summary>
        public object ViewModel
        {
            set
            {
                this.DataContext = value;

                // Check if DataContext has implemented 
                // IRequestClose interface
                if (this.DataContext is IRequestClose)
                {
                    // If it has, register window for 
                    // RequestClose event published in interface
                    ((IRequestClose)this.DataContext).RequestClose +=
                    delegate(object o, RequestCloseEventArgs e)
                    {
                        // When event is fired close window and
                        // pass parameter (of event)
                        // to window as DialogResult
                        this.DialogResult = e.DialogResult;
                        this.Close();
                    };
                }
            }
        }


    }

    public class WPFStartReviewWizardInterop
    {
        /// <summary>
        /// Returns false without showing a window when the view model cannot be built. Otherwise
        /// returns the dialog's result. selectedSegments is set only on true and is null in every
        /// other case.
        /// </summary>
        public static bool? DisplayStartReviewWindowModal(System.IntPtr managedHWND, IMainUIState mainUIState, out List<ChannelSegment> selectedSegments, out bool isOnlyParserSegments)
        {
            isOnlyParserSegments = false;
            DataSelectionControlViewModel viewModel;
            try
            {
                viewModel = new DataSelectionControlViewModel(mainUIState);
            }
            catch (Exception e)
            {
                // If there is a problem with DataSelection, likely due to a Sampling file problem,
                // let the user know.
                TaskModalMessageBox.Show(e.Message, "Cannot Start Review");
                selectedSegments = null;
                return false;
            }
            StartReviewWizardWindow startReviewWizard = new StartReviewWizardWindow();
            {
                startReviewWizard.ViewModel = viewModel;
                startReviewWizard.ShowInTaskbar = false;
            }
            // The owner is a native window handle rather than a WPF Window, so it is attached
            // through the interop helper. This keeps the dialog above that window and lets
            // CenterOwner place it.
            WindowInteropHelper helper = new WindowInteropHelper(startReviewWizard);
            helper.Owner = managedHWND;
            bool? dialogResult = startReviewWizard.ShowDialog();
            if (dialogResult.HasValue && dialogResult.Value)
            {
                // User accepted changes to the selections.   Report the new selections.
                selectedSegments = viewModel.SelectedSegments;
            }
            else
            {
                // Error or user canceled.   Report no selections.
                selectedSegments = null;
            }
            // Reported whether the user accepted or cancelled.
            isOnlyParserSegments = viewModel.UseParserSegments;
            return dialogResult;
        }
    }
}
