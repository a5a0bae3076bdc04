/*
 * Code-behind for a WPF view in which the user drags selected subjects between sampling groups and
 * an unassigned-subjects list. The drag framework calls GetElementsToDrag and CreateCustomPayload
 * when a drag starts, then PreviewDrop while hovering and TryDrop on release. Both of the last two
 * clear every highlight and then hit-test under the cursor, checking the groups first and the
 * unassigned list second. Validated moves go to the view model's AssignToGroup. The view also
 * focuses the group size box and runs a subject's setup command on double-click.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Garrezo.UI.DragDrop;
using Xceed.Wpf.Toolkit;

namespace Garrezo.UI.SamplingControl
{
	public partial class ScheduledSamplingView : UserControl, IDragDropImplementor
	{
		public ScheduledSamplingView()
		{
			InitializeComponent();
			// Both handlers are attached because Loaded fires once, while IsVisibleChanged repeats
			// on every show or hide; either event retries the focus.
			groupSizeTextBox.Loaded += groupSizeTextBox_Loaded;
			groupSizeTextBox.IsVisibleChanged += groupSizeTextBox_IsVisibleChanged;
		}

		void groupSizeTextBox_Loaded(object sender, RoutedEventArgs e)
		{
			FocusOnGroupSize();
		}

		void groupSizeTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			FocusOnGroupSize();
		}

		private void FocusOnGroupSize()
		{
			IntegerUpDown control = groupSizeTextBox;
			// Focus must go to the IntegerUpDown's inner text box, found by its template part
			// name; if the template is not applied yet, the lookup yields null and nothing is
			// focused.
			WatermarkTextBox textbox = control.Template.FindName("PART_TextBox", control) as WatermarkTextBox;
			if (textbox != null)
			{
				textbox.Focus();
			}
		}

		private ScheduledSamplingViewModel ViewModel
		{
			// Throws InvalidCastException if the DataContext is some other type.
			get { return (ScheduledSamplingViewModel)DataContext; }
		}

		Popup IDragDropImplementor.DragDropPreview
		{
			get { return DragDropPreview; }
		}

		public IEnumerable<FrameworkElement> GetElementsToDrag(FrameworkElement dragSource)
		{
			// Collects every selected item in the ListView that contains the drag source.
			return dragSource.FindInVisualHierarchy<ListView>()
				.FindVisualChildren<ListViewItem>()
				.Where(i => i.IsSelected);
		}

		object IDragDropImplementor.CreateCustomPayload(FrameworkElement dragSource)
		{
			ListView sourceListView = dragSource.FindInVisualHierarchy<ListView>();

			return new CustomDragDropContext
			{
				// source
				SourceGroup = dragSource.FindInVisualHierarchy<GroupBox>().DataContext as ScheduledSamplingViewModel.SamplingGroup,

				// selected subjects
				SelectedSubjects = sourceListView.FindVisualChildren<ListViewItem>()
					.Where(i => i.IsSelected)
					.Select(i => i.DataContext)
					.Cast<SubjectSamplingViewModel>()
					.ToList()
			};
		}

		void IDragDropImplementor.PreviewDrop(object customPayload)
		{
			CustomDragDropContext dropContext = (CustomDragDropContext)customPayload;

			// Clears highlights from any earlier hover so that at most one target shows a preview.
			ClearDropPreview();

			// target is a group
			var target = GetTargetGroup();
			if (target != null)
			{
				target.IsPreviewingDrop = true;
				// A group hit takes precedence, so the unassigned list is not tested.
				return;
			}

			// target is continuous subject list
			if (HitTestContinuousSubjects())
			{
				ViewModel.UnassignedSubjects.IsPreviewingDrop = true;
			}
		}

		bool IDragDropImplementor.TryDrop(object customPayload)
		{
			CustomDragDropContext dropContext = (CustomDragDropContext)customPayload;

			ClearDropPreview();

			// target is a group
			var targetGroup = GetTargetGroup();

			// target is continuous subject list
			bool isTargetContinuousSubject = (targetGroup == null) && HitTestContinuousSubjects();

			// check valid move
			bool isValidDropTargetGroup = (targetGroup != null) && (targetGroup != dropContext.SourceGroup);
			// A drop on the unassigned list counts only when the subjects came from a group; in
			// that case targetGroup is null and null is passed to AssignToGroup.
			bool isValidDropTargetContinuousSubject = isTargetContinuousSubject && (dropContext.SourceGroup != null);
			bool isSameSubjectType = true;
			foreach (var subject in dropContext.SelectedSubjects)
			{
				// One subject rejected by Moveable blocks the whole drop; an empty selection
				// leaves the flag true.
				if (!ViewModel.Moveable(subject))
					isSameSubjectType = false;
			}

			if ((isValidDropTargetGroup || isValidDropTargetContinuousSubject) && isSameSubjectType)
			{
				ViewModel.AssignToGroup(dropContext.SelectedSubjects, targetGroup);
			}

			// return false to prevent drag adorner returning to old location
			return false;
		}

		void ClearDropPreview()
		{
			ViewModel.UnassignedSubjects.IsPreviewingDrop = false;
			foreach (ScheduledSamplingViewModel.SamplingGroup group in ViewModel.Groups)
			{
				group.IsPreviewingDrop = false;
			}
		}

		private ScheduledSamplingViewModel.SamplingGroup GetTargetGroup()
		{
			ScheduledSamplingViewModel.SamplingGroup targetGroup = null;

			// interrogate parents at cursor position
			HitTestResultCallback hitTestResultCallback = result =>
			{
				var hitElem = result.VisualHit as FrameworkElement;
				if (hitElem != null)
				{
					targetGroup = hitElem.DataContext as ScheduledSamplingViewModel.SamplingGroup;
					if (targetGroup != null)
					{
						return HitTestResultBehavior.Stop;
					}
				}
				return HitTestResultBehavior.Continue;
			};

			// The cursor position is taken relative to groupsControl, so only that control's
			// subtree is tested.
			var hitTestParams = new PointHitTestParameters(DragDropHelper.GetCursorPosition(groupsControl));
			VisualTreeHelper.HitTest(groupsControl, null, hitTestResultCallback, hitTestParams);

			return targetGroup;
		}

		private bool HitTestContinuousSubjects()
		{
			ScheduledSamplingViewModel.UnassignedSubjectsGroup continuousSubjectsGroup = null;

			// interrogate parents at cursor position
			HitTestResultCallback hitTestResultCallback = result =>
			{
				var hitElem = result.VisualHit as FrameworkElement;
				if (hitElem != null)
				{
					continuousSubjectsGroup = hitElem.DataContext as ScheduledSamplingViewModel.UnassignedSubjectsGroup;
					if (continuousSubjectsGroup != null)
					{
						return HitTestResultBehavior.Stop;
					}
				}
				return HitTestResultBehavior.Continue;
			};

			var hitTestParams = new PointHitTestParameters(DragDropHelper.GetCursorPosition(continuousSubjects));
			VisualTreeHelper.HitTest(continuousSubjects, null, hitTestResultCallback, hitTestParams);

			return continuousSubjectsGroup != null;
		}

		private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Assumes every double-clicked item is bound to a SubjectSamplingViewModel.
			var subject = (SubjectSamplingViewModel)((ListViewItem)sender).DataContext;
			subject.LaunchSubjectSetupCommand.Execute(null);
		}

		/// <summary>
		/// Payload built when a drag starts and cast back in PreviewDrop and TryDrop.
		/// </summary>
		private class CustomDragDropContext
		{
			public IList<SubjectSamplingViewModel> SelectedSubjects
			{
				get;
				set;
			}

			public ScheduledSamplingViewModel.SamplingGroup SourceGroup
			{
				get;
				set;
			}
		}
	}
}
