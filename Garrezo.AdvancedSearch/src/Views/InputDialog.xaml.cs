using System;
using System.Windows;
using System.Windows.Controls;

namespace Garrezo.AdvancedSearch.Views
{
    /// <summary>
    /// Lets the user enter a text string.
    /// </summary>
    public partial class InputDialog : Window
    {
        /// <summary>
        /// A null default value leaves the text box empty.
        /// </summary>
        public InputDialog(string message, string defaultValue=null)
        {
            InitializeComponent();
            lblMessage.Content = message;
            txtValue.Text = defaultValue;
            // Selecting and focusing wait until the content is rendered, so typing replaces the
            // default text.
            ContentRendered += new EventHandler(InputDialog_ContentRendered);
        }
    
        void InputDialog_ContentRendered(object sender, EventArgs e)
        {
            // When dialog opens, select the default text and focus the textbox.
            txtValue.SelectAll();
            txtValue.Focus();
        }

        /// <summary>
        /// Setting DialogResult closes a dialog shown with ShowDialog. Input can still be read
        /// after any close, so callers should check the result first.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Signal to caller that OK button was clicked.
            DialogResult = true;
        }


        /// <summary>
        /// The text that the user entered into the input box.
        /// </summary>
        public string Input { get { return txtValue.Text; } }
        
    }
}
