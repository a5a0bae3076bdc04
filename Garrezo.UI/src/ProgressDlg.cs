using System;
using System.Threading;

namespace Garrezo.UI
{
    using Garrezo.Objects;

    /// <summary>
    /// Implements a progress dialog box that lets the user know that an
    /// operation is in progress.  The operation is invoked on a separate thread
    /// using a lambda expression and it reports its process by calling a callback
    /// method, that updates the progress bar.  The task cannot access or update
    /// the user interface directly because it is operating on a thread other than
    /// the one which created the user interface.
    /// </summary>
    public partial class ProgressDlg : System.Windows.Forms.Form
    {
        private readonly ProgressDelegate _progressWorkAction;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly Progress<ProgressStatus> _progress;
        private readonly string _title;
        private readonly bool _enableCancelButton;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ProgressDlg(ProgressDelegate action, object data, string title, bool allowCancel)
        {
            // Progress<T> captures the synchronization context current when it is created, which
            // is after the base Form constructor has run. Reports from the worker are posted back
            // there instead of running on the worker thread.
            _progress = new Progress<ProgressStatus>(progressStatus =>
            {
                if (progressStatus.StatusText != null)
                {
                    Status = progressStatus.StatusText;
                }

                if (progressStatus.Percentage != null)
                {
                    ProgressPos = progressStatus.Percentage.Value;
                }

                // The fields are applied in order, so a final status text or percentage in the
                // same report is shown before the dialog closes.
                if (progressStatus.Result.HasValue)
                {
                    Close(progressStatus.Result.Value);
                }
            });

            _title = title;
            Data = data;

            // Without allowCancel no token source exists. The cancel button is then hidden in
            // OnLoad, so OnCancelButtonClick cannot reach the null source.
            if (allowCancel)
            {
                _enableCancelButton = true; 
                _cancellationTokenSource = new CancellationTokenSource();
            }
            _progressWorkAction = action;
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            _cancelButton.Visible = _enableCancelButton;
            _progressBar.Minimum = 0;
            _progressBar.Maximum = 100;
            Title = _title;

            // CancellationToken.None can never be cancelled, so a task that cannot be cancelled
            // still gets a valid token.
            var cancellationToken = _cancellationTokenSource == null
                ? CancellationToken.None : _cancellationTokenSource.Token;

            // The work starts on a pool thread only once the form loads. The token is copied into
            // a local first so it can be passed by ref; the action can change only that copy.
            ThreadPool.QueueUserWorkItem(delegate {
                _progressWorkAction(ref cancellationToken, _progress, Data);
            });
            base.OnLoad(e);
        }

        /// <summary>
        /// Invoke blocks the caller until the UI thread has run the action, so a value set from the
        /// worker is applied before the setter returns.
        /// </summary>
        private void DoAction(Action action)
        {
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        /// <summary>
        /// This property lets you change the title of the dialog box.
        /// </summary>
        public string Title
        {
            get { return Text; }
            set
            {
                DoAction(delegate { Text = value; });
            }
        }

        /// <summary>
        /// This property lets you write a message to the progress dialog box that
        /// will let the user know what's going on.
        /// </summary>
        public string Status
        {
            get
            {
                return _label.Text;
            }
            set
            {
                DoAction(delegate
                {
                    _label.Text = value;
                });
            }
        }

        /// <summary>
        /// This property lets you update the progress bar by polling your operation
        /// and thereby figuring out what percentage of the operation has been
        /// completed.
        /// </summary>
        public int ProgressPos
        {
            get
            {
                return _progressBar.Style == System.Windows.Forms.ProgressBarStyle.Marquee
                    ? -1 : _progressBar.Value;
            }
            set
            {
                // Special-case: If -1 is specified then display a spinner.
                if (value == -1)
                {
                    DoAction(delegate {  _progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee; });
                }
                else
                {
                    // ProgressBar rejects values outside Minimum..Maximum (0..100 here). The Style
                    // is not reset, so after -1 the bar stays a marquee and the getter keeps
                    // returning -1.
                    DoAction(delegate {  _progressBar.Value = value; });
                }
            }
        }

        /// <summary>
        /// If the user cancels via the progress dialog's cancel button then we'll
        /// tell the task to abort.
        /// </summary>
        private void OnCancelButtonClick(object sender, EventArgs e)
        {
            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Close the progress dialog box, closing it on the correct thread.
        /// </summary>
        public void Close(int resultCode)
        {
            // Set before closing so the value can be read as soon as ShowDialog returns.
            ResultCode = resultCode;
            DoAction(Close);
        }

        /// <summary>
        /// The return value of the task.
        /// </summary>
        public int ResultCode { get; private set; }

        /// <summary>
        /// This object is passed to the task, so the task can communicate outside of a thread.
        /// </summary>
        public object Data { get; set; }
    }
}
