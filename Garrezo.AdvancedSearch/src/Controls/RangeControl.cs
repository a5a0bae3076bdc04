using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Garrezo.AdvancedSearch.Controls
{
    /// <summary>
    /// Interaction logic for RangeControl.xaml
    /// </summary>
    public partial class RangeControl : UserControl
    {
        // Text - set in code to the display text
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(RangeControl),
              new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTextChanged)
            );

        // RangeType
        public static readonly DependencyProperty RangeTypeProperty =
            DependencyProperty.Register("RangeType", typeof(string), typeof(RangeControl),
              new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnRangeChanged)
            );

        // RangeList - set when the control is created by the parent object. This is eg ["ES", "DUR", "BP-M"]
        public static readonly DependencyProperty RangeListProperty =
            DependencyProperty.Register("RangeList", typeof(IEnumerable<string>), typeof(RangeControl),
              new PropertyMetadata(null)
            );

        // Offset
        public static readonly DependencyProperty OffsetProperty =
            DependencyProperty.Register("Offset", typeof(Int32), typeof(RangeControl),
              new FrameworkPropertyMetadata(0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnOffsetChanged)
            );

        public RangeControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The class handlers registered here run for every instance and for events routed from any
        /// child, so each handler must check its sender or source before acting.
        /// </summary>
        static RangeControl()
        {
            // arrange for OnMouseDown to handle the MouseDown event for all controls
            EventManager.RegisterClassHandler(typeof(RangeControl), Mouse.MouseDownEvent, new MouseButtonEventHandler(OnMouseDown));

            // arrange for OnLostMouseCapture to handle the LostMouseCapture event for all controls.
            EventManager.RegisterClassHandler(typeof(RangeControl),
                Mouse.LostMouseCaptureEvent,
                new MouseEventHandler(OnLostMouseCapture), true);

            // don't allow mouse selection or editing when TextBox is not edit-enabled
            EventManager.RegisterClassHandler(typeof(RangeControl),
                UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(SelectivelyIgnoreMouseButton));
            EventManager.RegisterClassHandler(typeof(RangeControl),
                UIElement.GotKeyboardFocusEvent,
                new RoutedEventHandler(SelectAllText));
            EventManager.RegisterClassHandler(typeof(RangeControl),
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
            // Class handlers fire for routed events from any element, so the sender may not be
            // this control type.
            RangeControl el = sender as RangeControl;
            if (el == null)
            {
                return;
            }

            // Release the mouse and leave edit mode.
            Mouse.Capture(null);
            // Any mouse down reaching this control while editing commits the current values and
            // returns to the text summary.
            if (el.IsEditing)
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
            RangeControl el = sender as RangeControl;

            if (el == null)
            {
                return;
            }

            // Capture is only taken back when neither editor holds focus; retaking it while the
            // text box is focused would steal clicks meant for caret placement.
            if (el.IsEditing
                && !el._comboBox.IsFocused && !el._textBox.IsFocused
                && !el._textBox.IsKeyboardFocused)
            {
                // Subtree capture keeps mouse events flowing to this control while editing, so a
                // click outside still reaches OnMouseDown and ends the edit.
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
            RangeControl rc = d as RangeControl;
            if (rc == null) return;

            rc._txtBlock.Text = e.NewValue as string;
        }

        // We just modify the Range Text. Don't wait for anyone else. Text is the only prop sending messages back to parent.
        public string RangeType
        {
            get
            {
                return (string)GetValue(RangeTypeProperty);
            }
            set
            {
                SetValue(RangeTypeProperty, value);
            }
        }
        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RangeControl rc = d as RangeControl;
            if (rc == null) return;

            // The summary joins the range type and offset with no separator, e.g. "DUR" and -3
            // give "DUR-3"; a null range type gives just "-3".
            rc.Text = rc.RangeType + rc.Offset.ToString();
        }

        public IEnumerable<string> RangeList
        {
            get
            {
                return (IEnumerable<string>)GetValue(RangeListProperty);
            }
            set
            {
                SetValue(RangeListProperty, value);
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
            RangeControl rc = d as RangeControl;
            if (rc == null) return;

            // Watch for bad entries
            if ((rc.Offset < -10) || (rc.Offset > 10))
            {
                // Out-of-range offsets are clamped to the nearest limit, e.g. 37 becomes 10 and
                // -15 becomes -10. Setting Offset here re-enters this callback once with an
                // in-range value.
                rc.Offset = Math.Sign(rc.Offset) * 10;  // enforce ranges
                rc._textBox.Text = rc.Offset.ToString();
                rc._textBox.SelectAll();
            }
            // Parameter not important. Just write out what we have
            rc._textBox.Text = rc.Offset.ToString();
            // Runs on every offset change, including while typing, so the summary tracks the box
            // even before edit mode ends.
            rc.Text = rc.RangeType + rc.Offset.ToString();
        }
        #endregion
        #region Mouse Handlers
        private void _txtBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // The editors are refilled from the committed properties on every edit start, so
            // values left from an abandoned edit are not shown.
            _comboBox.SelectedItem = this.RangeType; // IN case this is a second edit and the user canceled last time -
            _textBox.Text = this.Offset.ToString();  // everything is still set, just that we UI was going away 
            SetIsEditing(true);
            // Marking the click handled stops it bubbling to the class MouseDown handler, which
            // would otherwise leave edit mode at once.
            e.Handled = true;
        }

        private void _comboBox_DropDownClosed(object sender, EventArgs e)
        {
            // The range type is committed as soon as the drop-down closes; capture is then retaken
            // so outside clicks still end the edit.
            this.RangeType = _comboBox.SelectedItem as string;
            CaptureMouse();
        }


        #endregion

        #region private functions

        /// <summary>
        /// Edit mode is read from the text box visibility, so SetIsEditing must keep the three
        /// visibilities in step.
        /// </summary>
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
            // Focus goes to the combo before capture is taken, so the focus handlers see the
            // editors as focused and do not end the edit immediately.
            if (value)
            {
                _txtBlock.Visibility = Visibility.Hidden;
                _comboBox.Visibility = Visibility.Visible;
                _textBox.Visibility = Visibility.Visible;
                _comboBox.Focus();
                CaptureMouse();

                OnStartEdit();
            }
            else
            {
                Mouse.Capture(null);
                // A null selection leaves RangeType null, and an unparsable offset keeps the last
                // valid Offset.
                this.RangeType = _comboBox.SelectedItem as string;

                int parsedValue;
                if (Int32.TryParse(_textBox.Text, out parsedValue))
                {
                    this.Offset = parsedValue; // no effect if it actually hasn't changed
                }
                // Text is set again after both properties so the summary is current even when
                // neither property changed and no callback fired.
                this.Text = this.RangeType + this.Offset.ToString();

                _txtBlock.Visibility = Visibility.Visible;
                _comboBox.Visibility = Visibility.Hidden;
                _textBox.Visibility = Visibility.Hidden;
                // The parent is told only after the summary is visible again, so it can resize
                // around the final text.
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

            // If the focused element is not within RangeControl, exit the edit mode. 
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

            // If the focused element is not within RangeControl, exit the edit mode.
            SetIsEditing(false);
       }

        private void _dropDownPopup_Closed(object sender, EventArgs e)
        {
            _txtBlock.Visibility = Visibility.Visible;

            this.RangeType = _comboBox.SelectedItem as string;
            int parsedValue;
            if (Int32.TryParse(_textBox.Text, out parsedValue))
            {
                this.Offset = parsedValue;
            }
            this.Text = this.RangeType + this.Offset.ToString();

        }


        #endregion

        #region IntUpDown Event Handlers

        static bool IsTextAllowed(string text)
        {
            // Only digits and minus signs pass, one composition at a time; e.g. "5" and "-" pass,
            // "a" and "." are blocked.
            Regex regex = new Regex("[^0-9-]"); //regex that matches disallowed text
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
        /// implementation captures the mouse to the control if it is
        /// in editing mode.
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
            // Partial input such as "-" or "" fails parsing and leaves Offset unchanged; only
            // whole numbers reach the range check.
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
            // Walks up from the clicked element to find an enclosing TextBox, if any.
            DependencyObject parent = e.OriginalSource as UIElement;
            while (parent != null && !(parent is TextBox))
                parent = VisualTreeHelper.GetParent(parent);

            if (parent != null)
            {
                var textBox = (TextBox)parent;
                // The first click on an unfocused text box only focuses it, so the
                // GotKeyboardFocus handler can select all text instead of the click placing a
                // caret.
                if (!textBox.IsKeyboardFocusWithin)
                {
                    textBox.Focus();
                    e.Handled = true;
                }
            }
        }

    }
}
