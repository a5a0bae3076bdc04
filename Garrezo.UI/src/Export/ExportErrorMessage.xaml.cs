/*
 * Shows a modal window that lists subject names, with an OK button that closes it. Its message has
 * a {0} placeholder, which is filled with the number of subjects. A caption or message passed in
 * replaces the text set in the markup, and the nested ViewModel is the binding source for the list
 * and the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Garrezo.Objects;

namespace Garrezo.UI.Export {
    /// <summary>
    /// Interaction logic for ExportErrorMessage.xaml
    /// </summary>
    public partial class ExportErrorMessage : Window {
        private ViewModel _vm;


        public ExportErrorMessage(List<string> subjects) : this(null, null, subjects) { }

        public ExportErrorMessage(string caption, string message, List<string> subjects) {
            InitializeComponent();

            if (!String.IsNullOrEmpty(caption)) {
                this.Title = caption;
            }
            if (!String.IsNullOrEmpty(message)) {
                this.txtMessage.Text = message;
            }
            // The message text, whether from markup or from the argument, is used as a format
            // string, so any other placeholder or stray brace throws here; a null subjects list
            // also fails here.
            this.txtMessage.Text = String.Format(this.txtMessage.Text, subjects.Count);
            
            // A blank one-pixel bitmap replaces the window's icon.
            var emptyIcon = new WriteableBitmap(1, 1, 96, 96, PixelFormats.Bgra32, null);
            this.Icon = emptyIcon;
            _vm = new ViewModel(this);

            _vm.Subjects = subjects;

            DataContext = _vm;
        }

        private class ViewModel {
            public ViewModel(Window parent) {
                _parent = parent;

                OkCommand = new DelegateCommand(OnOk);
            }

            public List<string> Subjects { get; set; }
            public ICommand OkCommand { get; }

            private void OnOk() {
                _parent.Close();
            }
            private Window _parent;
        }
    }
}
