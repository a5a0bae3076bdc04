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
			// Class handlers apply to every TextBox in the application, not just those inside this
			// control.
			EventManager.RegisterClassHandler(typeof(TextBox), TextBox.GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
			EventManager.RegisterClassHandler(typeof(TextBox), TextBox.PreviewMouseDownEvent, new RoutedEventHandler(TextBox_PreviewMouseDown));
		}

		private void DataSelectionControl_OnUnloaded(object sender, RoutedEventArgs e)
		{
			RemoveHandler(TextBox.GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
			RemoveHandler(TextBox.PreviewMouseDownEvent, new RoutedEventHandler(TextBox_PreviewMouseDown));
		}

		private void TextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			(sender as TextBox)?.SelectAll();
		}

		private void TextBox_PreviewMouseDown(object sender, RoutedEventArgs e)
		{
			var textBox = sender as TextBox;
			if (textBox == null)
			{
				return;
			}

			// Only a click on an unfocused box is taken over. Handling it stops the click from
			// placing the caret and undoing SelectAll.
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
