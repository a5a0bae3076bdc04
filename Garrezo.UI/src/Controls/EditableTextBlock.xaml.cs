/*
 * Shows text in a TextBlock and, when CanEdit is true, swaps to a TextBox on double-click so the
 * text can be edited in place. Each keystroke in the TextBox sets Text, and Text's change callback
 * copies the value into the TextBlock. Losing focus copies the TextBox text back and restores the
 * read-only view. Text defaults to empty and CanEdit to false, so editing stays off until it is
 * enabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Garrezo.UI.Controls
{
    public partial class EditableTextBlock : UserControl
    {
        public static readonly DependencyProperty TextProperty =
             DependencyProperty.Register("Text", typeof(string), typeof(EditableTextBlock),
            new FrameworkPropertyMetadata(string.Empty, new PropertyChangedCallback(OnTextChanged)));

        public static readonly DependencyProperty CanEditProperty =
            DependencyProperty.Register("CanEdit", typeof(bool), typeof(EditableTextBlock),
            new FrameworkPropertyMetadata(false));
        
        public EditableTextBlock()
        {
            InitializeComponent();
        }
        

        protected void txtblk_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Single clicks do nothing, and the TextBox always starts from the text currently
            // displayed.
            if (CanEdit==true && e.ClickCount == 2)//Double click
            {
                textBox.Text = textBlock.Text;
                textBox.Visibility = System.Windows.Visibility.Visible;
                textBlock.Visibility = System.Windows.Visibility.Collapsed;

                //need to set the focus on the dispatch to avoid an exception    
                this.Dispatcher.BeginInvoke(new Action(() => textBox.Focus()));
            }
        }

        /// <summary>
        /// Runs whenever focus leaves the TextBox, whatever CanEdit is set to.
        /// </summary>
        protected void txtbox_LostFocus(object sender, RoutedEventArgs e)
        {
            textBlock.Text = textBox.Text;
            textBlock.Visibility = System.Windows.Visibility.Visible;
            textBox.Visibility = System.Windows.Visibility.Collapsed;
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Static callback required by DependencyProperty.Register; it forwards to the virtual
        /// instance overload, so subclasses can change how a new value is shown.
        /// </summary>
        private static void OnTextChanged(DependencyObject d,
             DependencyPropertyChangedEventArgs e)
        {
            EditableTextBlock oUserControl = (EditableTextBlock)d;
            string oldText = (string)e.OldValue;
            string newText = oUserControl.Text;

            oUserControl.OnTextChanged(oldText, newText);
        }

        protected virtual void OnTextChanged(string oldText, string newText)
        {
            textBlock.Text = newText;
        }

        public bool CanEdit
        {
            get { return (bool)GetValue(CanEditProperty); }
            set { SetValue(CanEditProperty, value); }
        }

        
        /// <summary>
        /// Runs on every keystroke, so Text and anything bound to it update while the user types,
        /// not only when focus is lost.
        /// </summary>
        private void textBox_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            Text = textBox.Text;
        }
    }
}
