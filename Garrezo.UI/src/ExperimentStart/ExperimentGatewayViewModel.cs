/*
 * Records which start option the user picked in the experiment gateway dialog. Each command stores
 * its choice in Result and then asks the window to close, provided the command parameter
 * implements IFireRequestClose. The interop caller reads Result only after the dialog returns
 * true. Result starts as Unknown.
 */
using System.Windows.Input;

namespace Garrezo.UI.ExperimentStart
{
    class ExperimentGatewayViewModel
    {
        public ExperimentGatewayViewModel()
        {
            this.Result = ExperimentGatewayResult.Unknown;
        }

        public ExperimentGatewayResult Result { get; set; }
        public ICommand ExitCommand
        {
            get
            {
                return new DelegateCommand((o) =>
                {
                    // Result is set before closing, so the caller sees the choice even though the
                    // window returns the same result for every command.
                    this.Result = ExperimentGatewayResult.Exit;
                    if (o is IFireRequestClose)
                    {
                        (o as IFireRequestClose).DoRequestClose();
                    }
                });
            }
        }
        /// <summary>
        /// Set by the caller from the review-only flag; none of the commands in this class check
        /// it.
        /// </summary>
        public bool IsExperimentCreationAllowed { get; set; }
        public ICommand CreateExperimentCommand
        {
            get
            {
                return new DelegateCommand((o) =>
                {
                    this.Result = ExperimentGatewayResult.Create;
                    if (o is IFireRequestClose)
                    {
                        (o as IFireRequestClose).DoRequestClose();
                    }
                });
            }
        }
        public ICommand ImportExperimentCommand
        {
            get
            {
                return new DelegateCommand((o) =>
                {
                    this.Result = ExperimentGatewayResult.ImportProtocol;
                    if (o is IFireRequestClose)
                    {
                        (o as IFireRequestClose).DoRequestClose();
                    }
                });
            }
        }
        public ICommand LoadExperimentCommand
        {
            get
            {
                return new DelegateCommand((o) =>
                {
                    this.Result = ExperimentGatewayResult.Load;
                    if (o is IFireRequestClose)
                    {
                        (o as IFireRequestClose).DoRequestClose();
                    }
                });
            }
        }
    }
}
