/*
 * Tracks the live state of one EDem unit: its configuration object, the connection id, a
 * step-by-step configuration state machine, the cached static status, dynamic status and DACSS
 * version responses, and the lists of implant and receiver statuses. Each Update method stores a
 * protocol response and raises change notifications for the properties derived from it. Those
 * properties return 0 or "Matrix" until a response has been stored. A dynamic status update also
 * rebuilds the Receivers list and flags each configured receiver as connected or not. Whether the
 * unit counts as connected depends only on ConnectionId being nonzero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Drawing.Printing;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Xml.XPath;

using EVRALIX.Common.Logging;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.Security;

using EVRALIX.ZALSAVIO.Common.Framework.Communication;
using EVRALIX.ZALSAVIO.Common.Framework.Configuration;
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using EVRALIX.ZALSAVIO.EthernetDem.EDemProtocol;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemZalsavioTransformer
{
    public class EdemStatus : NotifiableFields, IMatrixStatus
    {
        #region Property Name
        /// <summary>
        /// These constants are the property names passed with change notifications, so listeners
        /// can compare against them instead of literal strings.
        /// </summary>
        public const string PropNameMyDeviceConfig = "MyDeviceConfig";
        public const string PropNameLastIncomingMessageTimestamp = "LastIncomingMessageTimestamp";
        public const string PropNameSynchronizationStatus = "SynchronizationStatus";
        public const string PropNameEdem = "Edem";
        public const string PropNameIsConnected = "IsConnected";
        public const string PropNameLastKnownConnectionId = "LastKnownConnectionId";
        public const string PropNameConfigureMachineState = "ConfigureMachineState";
        public const string PropNameConnectAttemptCount = "ConnectAttemptCount";
        public const string PropNameHaveStatus = "HaveStatus";
        public const string PropNameName = "Name";
        public const string PropNameModel = "Model";
        public const string PropNameSerial = "Serial";
        #endregion

        // Property Backing Fields
        private ConfigureMachineStates configureMachineState;
        /// <summary>
        /// Zero means not connected; IsConnected is derived from this value alone.
        /// </summary>
        private uint connectionId;
        /// <summary>
        /// Keeps the most recent nonzero connection id, so it survives a disconnect.
        /// </summary>
        private uint lastKnownConnectionId;
        private uint connectAttemptCount;
        private ConfigEdem edem;
        private DeviceConfig myDeviceConfig;
        private DateTime lastIncomingMessageTimestamp;
        private bool haveStatus;
        /// <summary>
        /// The list object never changes; annotateRxInformation clears and refills it on each
        /// dynamic status update, so a caller holding the reference sees the new contents.
        /// </summary>
        private readonly List<ReceiverStatus> receivers = new List<ReceiverStatus>();
        private readonly List<ImplantStatus> implants = new List<ImplantStatus>();

        // Private Variables
        private MatrixSynchronizationStatus synchronizationStatus;

        #region Construction
        /// <summary>
        /// Edem is set through its property, so a notification is raised. A null implantCollection
        /// makes AddRange throw ArgumentNullException.
        /// </summary>
        public EdemStatus(ConfigEdem edem, IEnumerable<ImplantStatus> implantCollection)
        {
            Edem = edem;
            implants.AddRange(implantCollection);
        }
        #endregion

        public bool HasStaticStatus
        {
            get { return edmStaticStatus != null; }
        }
        private EDemRspGetMatrixStaticStatus edmStaticStatus;
        /// <summary>
        /// Replaces the cached response and notifies both derived properties. Passing null makes
        /// HasStaticStatus false and both properties read 0 again.
        /// </summary>
        public void UpdateStaticStatus(EDemRspGetMatrixStaticStatus status)
        {
            edmStaticStatus = status;
            OnPropertyChanged("MatrixFwVersion");
            OnPropertyChanged("BootTime");
        }
        public uint MatrixFwVersion
        {
            get { return edmStaticStatus != null ? edmStaticStatus.MatrixFwVersion : 0; }
        }
        public uint BootTime
        {
            get { return edmStaticStatus != null ? edmStaticStatus.BootTime : 0; }
            // Only usable after UpdateStaticStatus has stored a response, because the setter
            // writes into that cached object.
            set
            {
                edmStaticStatus.BootTime = value;
                OnPropertyChanged("BootTime");
            }
        }

        public bool HasDynamicStatus
        {
            get { return edmDynamicStatus != null; }
        }
        private EDemRspGetMatrixDynamicStatus edmDynamicStatus;
        /// <summary>
        /// The receivers are rebuilt before the notifications are raised, so listeners reacting to
        /// them already see the new Receivers list.
        /// </summary>
        public void UpdateDynamicStatus(EDemRspGetMatrixDynamicStatus status)
        {
            edmDynamicStatus = status;
            annotateRxInformation();
            OnPropertyChanged("PostStatus");
            OnPropertyChanged("MatrixName");
        }
        public uint PostStatus
        {
            get { return edmDynamicStatus != null ? edmDynamicStatus.PostStatus : 0; }
        }
        public string MatrixName
        {
            get { return edmDynamicStatus != null ? edmDynamicStatus.MatrixName : "Matrix"; }
        }
        /// <summary>
        /// Receiver entries are rebuilt from scratch each time. Jack numbers are 1-based array
        /// positions, and entries with Serial 0 are skipped. For example, serials [0, 17, 0, 9]
        /// give two receivers, on jacks 2 and 4. Every ConfigRx under every configured implant then
        /// gets Connected set to true only if a receiver with the same Model and Serial was
        /// reported. All others are set to false, including receivers that were connected before.
        /// </summary>
        private void annotateRxInformation()
        {
            if (edmDynamicStatus == null)
            {
                return;
            }

            Receivers.Clear();
            for (uint index = 0; index < edmDynamicStatus.RxInformation.Length; ++index)
            {
                EDemRxInformation rxInformation = edmDynamicStatus.RxInformation[index];
                if (rxInformation.Serial != 0)
                {
                    Receivers.Add(new ReceiverStatus(rxInformation, index + 1));
                }
            }

            foreach (ConfigRx rx in Edem.Implants.SelectMany(i => i.Rxs))
            {
                rx.Connected = Receivers.FirstOrDefault(r => r.Model == rx.Model && r.Serial == rx.Serial) != null;
            }
        }

        public bool HasDacssVersion
        {
            get { return this.dacssVersion != null; }
        }
        private MxRspGetDacssVersion dacssVersion;
        /// <summary>
        /// Stores the version response used by IsConfirmedBadDacssProtocolVersion and
        /// HasDacssVersion.
        /// </summary>
        public void UpdateDacssVersion(MxRspGetDacssVersion dacssVersion)
        {
            this.dacssVersion = dacssVersion;
            OnPropertyChanged("DacssVersion");
        }
        public MxRspGetDacssVersion DacssVersion{
            get { return dacssVersion; }
        }

        public MatrixSynchronizationStatus SynchronizationStatus
        {
            get { return synchronizationStatus; }
            set { SetNotifiableField(ref synchronizationStatus, value, PropNameSynchronizationStatus); }
        }

        /// <summary>
        /// Indicator used to determine whether the DACSS Matrix Ethernet Module reports a known protocol version
        /// other than version 0.1.0.
        /// </summary>
        public bool IsConfirmedBadDacssProtocolVersion
        {
            // Gives true only when a version is known and is not exactly 0.1.0. For example, 0.1.1
            // or 1.0.0 give true, and having no version at all gives false.
            get
            {
                if (HasDacssVersion)
                {
                    if ((DacssVersion.MajorVersion == 0) && (DacssVersion.MinorVersion == 1) && (DacssVersion.BuildVersion == 0))
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else // unknown version, we cannot determine if the version is bad.
                {
                    return false;
                }

            }
        }

        public DeviceConfig MyDeviceConfig
        {
            get { return myDeviceConfig; }
            set { SetNotifiableField(ref myDeviceConfig, value, PropNameMyDeviceConfig); }
        }

        public DateTime LastIncomingMessageTimestamp
        {
            get { return lastIncomingMessageTimestamp; }
            set { SetNotifiableField(ref lastIncomingMessageTimestamp, value, PropNameLastIncomingMessageTimestamp); }
        }

        public ConfigEdem Edem
        {
            get { return edem; }
            set { SetNotifiableField(ref edem, value, PropNameEdem); }
        }

        public List<ImplantStatus> Implants
        {
            get { return implants; }
        }

        public List<ReceiverStatus> Receivers
        {
            get { return receivers; }
        }

        public String Name 
        {
            // Name, Serial and Model keep no state of their own; they read and write the edem
            // object directly, so Edem must be non-null.
            get { return edem.Name; }
            set { edem.Name = value; OnPropertyChanged(PropNameName); }
        }

        public UInt32 Serial
        {
            get { return edem.Serial; }
            set { edem.Serial = value; OnPropertyChanged(PropNameSerial); }
        }

        public UInt32 Model
        {
            get { return edem.Model; }
            set { edem.Model = value; OnPropertyChanged(PropNameModel); }
        }

        /// <summary>
        /// Setting false clears ConnectionId, and that setter raises the IsConnected notification
        /// itself. Setting true never changes ConnectionId.
        /// </summary>
        public bool IsConnected
        {
            get 
            { 
                return ((ConnectionId != 0));
            }
            set
            {
                if (!value)
                {
                    ConnectionId = 0;
                }

                if (IsConnected != value)
                {
                    OnPropertyChanged(PropNameIsConnected);
                }
            }
        }

        public uint ConnectionId
        {
            get { return connectionId; }
            set
            {
                // The connected state is captured before the new id is stored, so a change between
                // connected and disconnected can be detected afterwards.
                bool wasConnected = IsConnected;
                SetNotifiableField(ref connectionId, value, "ConnectionId");

                SystemLogger.Instance.LogVerbose("ConnectionId Set For EDem {0} to {1}", Edem.Name, connectionId);

                // For example, going from 0 to 5 sets LastKnownConnectionId to 5, resets
                // ConnectAttemptCount to 0 and raises IsConnected. Going from 5 back to 0 leaves
                // LastKnownConnectionId at 5 and raises IsConnected again.
                if (ConnectionId != 0)
                {
                    LastKnownConnectionId = ConnectionId;
                }

                if (IsConnected)
                {
                    ConnectAttemptCount = 0;
                }

                if (wasConnected != IsConnected)
                    OnPropertyChanged(PropNameIsConnected);
            }
        }

        /// <summary>
        /// The setter is private; the only shown writer is the ConnectionId setter.
        /// </summary>
        public uint LastKnownConnectionId
        {
            get { return lastKnownConnectionId; }
            private set { SetNotifiableField(ref lastKnownConnectionId, value, PropNameLastKnownConnectionId); }
        }

        public ConfigureMachineStates ConfigureMachineState
        {
            set { SetNotifiableField(ref configureMachineState, value, PropNameConfigureMachineState); }
            get { return configureMachineState; }
        }
        /// <summary>
        /// Reset to 0 by the ConnectionId setter whenever the new id is nonzero.
        /// </summary>
        public uint ConnectAttemptCount
        {
            set { SetNotifiableField(ref connectAttemptCount, value, PropNameConnectAttemptCount); }
            get { return connectAttemptCount; }
        }

        public bool HaveStatus
        {
            get { return haveStatus; }
            set { SetNotifiableField(ref haveStatus, value, PropNameHaveStatus); }
        }

        public bool IsConfigured
        {
            get { return ((ConfigureMachineState == ConfigureMachineStates.ConfigurationComplete)); }
        }

        /// <summary>
        /// Goes through the property, so unlike MoveToNextConfigureMachineState it raises a
        /// ConfigureMachineState notification.
        /// </summary>
        public void ResetMachineState()
        {
            ConfigureMachineState = ConfigureMachineStates.ConfigurationStart;
        }
        #region Helper Methods
        /// <summary>
        /// The declared order is the order of the configuration steps, because
        /// MoveToNextConfigureMachineState advances by adding one to the enum value.
        /// </summary>
        public enum ConfigureMachineStates
        {
            ConfigurationStart,
            SetNtpServerAddress,
            GetEdemStatuses,
            SetConfigurations,
            SetSampling,
            ConfigurationCompleting,
            ConfigurationComplete,
        }
        private readonly object syncLock = new object();
        /// <summary>
        /// This class takes no lock itself; callers use this object to coordinate access among
        /// themselves.
        /// </summary>
        public object SyncRoot
        {
            get { return syncLock; }
        }

        /// <summary>
        /// Writes the field directly, so no change notification is raised. For example, SetSampling
        /// moves to ConfigurationCompleting, and ConfigurationComplete stays where it is.
        /// </summary>
        public void MoveToNextConfigureMachineState()
        {
            if (configureMachineState != ConfigureMachineStates.ConfigurationComplete)
                configureMachineState++;
        }
        #endregion

        #region FindImplant Methods
        /// <summary>
        /// Returns the first implant whose Model and Serial both match, or null if none does.
        /// </summary>
        public ImplantStatus FindImplant(UInt32 model, UInt32 serial)
        {
            return implants.Find(impStat => ((impStat.Implant.Model == model) && (impStat.Implant.Serial == serial)));
        }

        /// <summary>
        /// The 64-bit id carries the model in its high 32 bits and the serial in its low 32 bits.
        /// For example, 0x0000000200000007 gives model 2 and serial 7.
        /// </summary>
        public ImplantStatus FindImplant(UInt64 implantId)
        {
            UInt32 model = (UInt32)(implantId >> 32);  //HiPart
            UInt32 serial = (UInt32)(implantId & 0xFFFFFFFF); //LowPart

            return FindImplant(model, serial);
        }

        /// <summary>
        /// Find and return a collection of all the latent implants.
        /// </summary>
        public IEnumerable<ImplantStatus> FindAllLatentImplant()
        {
            // Builds a new list on each call; it is empty when no implant has SendLatentMessages
            // set.
            return implants.FindAll(impStat => impStat.SendLatentMessages);
        }
        #endregion FindImplant Methods

        /// <summary>
        /// Returns true if any implant in the implant collection is in Locator or Inactive mode.
        /// </summary>
        public bool AreAnyImplantsActive()
        {
            // Returns false when the implant list is empty.
            return Implants.Any(i => ((i.CurrentPowerMode == PowerMode.Locator) || (i.CurrentPowerMode == PowerMode.Inactive)));
        }
    }	
}
