/*
 * Shows a value as plain text that turns into a drop-down list when left-clicked. Clicking hides
 * the text block, shows the combo box, raises StartEdit and opens the list a moment later. When
 * the list closes, the selected item becomes Text, the text block comes back and FinishedEdit is
 * raised. While Text is null or empty, the text block shows WatermarkText instead.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Garrezo.AdvancedSearch.Controls
{
    /// <summary>
    /// Interaction logic for TextBlockDropDown.xaml
    /// </summary>
    public partial class TextBlockDropDown : UserControl
    {
        #region Fields

        /// <summary>
        /// Binds two-way by default, so a pick in the drop-down is written back to the bound
        /// source. OnTextChanged keeps the text block and the combo selection in step with it.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string),
            typeof(TextBlockDropDown), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

        private static readonly DependencyProperty WatermarkTextProperty = DependencyProperty.Register("WatermarkText", typeof(string),
            typeof(TextBlockDropDown), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnWatermarkTextChanged));

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable<string>), typeof(TextBlockDropDown),
                new PropertyMetadata(null));

        public event EventHandler StartEdit;
        public event EventHandler FinishedEdit;

        #endregion

        #region Constructor(s)

        public TextBlockDropDown()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        public string Text
        {
            get { return (string) GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tbDropDown = d as TextBlockDropDown;
            if (tbDropDown != null)
            {
                // A null or empty value shows the watermark. A null watermark then leaves the text
                // block empty.
                if(string.IsNullOrEmpty(tbDropDown.Text))
                {
                    //set to watermark text
                    tbDropDown._txtBlock.Text = tbDropDown.WatermarkText;
                }
                else
                {
                    // The combo selection changes only when the new text is one of its items;
                    // otherwise the old selection stays.
                    tbDropDown._txtBlock.Text = tbDropDown.Text;

                    //select in drop down as well
                    if(tbDropDown._comboBox.Items.Contains(tbDropDown.Text))
                        tbDropDown._comboBox.SelectedItem = tbDropDown.Text;
                }
            }
        }

        public string WatermarkText
        {
            get { return (string)GetValue(WatermarkTextProperty); }
            set { SetValue(WatermarkTextProperty, value); }
        }

        private static void OnWatermarkTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tbDropDown = d as TextBlockDropDown;
            if (tbDropDown != null)
            {
                // A non-empty Text keeps priority, so a new watermark shows only while Text is
                // empty.
                if (string.IsNullOrEmpty(tbDropDown.Text))
                {
                    //set to watermark text
                    tbDropDown._txtBlock.Text = e.NewValue as string;
                }
                else
                {
                    tbDropDown._txtBlock.Text = tbDropDown.Text;

                }
            }
        }

        public IEnumerable<string> ItemsSource
        {
            get { return (IEnumerable<string>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        #endregion

        #region Event Handlers

        private void _txtBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts editing; other buttons leave the event unhandled.
            if (e.ChangedButton != MouseButton.Left)
                return;

            _txtBlock.Visibility = Visibility.Hidden;

            // The preselection prefers the displayed text, which may be the watermark, if it is an
            // item. Otherwise it takes the first item, and an empty list leaves the selection
            // unchanged.
            if(_comboBox.Items.Contains(_txtBlock.Text))
                _comboBox.SelectedItem = _txtBlock.Text;
            else if(_comboBox.Items.Count > 0)
                _comboBox.SelectedItem = _comboBox.Items[0];

            //Need to show the combo box first to get the drop down to display correctly
            _comboBox.Visibility = Visibility.Visible;
            // Opening is deferred to a pool thread that pauses around AppHelper.DoEvents.
            // IsDropDownOpen is then set through the combo box's Dispatcher, because WPF objects
            // may only be changed on their owning thread.
            System.Threading.ThreadPool.QueueUserWorkItem(o =>
            {
                System.Threading.Thread.Sleep(10);
                AppHelper.DoEvents();
                System.Threading.Thread.Sleep(10);
                _comboBox.Dispatcher.BeginInvoke(new Action(() => { _comboBox.IsDropDownOpen = true; }));
            });

            // Marks the routed mouse event handled so it does not travel further up the element
            // tree.
            e.Handled = true;

            OnStartEdit();
        }

        private void _comboBox_DropDownClosed(object sender, EventArgs e)
        {
            // Nothing selected gives null, so Text clears and the watermark is shown again.
            Text = _comboBox.SelectedItem as string;
            _comboBox.Visibility = Visibility.Hidden;
            _txtBlock.Visibility = Visibility.Visible;

            OnFinishedEdit();
        }

        #endregion

        private void OnStartEdit()
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot cause a null invocation.
            var edit = StartEdit;
            if (edit != null)
                edit(this, EventArgs.Empty);
        }

        private void OnFinishedEdit()
        {
            var edit = FinishedEdit;
            if (edit != null)
                edit(this, EventArgs.Empty);
        }
    }
}
