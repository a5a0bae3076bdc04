/*
 * Holds the state shown by a progress view for data binding: a message, a percentage, a dismiss
 * button caption and actions for dismissing and for clicking the label. Each setter stores its
 * value and then raises a change notification so that bound controls re-read it. The dismiss
 * command is rebuilt from the current dismiss action on each read, so setting that action also
 * announces the command as changed.
 */
using System;
using System.Windows.Input;

namespace Garrezo.UI
{
    internal class ProgressViewModel : NotifyPropertyChangedViewModel
    {
        #region Private Members

        private string _text;
        private Int32 _percentage;
        private string _dismissText;
        private Action _dismissAction;

        #endregion // Private Members

        #region Public Properties
        public Action DismissAction
        {
            get { return _dismissAction; }
            set
            {
                _dismissAction = value;
                // DismissCommand has no field of its own and wraps whatever DismissAction holds at
                // the moment it is read, so announcing it here makes a binding fetch a command
                // built from the new action.
                OnPropertyChanged(() => DismissAction);
                OnPropertyChanged(() => DismissCommand);
            }
        }

        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                OnPropertyChanged(() => Text);
            }
        }

        public Int32 Percentage
        {
            get { return _percentage; }
            set
            {
                _percentage = value;
                OnPropertyChanged(() => Percentage);
            }
        }

        public ICommand DismissCommand
        {
            // A new DelegateCommand is made on every read, so two reads never return the same
            // instance.
            get { return new DelegateCommand(DismissAction, null); }
        }

        public string DismissButtonText
        {
            get { return _dismissText; }
            set
            {
                _dismissText = value;
                OnPropertyChanged(() => DismissButtonText);
            }
        }

        /// <summary>
        /// Unlike the other properties this raises no notification, so it is read only at the
        /// moment it is invoked.
        /// </summary>
        public Action ClickLabelAction { get; set; }
        #endregion // Public Properties
    }
}
