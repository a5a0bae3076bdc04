/*
 * Any TextBox inside the control selects all of its text when it gets focus or is clicked while
 * unfocused, through routed-event handlers added on load and removed on unload.
 */
using System.Windows;
using System.Windows.Controls;

namespace Garrezo.UI.DataSelectionControl
{
	public partial class DataSelectionControl : UserControl
	{
		public DataSelectionControl()
		{
			InitializeComponent();
		}

		private void DataSelectionControl_OnLoaded(object sender, RoutedEventArgs e)
		{
			// Handlers on this control apply only to the TextBoxes inside it.
			AddHandler(TextBox.GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
			AddHandler(TextBox.PreviewMouseDownEvent, new RoutedEventHandler(TextBox_PreviewMouseDown));
		}

		private void DataSelectionControl_OnUnloaded(object sender, RoutedEventArgs e)
		{
			RemoveHandler(TextBox.GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
			RemoveHandler(TextBox.PreviewMouseDownEvent, new RoutedEventHandler(TextBox_PreviewMouseDown));
		}

		private void TextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			(e.Source as TextBox)?.SelectAll();
		}

		private void TextBox_PreviewMouseDown(object sender, RoutedEventArgs e)
		{
			var textBox = e.Source as TextBox;
			if (textBox == null)
			{
				return;
			}

			// A click on an already focused box falls through so the user can place the caret.
			// Otherwise the handler focuses and selects everything, and marks the event handled so
			// the TextBox's own mouse-down cannot replace the selection with a caret.
			if (textBox.IsFocused)
			{
				return;
			}

			textBox.Focus();
			textBox.SelectAll();
			e.Handled = true;
		}
	}
}
