namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ECC {
        
        private static global::System.Resources.ResourceManager _resourceMan;
        
        private static global::System.Globalization.CultureInfo _resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ECC() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(_resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("EVRALIX.ZALSAVIO.Common.Framework.Configuration.ECC", typeof(ECC).Assembly);
                    _resourceMan = temp;
                }
                return _resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return _resourceCulture;
            }
            set {
                _resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Matrix responded with a code indicating it was unable to aquire a communication lock for the transfer..
        /// </summary>
        internal static string DacssCommunicationException {
            get {
                return ResourceManager.GetString("DacssCommunicationException", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to General Communications Failure.
        /// </summary>
        internal static string DacssGeneralProcessException {
            get {
                return ResourceManager.GetString("DacssGeneralProcessException", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to General Processing Failure.
        /// </summary>
        internal static string DacssGeneralProcessFailure {
            get {
                return ResourceManager.GetString("DacssGeneralProcessFailure", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Matrix has responded, found it.
        /// </summary>
        internal static string DacssImplantFound {
            get {
                return ResourceManager.GetString("DacssImplantFound", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Matrix responded with a lost message.
        /// </summary>
        internal static string DacssImplantLost {
            get {
                return ResourceManager.GetString("DacssImplantLost", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Matrix [{0}] with serial [{1}] was not found..
        /// </summary>
        internal static string DacssImplantNotFound {
            get {
                return ResourceManager.GetString("DacssImplantNotFound", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The comm has failed to Matrix [{0}] with serial [{1}].
        /// </summary>
        internal static string DacssMatrixCommFail {
            get {
                return ResourceManager.GetString("DacssMatrixCommFail", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The comm has resumed to Matrix [{0}] with serial [{1}].
        /// </summary>
        internal static string DacssMatrixCommOk {
            get {
                return ResourceManager.GetString("DacssMatrixCommOk", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Matrix [{0}] with serial [{1}] is available..
        /// </summary>
        internal static string DacssMatrixConnected {
            get {
                return ResourceManager.GetString("DacssMatrixConnected", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Matrix [{0}] with serial [{1}] is unavailable.
        /// </summary>
        internal static string DacssMatrixDisconnected {
            get {
                return ResourceManager.GetString("DacssMatrixDisconnected", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Matrix [{0}] with serial [{1}] was not found..
        /// </summary>
        internal static string DacssMatrixNotFound {
            get {
                return ResourceManager.GetString("DacssMatrixNotFound", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Matrix time sync status of Matrix [{0}] with serial [{1}] is acceptable..
        /// </summary>
        internal static string DacssMatrixTimeSyncAcceptable {
            get {
                return ResourceManager.GetString("DacssMatrixTimeSyncAcceptable", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Matrix time sync status of Matrix [{0}] with serial [{1}] is unacceptable..
        /// </summary>
        internal static string DacssMatrixTimeSyncUnacceptable {
            get {
                return ResourceManager.GetString("DacssMatrixTimeSyncUnacceptable", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to change the operating mode..
        /// </summary>
        internal static string DacssModeChangeFailure {
            get {
                return ResourceManager.GetString("DacssModeChangeFailure", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remote Disconnected.
        /// </summary>
        internal static string DacssRxDisconnected {
            get {
                return ResourceManager.GetString("DacssRxDisconnected", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remote Connected.
        /// </summary>
        internal static string DacssRxFound {
            get {
                return ResourceManager.GetString("DacssRxFound", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The operation timed out..
        /// </summary>
        internal static string DacssTimeout {
            get {
                return ResourceManager.GetString("DacssTimeout", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The request had a connection Id that could not be resolved as an active communicator (not communicating as such).
        /// </summary>
        internal static string DacssUnknownConnectionId {
            get {
                return ResourceManager.GetString("DacssUnknownConnectionId", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown Error.
        /// </summary>
        internal static string DacssUnknownError {
            get {
                return ResourceManager.GetString("DacssUnknownError", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The UPNP Device came online.
        /// </summary>
        internal static string DacssUpnpDeviceFound {
            get {
                return ResourceManager.GetString("DacssUpnpDeviceFound", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The UPNP Device went offline.
        /// </summary>
        internal static string DacssUpnpDeviceLost {
            get {
                return ResourceManager.GetString("DacssUpnpDeviceLost", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Communication was successful.
        /// </summary>
        internal static string ImplantCommSuccess {
            get {
                return ResourceManager.GetString("ImplantCommSuccess", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Errors.
        /// </summary>
        internal static string NoErrors {
            get {
                return ResourceManager.GetString("NoErrors", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  .
        /// </summary>
        internal static string Space {
            get {
                return ResourceManager.GetString("Space", _resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown error code.
        /// </summary>
        internal static string UnknownErrorCode {
            get {
                return ResourceManager.GetString("UnknownErrorCode", _resourceCulture);
            }
        }
    }
}
