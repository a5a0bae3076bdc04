namespace EVRALIX.ZALSAVIO.Common.Framework.Communication {
    /// <summary>
    ///     Base class for command messages
    /// </summary>
    public abstract class MxCommandMessage : MxMessage {
        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="commandId">Id of the command</param>
        protected MxCommandMessage(uint commandId) : base(commandId) {
        }

        #endregion
    }
}
