#region using


#endregion

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication {
    /// <summary>
    ///     Constants for the dacss names
    /// </summary>
    public static class DacssConstants {
        #region Instance Variables

        /// <summary>
        ///     The format of the name of the MxService
        /// </summary>
        public static readonly string ServiceNameFormatter = "MxService.dacss";

        /// <summary>
        ///     The format of the name of the Incoming MxQueue
        /// </summary>
        public static readonly string IncomingNameFormatter = "Dacss.{0}.Incoming";

        /// <summary>
        ///     The format of the name of the Diagnostic MxQueue
        /// </summary>
        public static readonly string IncomingDiagnosticNameFormatter = "Dacss.{0}.Diagnostic";

        #endregion
    }
}
