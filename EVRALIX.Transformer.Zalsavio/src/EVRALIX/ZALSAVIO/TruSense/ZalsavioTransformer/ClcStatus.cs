/*
 * Holds the live state of one CLC: the latest static, dynamic, implant and version responses, its
 * connection, a staged configuration progress and the implants attached to it. Most properties
 * store into a backing field through SetNotifiableField from NotifiableFields, while Name, Serial
 * and Model read and write the wrapped ConfigClc directly. The connection is tracked by
 * ConnectionId, with zero meaning disconnected; IsConnected, LastKnownConnectionId and
 * ConnectAttemptCount all follow from its setter. Configuration progress walks the MachineState
 * stages one step at a time until Configured and can be reset to the start.
 */
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.TruSense.ProductDef;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer
{
    public class ClcStatus : NotifiableFields, IMatrixStatus
    {

        /// <summary>
        /// Property names passed with change notifications; each string equals the name of the
        /// property it stands for.
        /// </summary>
        public const string PropNameLastNgRspGetClcStaticStatus = "LastNgRspGetClcStaticStatus";
        public const string PropNameLastNgRspGetClcDynamicStatus = "LastNgRspGetClcDynamicStatus";
        public const string PropNameLastNgRspGetImplantStatus    = "LastNgRspGetImplantStatus";
        public const string PropNameLastRspGetDacssVersion       = "LastRspGetDacssVersion";

        public const string PropNameMyDeviceConfig    = "MyDeviceConfig";
        public const string PropNameLastIncomingMessageTimestamp = "LastIncomingMessageTimestamp";
        public const string PropNameSynchronizationStatus        = "SynchronizationStatus";
        public const string PropNameClc               = "Clc";
        public const string PropNameIsConnected       = "IsConnected";
        public const string PropNameLastKnownConnectionId = "LastKnownConnectionId";
        public const string PropNameConfigureMachineState = "ConfigureMachineState";
        public const string PropNameConnectAttemptCount   = "ConnectAttemptCount";
        public const string PropNameHaveStatus            = "HaveStatus";
        public const string PropNameCurrentNtpStatus      = "CurrentNtpStatus";
        public const string PropNameName   = "Name";
        public const string PropNameModel  = "Model";
        public const string PropNameSerial = "Serial";

        /// <summary>
        /// Configuration stages in order; the numeric values matter because
        /// MoveToNextConfigureMachineState advances by adding one, so Reset (0) reaches Configured
        /// (9) after nine steps.
        /// </summary>
        internal enum MachineState
        {
            Reset = 0,
            Stage1 = 1,
            Stage2 = 2,
            Stage3 = 3,
            Stage4 = 4,
            Stage5 = 5,
            Stage6 = 6,
            Stage7 = 7,
            Stage8 = 8,
            Configured = 9,
        }

        /// <summary>
        /// Implants of this CLC, filled once in the constructor; Implants exposes this same list
        /// instance.
        /// </summary>
        readonly List<ImplantStatus> _Implants = new List<ImplantStatus>();

        const ushort DefaultMaxCimgCount = 4;

        public ushort MaxImplantCount
        {
            get
            {
                // Until a static status response has been stored this reports the default of 4;
                // afterwards it reports the count from that response.
                return LastNgRspGetClcStaticStatus == null ? DefaultMaxCimgCount : LastNgRspGetClcStaticStatus.MaxImplantCount;
            }
        }
        
        public NgRspGetMatrixStaticStatus LastNgRspGetClcStaticStatus
        {
            get { return _LastNgRspGetClcStaticStatus;  }
            set { SetNotifiableField(ref _LastNgRspGetClcStaticStatus, value, "LastNgRspGetClcStaticStatus"); }
        }
        NgRspGetMatrixStaticStatus _LastNgRspGetClcStaticStatus;

        public NgRspGetMatrixDynamicStatus LastNgRspGetClcDynamicStatus
        {
            get { return _LastNgRspGetClcDynamicStatus; }
            set { SetNotifiableField(ref _LastNgRspGetClcDynamicStatus, value, "LastNgRspGetClcDynamicStatus"); }
        }
        NgRspGetMatrixDynamicStatus _LastNgRspGetClcDynamicStatus;

        public MxRspGetDacssVersion LastRspGetDacssVersion
        {
            get { return _LastRspGetDacssVersion; }
            set { SetNotifiableField(ref _LastRspGetDacssVersion, value, "LastRspGetDacssVersion"); }
        }
        MxRspGetDacssVersion _LastRspGetDacssVersion;
        
        public MatrixSynchronizationStatus SynchronizationStatus
        {
            get { return _SynchronizationStatus; }
            set { SetNotifiableField(ref _SynchronizationStatus, value, "SynchronizationStatus"); }
        }
        MatrixSynchronizationStatus _SynchronizationStatus;

        public bool IsConfirmedBadDacssProtocolVersion
        {
            get
            {
                // True only when a version response has been stored and it is anything other than
                // 0.1.0; with no response yet it is false. For example 0.1.0 gives false and 0.2.0
                // gives true.
                return (((LastRspGetDacssVersion != null) && ((LastRspGetDacssVersion.MajorVersion != 0) || (LastRspGetDacssVersion.MinorVersion != 1) ||
                                                              (LastRspGetDacssVersion.BuildVersion != 0))));
            }
        }
        
        public System.Collections.Generic.IList<uint> ConfigBagTrxs
        {
            get
            {
                // Returns whatever the wrapped ConfigClc reports from GetTrxSerials; nothing is
                // cached here.
                return _Clc.GetTrxSerials();
            }
        }

        public NgRspGetImplantStatus LastNgRspGetImplantStatus
        {
            get { return _LastNgRspGetImplantStatus; }
            set { SetNotifiableField(ref _LastNgRspGetImplantStatus, value, "LastNgRspGetImplantStatus"); }
        }
        NgRspGetImplantStatus _LastNgRspGetImplantStatus;

        public DeviceConfig MyDeviceConfig
        {
            get
            {
                return _MyDeviceConfig;
            }
            set
            {
                SetNotifiableField(ref _MyDeviceConfig, value, "MyDeviceConfig");
            }
        }
        DeviceConfig _MyDeviceConfig;
        
        /// <summary>
        /// Name, Serial and Model keep no field of their own: they read and write the wrapped
        /// ConfigClc, and each setter calls OnPropertyChanged on every assignment, even when the
        /// value is unchanged.
        /// </summary>
        public string Name
        {
            get { return _Clc.Name; }
            set 
            { 
                _Clc.Name = value; 
                OnPropertyChanged(PropNameName);
            }
        }
        public uint Serial
        {
            get { return _Clc.Serial; }
            set 
            { 
                _Clc.Serial = value;
                OnPropertyChanged(PropNameSerial);
            }
        }
        public uint Model
        {
            get { return _Clc.Model; }
            set 
            { 
                _Clc.Model = value;
                OnPropertyChanged(PropNameModel);
            }
        }
        
        public DateTime LastIncomingMessageTimestamp
        {
            get { return _LastIncomingMessageTimestamp; }
            set { SetNotifiableField(ref _LastIncomingMessageTimestamp, value, "LastIncomingMessageTimestamp"); }
        }
        private DateTime _LastIncomingMessageTimestamp;

        public ConfigClc Clc
        {
            get { return _Clc; }
            set { SetNotifiableField(ref _Clc, value, "Clc"); }
        }
        ConfigClc _Clc;

        public List<ImplantStatus> Implants
        {
            // Returns the internal list itself, so additions or removals by a caller change this
            // CLC's implants.
            get { return _Implants; }
        }
        
        /// <summary>
        /// Derived entirely from ConnectionId: zero means disconnected.
        /// </summary>
        public bool IsConnected
        {
            get { 
                return this.ConnectionId != 0;
            }
            set 
            {
                // Only false changes state: it clears ConnectionId, whose setter raises the
                // notification. Setting true cannot create a connection, since no id is known
                // here; a nonzero ConnectionId is needed for that.
                if (!value)
                    this.ConnectionId = 0;

                // Compares the state after the assignment with the requested value; after a false
                // that disconnected, they are equal, so no second notification follows, while true
                // on a disconnected CLC does raise it.
                if (IsConnected != value)
                    OnPropertyChanged(PropNameIsConnected);
            }
        }

        public uint ConnectionId
        {
            get { return _ConnectionId;  }
            set
            {
                // Captured before the change so a transition can be detected afterwards.
                bool wasConnected = IsConnected;

                SetNotifiableField(ref _ConnectionId, value, "ConnectionId");
                // Reads Clc.Name, so this relies on Clc being set, which the constructor requires.
                SystemLogger.Instance.LogVerbose("ClcStatus.ConnectionId.set( {0}, {1}) started", Clc.Name, _ConnectionId);
                
                // Zero is never copied, so LastKnownConnectionId keeps the previous id after a
                // disconnect: going from 5 to 0 leaves it at 5.
                if (ConnectionId != 0)
                    this.LastKnownConnectionId = ConnectionId;

                // A live connection resets the attempt counter.
                if (IsConnected)
                    this.ConnectAttemptCount = 0;

                // Notifies IsConnected only on a transition, such as 0 to 5 or 5 to 0, but not 5
                // to 7.
                if (wasConnected != IsConnected)
                    OnPropertyChanged(PropNameIsConnected);
            }
        }
        uint _ConnectionId;

        /// <summary>
        /// Connection Id last communicated with Clc
        /// </summary>
        public uint LastKnownConnectionId
        {
            get { return _LastKnownConnectionId; }
            // Written only by the ConnectionId setter.
            private set { SetNotifiableField(ref _LastKnownConnectionId, value, PropNameLastKnownConnectionId); }
        }
        uint _LastKnownConnectionId;
        
        

        /// <summary>
        /// Current stage of the configuration sequence; IsConfigured is true only at Configured.
        /// </summary>
        internal MachineState ConfigureMachineState
        {
            get { return _ConfigureMachineState; }
            set { SetNotifiableField(ref _ConfigureMachineState, value, "ConfigureMachineState"); }
        }
        MachineState _ConfigureMachineState;
        
        /// <summary>
        /// Within this class the counter is only changed by the ConnectionId setter, which resets
        /// it to zero when a nonzero id arrives.
        /// </summary>
        public uint ConnectAttemptCount
        {
            get { return _ConnectAttemptCount; }
            set { SetNotifiableField(ref _ConnectAttemptCount, value, "ConnectAttemptCount"); }
        }
        uint _ConnectAttemptCount;
        
        public bool HaveStatus
        {
            get { return _HaveStatus; }
            set { SetNotifiableField(ref _HaveStatus, value, "HaveStatus"); }
        }
        bool _HaveStatus;

        public bool IsConfigured
        {
            get { return this.ConfigureMachineState == MachineState.Configured; }
        }
        
        /// <summary>
        /// Lock object exposed for callers; nothing in this class locks on it.
        /// </summary>
        public object SyncRoot
        {
            get { return _SyncRoot; }
        }
        private readonly object _SyncRoot = new object();
        
        /// <summary>
        /// Requires a ConfigClc and throws DacssExceptionNullValue without one; the implants are
        /// copied into the private list by AddRange, which throws on a null collection, and later
        /// changes to the passed collection do not affect it.
        /// </summary>
        public ClcStatus(ConfigClc clc, IEnumerable<ImplantStatus> implantCollection)
        {
            if (clc == null)
                throw new DacssExceptionNullValue("Clc");
            
            Clc = clc;
            
            _Implants.AddRange(implantCollection);
        }

        public void MoveToNextConfigureMachineState()
        {
            // Writes the backing field directly, so it does not go through SetNotifiableField as
            // the ConfigureMachineState setter does; Stage8 moves to Configured, and further calls
            // leave it there.
            if (_ConfigureMachineState != MachineState.Configured)
                _ConfigureMachineState += 1;
        }

        public EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer.ImplantStatus FindImplant(uint serial)
        {
            // Returns the first implant with a matching serial, or null if none.
            return _Implants.Find(c => c.Implant.Serial == serial);
        }

        public IEnumerable<EVRALIX.ZALSAVIO.TruSense.ZalsavioTransformer.ImplantStatus> FindAllLatentImplant()
        {
            // Returns a new list of implants whose SendLatentMessages flag is set; empty when
            // none.
            return _Implants.FindAll(c => c.SendLatentMessages);
        }

        public bool AreAnyImplantsActive()
        {
            // Active means in Sense or Therapy power mode; with no implants the result is false.
            return Implants.Any(c => ((c.CurrentPowerMode == PowerMode.Sense) | (c.CurrentPowerMode == PowerMode.Therapy)));
        }

        public void ResetMachineState()
        {
            // Goes through the property setter, unlike MoveToNextConfigureMachineState.
            ConfigureMachineState = MachineState.Reset;
        }
    }
}
