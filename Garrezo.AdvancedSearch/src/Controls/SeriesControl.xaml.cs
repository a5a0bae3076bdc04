using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Garrezo.AdvancedSearch.Controls
{
    /// <summary>
    /// Interaction logic for SeriesControl.xaml
    /// </summary>
    public partial class SeriesControl : UserControl
    {
		// Text - set in code to the display text
		public static readonly DependencyProperty TextProperty =
			DependencyProperty.Register("Text", typeof(string), typeof(SeriesControl),
			  new FrameworkPropertyMetadata(null,
				FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				OnTextChanged)
			);

		// Series
		public static readonly DependencyProperty SeriesProperty =
			DependencyProperty.Register("Series", typeof(string), typeof(SeriesControl),
			  new FrameworkPropertyMetadata(null,
				FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				OnSeriesChanged)
			);

		// SeriesList - set when the control is created by the parent object. This is eg ["ES", "DUR", "B1", "BIN2" ...]
		public static readonly DependencyProperty SeriesListProperty =
			DependencyProperty.Register("SeriesList", typeof(System.Collections.Generic.IEnumerable<string>), typeof(SeriesControl),
			  new PropertyMetadata(null)
			);

		// Offset
		public static readonly DependencyProperty OffsetProperty =
			DependencyProperty.Register("Offset", typeof(Int32), typeof(SeriesControl),
			  new FrameworkPropertyMetadata(0,
				FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				OnOffsetChanged)
			);

		// Min Offset
		public static readonly DependencyProperty MinOffsetProperty =
			DependencyProperty.Register("MinOffset", typeof(Int32), typeof(SeriesControl),
			  new PropertyMetadata(1)
			);

		// Max Offset
		public static readonly DependencyProperty MaxOffsetProperty =
			DependencyProperty.Register("MaxOffset", typeof(Int32), typeof(SeriesControl),
			  new PropertyMetadata(10)
			);


		public SeriesControl()
		{
			InitializeComponent();
		}

		static SeriesControl()
		{
			// arrange for OnMouseDown to handle the MouseDown event for all controls
			EventManager.RegisterClassHandler(typeof(SeriesControl), Mouse.MouseDownEvent, new MouseButtonEventHandler(OnMouseDown));

			// arrange for OnLostMouseCapture to handle the LostMouseCapture event for all controls.
			EventManager.RegisterClassHandler(typeof(SeriesControl),
				Mouse.LostMouseCaptureEvent,
				new MouseEventHandler(OnLostMouseCapture), true);

			// don't allow mouse selection or editing when TextBox is not edit-enabled
			EventManager.RegisterClassHandler(typeof(SeriesControl),
				UIElement.PreviewMouseLeftButtonDownEvent,
				new MouseButtonEventHandler(SelectivelyIgnoreMouseButton));
			EventManager.RegisterClassHandler(typeof(SeriesControl),
				UIElement.GotKeyboardFocusEvent,
				new RoutedEventHandler(SelectAllText));
			EventManager.RegisterClassHandler(typeof(SeriesControl),
				Control.MouseDoubleClickEvent,
				new RoutedEventHandler(SelectAllText));

		}

		public event EventHandler StartEdit;  // Talk to the parent to get enough cols for us to edit
		public event EventHandler FinishedEdit; // Edit off, so the parent can collapse cols as necc.

		#region handler implementations to enable a blocksControl to edit

		/// <summary>
		/// Handle the MouseDown event on the object being edited.
		/// </summary>
		/// <param name="sender">The object that raised the event.</param>
		/// <param name="e">A MouseButtonEventArgs that contains the event data.</param>
		private static void OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			SeriesControl el = sender as SeriesControl;
			if (el == null)
			{
				return;
			}

			// Release the mouse and leave edit mode.
			Mouse.Capture(null);
			el.SetIsEditing(false);
		}

		/// <summary>
		/// Event handler that is invoked after mouse capture has been lost.  This
		/// implementation captures the mouse again while the control is in edit mode.
		/// </summary>
		/// <param name="sender">The control that raised the event.</param>
		/// <param name="e">A MouseEventArgs that contains the event data.</param>		
		private static void OnLostMouseCapture(object sender, MouseEventArgs e)
		{
			SeriesControl el = sender as SeriesControl;

			if (el == null)
			{
				return;
			}

			// Unlike the range editor, an open drop-down also blocks recapture so the popup can
			// keep the mouse.
			if (el.IsEditing
				&& !el._comboBox.IsFocused && !el._comboBox.IsDropDownOpen && !el._textBox.IsFocused
				&& !el._textBox.IsKeyboardFocused)
			{
				el.CaptureMouse();
			}
		}

		/// <summary>
		/// Puts the control into capture mode and sets the cursor value to that of the control.
		/// </summary>
		private bool CaptureMouse()
		{
			//Put the control into capture mode and set the cursor.
			bool capturedMouse = Mouse.Capture(this, CaptureMode.SubTree);
			Mouse.SetCursor(Cursors.Arrow);
			return capturedMouse;
		}
		#endregion
		#region Properties
		public string Text
		{
			get
			{
				return (string)GetValue(TextProperty);
			}
			private set
			{
				SetValue(TextProperty, value);
			}
		}
		private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			SeriesControl sc = d as SeriesControl;
			if (sc == null) return;

			sc._txtBlock.Text = e.NewValue as string;
		}

		// We just modify the Series Text. Don't wait for anyone else. Text is the only prop sending messages back to parent.
		public string Series
		{
			get
			{
				return (string)GetValue(SeriesProperty);
			}
			set
			{
				SetValue(SeriesProperty, value);
			}
		}
		private static void OnSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			SeriesControl sc = d as SeriesControl;
			if (sc == null) return;

			// The summary separates series and offset with ", ", e.g. "ES" and 3 give "ES, 3".
			sc.Text = sc.Series + ", " + sc.Offset.ToString();
		}

		public System.Collections.Generic.IEnumerable<string> SeriesList
		{
			get
			{
				return (System.Collections.Generic.IEnumerable<string>)GetValue(SeriesListProperty);
			}
			set
			{
				SetValue(SeriesListProperty, value);
			}
		}

		public Int32 Offset
		{
			get
			{
				return (Int32)GetValue(OffsetProperty);
			}
			set
			{
				SetValue(OffsetProperty, value);
			}
		}
		private static void OnOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			SeriesControl sc = d as SeriesControl;
			if (sc == null) return;

			// Watch for bad entries
			if ((sc.Offset < sc.MinOffset) || (sc.Offset > sc.MaxOffset))
			{
				// Offsets are clamped to MinOffset..MaxOffset, by default 1..10, so 0 becomes 1
				// and 12 becomes 10. The assignment re-enters this callback once with the clamped
				// value.
				sc.Offset = (sc.Offset > sc.MaxOffset) ? sc.MaxOffset : sc.MinOffset;  // enforce ranges
				sc._textBox.Text = sc.Offset.ToString();
				sc._textBox.SelectAll();
			}
			// Parameter not important. Just write out what we have
			sc._textBox.Text = sc.Offset.ToString();
			sc.Text = sc.Series + ", " + sc.Offset.ToString();
		}

		public Int32 MinOffset
		{
			get
			{
				return (Int32)GetValue(MinOffsetProperty);
			}
			set
			{
				SetValue(MinOffsetProperty, value);
			}
		}

		public Int32 MaxOffset
		{
			get
			{
				return (Int32)GetValue(MaxOffsetProperty);
			}
			set
			{
				SetValue(MaxOffsetProperty, value);
			}
		}
		#endregion
		#region Mouse Handlers
		private void _txtBlock_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton != MouseButton.Left)
			{
				return;
			}

			_comboBox.SelectedItem = this.Series; // IN case this is a second edit and the user canceled last time -
			_textBox.Text = this.Offset.ToString();  // everything is still set, just that we UI was going away 
			SetIsEditing(true);
			e.Handled = true;
		}

		private void _comboBox_DropDownClosed(object sender, EventArgs e)
		{
			// Unlike the range editor, the series is not committed here; it is read from the combo
			// only when edit mode ends.
			CaptureMouse();
		}


		#endregion

		#region private functions

		private bool IsEditing
		{
			get
			{
				return _textBox.Visibility == Visibility.Visible;
			}
		}

		/// <summary>
		/// Switches edit mode on or off.
		/// </summary>
		/// <param name="value"></param>
		private void SetIsEditing(bool value)
		{
			if (value)
			{
				_txtBlock.Visibility = Visibility.Hidden;

				_comboBox.Visibility = Visibility.Visible;
				_textBox.Visibility = Visibility.Visible;

				_comboBox.Focus();

				// Open the drop down shortly after, once the combo has had a chance to render
				System.Threading.ThreadPool.QueueUserWorkItem(o =>
				{
					System.Threading.Thread.Sleep(10);
					AppHelper.DoEvents();
					System.Threading.Thread.Sleep(10);

					_comboBox.Dispatcher.BeginInvoke(
						new Action(() =>
						{
							_comboBox.IsDropDownOpen = true;
						})
					);

				});

				OnStartEdit();
			}
			else
			{
				Mouse.Capture(null);

				// A null selection leaves Series null and the summary then starts with ", ".
				this.Series = _comboBox.SelectedItem as string;

				int parsedValue;
				if (Int32.TryParse(_textBox.Text, out parsedValue))
				{
					this.Offset = parsedValue; // no effect if it actually hasn't changed
				}
				// Set after both properties so the summary is refreshed even when neither changed.
				this.Text = this.Series + ", " + this.Offset.ToString();

				_txtBlock.Visibility = Visibility.Visible;
				_comboBox.Visibility = Visibility.Hidden;
				_textBox.Visibility = Visibility.Hidden;
				OnFinishedEdit();


			}
		}
		#endregion

		private void OnStartEdit()
		{
			EventHandler handler = this.StartEdit;
			if (handler != null)
			{
				handler(this, new EventArgs());
			}
		}

		private void OnFinishedEdit()
		{
			EventHandler handler = this.FinishedEdit;
			if (handler != null)
			{
				handler(this, new EventArgs());
			}
		}

		private void UserControl_LostFocus(object sender, RoutedEventArgs e)
		{
			SetIsEditing(false);
		}

		#region DropDown Event Handlers

		/// <summary>
		/// Event handler that is invoked after a combobox or up/down really loses keyboard focus.
		/// </summary>
		/// <param name="sender">The control that raised the event.</param>
		/// <param name="e">A RoutedEventArgs that contains the event data.</param>
		private void editingControls_LostFocus(object sender, RoutedEventArgs e)
		{
			FocusManager.GetFocusedElement(Parent);

			// Focus moving within the combo's items stays in edit mode.
			if (e.OriginalSource is ComboBoxItem && sender == this._comboBox)
			{
				return;
			}

			// If the focused element is not within SeriesControl, exit the edit mode. 
			// Implementing with a set of checks for all our controls, in which we don't want to exit yet. May be a better way
			if (_comboBox.IsDropDownOpen || _comboBox.IsFocused || _textBox.IsFocused)
				return;
			if (_comboBox.IsKeyboardFocused || _textBox.IsKeyboardFocused)
				return;
			if (_comboBox.IsKeyboardFocusWithin || _textBox.IsKeyboardFocusWithin)
				return;

			// exit edit mode
			SetIsEditing(false);
		}

		/// <summary>
		/// Event handler that is invoked after a control losses keyboard focus.
		/// </summary>
		/// <param name="sender">The control that raised the event.</param>
		/// <param name="e">A KeyboardFocusChangedEventArgs that contains the event data.</param>
		private void editingControls_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			// cell is in edit mode and the new focused element is not within the same cell, exit edit mode
			if (e.NewFocus == this._textBox || e.NewFocus == this._comboBox)
				return;

			// combo box items are not within visual since comboxitems are outside popup's visual tree,
			// we need another check on it
			if (e.NewFocus is ComboBoxItem && sender == this._comboBox)
			{
				return;
			}

			// If the focused element is not within Series Control, exit the edit mode.
			SetIsEditing(false);
		}

		private void _dropDownPopup_Closed(object sender, EventArgs e)
		{
			_txtBlock.Visibility = Visibility.Visible;

			this.Series = _comboBox.SelectedItem as string;
			int parsedValue;
			if (Int32.TryParse(_textBox.Text, out parsedValue))
			{
				this.Offset = parsedValue;
			}
			// This summary has no ", " separator, unlike the one built in SetIsEditing and the
			// property callbacks.
			this.Text = this.Series + this.Offset.ToString();

		}


		#endregion

		#region IntUpDown Event Handlers

		static bool IsTextAllowed(string text)
		{
			System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9-]"); //regex that matches disallowed text
			return !regex.IsMatch(text);
		}

		private void _textBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			if (!IsTextAllowed(e.Text))
			{
				e.Handled = true;
			}

			// Only allow a - sign at the front
			if (e.Text == "-" && _textBox.SelectionStart != 0)
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Event handler for the MouseMove event on the up down control.
		/// </summary>
		/// <param name="sender">The control that raised the event.</param>
		/// <param name="e">A MouseEventArgs that contains the event data.</param>
		private void _textBox_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (IsEditing)
			{
				_ = IsMouseCaptured;
			}
		}

		/// <summary>
		/// Event handler for the MouseLeave event on the TextBox.  The 
		/// implementation captures the mouse to the control if it is in 
		/// editing mode.
		/// </summary>
		/// <param name="sender">The control that raised the event.</param>
		/// <param name="e">A MouseEventArgs that contains the event data.</param>
		private void _textBox_MouseLeave(object sender, MouseEventArgs e)
		{
			if (IsEditing)
			{
				if (!IsMouseCaptured)
					CaptureMouse();
			}
		}

		private void _textBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			int parsedValue;
			if (Int32.TryParse(_textBox.Text, out parsedValue))
			{
				this.Offset = parsedValue;
			}

			// Don't set Text here! If an invalid text like "-" is typed, don't want Text to reflect this
		}
		#endregion

		/// <summary>
		/// Select text.
		/// </summary>
		/// <param name="sender">The object where the event handler is attached.</param>
		/// <param name="e">The event data.</param>
		private static void SelectAllText(object sender, RoutedEventArgs e)
		{
			var textBox = e.OriginalSource as TextBox;
			if (textBox != null)
				textBox.SelectAll();
		}

		/// <summary> 
		/// Override to determine if the user is clicking on a textbox of control,
		/// and if it is not enable for user to edit, ignore the mouse button
		/// </summary> 
		/// <param name="sender">The control that raised the event.</param> 
		/// <param name="e">A MouseButtonEventArgs that contains the event data.</param> 
		private static void SelectivelyIgnoreMouseButton(object sender, MouseButtonEventArgs e)
		{
			DependencyObject parent = e.OriginalSource as UIElement;
			while (parent != null && !(parent is TextBox))
				parent = VisualTreeHelper.GetParent(parent);

			if (parent != null)
			{
				var textBox = (TextBox)parent;
				// A first click only focuses the text box so that the focus handler selects all of
				// its text.
				if (!textBox.IsKeyboardFocusWithin)
				{
					textBox.Focus();
					e.Handled = true;
				}
			}
		}

	}
}
