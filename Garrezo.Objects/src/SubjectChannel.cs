using System;
using System.Runtime.Serialization;

namespace Garrezo.Objects
{
    /// <summary>
    /// Subject channel container abstraction
    /// </summary>
    [KnownType(typeof(System.Collections.Generic.List<Garrezo.Objects.DerivedParameter>))]  // added to avoid DataContractSerializer serializer error
    [DataContract]
    public class SubjectChannel : IComparable<SubjectChannel>
    {
        /// <summary>
        /// Auto generated id
        /// </summary>
        [DataMember]
        public Int64 SubjectChannelId { get; set; }
        /// <summary>
        /// Is the channel enabled or disabled
        /// </summary>
        [DataMember]
        public bool IsEnabled { get; set; }
        /// <summary>
        /// The name of the channel as it appears on the device and any compiled DQs
        /// </summary>
        [DataMember]
        public string SourceDescription { get; set; }
        /// <summary>
        /// The physicial location of the device or DQ file
        /// </summary>
        [DataMember]
        public string SourceLocation { get; set; }
        /// <summary>
        /// The battery voltage warning threshold (volts).
        ///     If BatteryVoltage > WarningThreshold, then no alert.
        /// </summary>
        [DataMember]
        public float SourceBatteryVoltageWarningThreshold { get; set; }
        /// <summary>
        /// The battery OnTime warning threshold (hours).
        ///     If BatteryOnTime > WarningThreshold, then alert the user. 
        /// </summary>
        [DataMember]
        public float SourceBatteryOnTimeWarningThreshold { get; set; }
        /// <summary>
        /// The type of source (device or file)
        /// </summary>
        [DataMember]
        public ZalsavioDeviceType SourceDeviceType { get; set; }
        /// <summary>
        /// The physical (hardware) identifiers of the device or DQ file
        /// </summary>
        [DataMember]
        public HardwareChannelIdInfo HardwareChannelIdentifier { get; set; }
        /// <summary>
        /// Signal type identifier
        /// </summary>
        [DataMember]
        public Guid SignalTypeId { get; set; }
        /// <summary>
        /// Signal family
        /// </summary>
        [DataMember]
        public KnownZalsavioSignalFamily SignalFamily { get; set; }
        /// <summary>
        /// The most recently known units from the ZALSAVIO interface for this channel
        /// </summary>
        [DataMember]
        public string Units { get; set; }
        /// <summary>
        /// The stream label, or null if no label defined
        /// </summary>
        [DataMember]
        public string Label { get; set; }
        /// <summary>
        /// Scaling algorithm for chart updates during sampling
        /// </summary>
        [DataMember]
        public AlgorithmInfo AlgorithmInfo { get; set; }
        /// <summary>
        /// Scaling algorithm for chart updates during review
        /// </summary>
        [DataMember]
        public AlgorithmInfo AlgorithmInfoReview { get; set; }
        /// <summary>
        /// Auxiliary data applicable to the algorithm type
        /// </summary>
        [DataMember]
        public string AuxiliaryAlgorithmData { get; set; }
        /// <summary>
        /// Whether this channel offers a trigger during sampling
        /// </summary>
        [DataMember]
        public bool IsTrigger { get; set; }
        /// <summary>
        /// Whether this channel offers a trigger during review
        /// </summary>
        [DataMember]
        public bool IsTriggerReview { get; set; }
        /// <summary>
        /// Whether this channel has acquired data for the current sampling session
        /// </summary>
        [DataMember]
        public bool HasAcquiredData { get; set; }
        /// <summary>
        /// Whether this is a soft channel
        /// </summary>
        [DataMember]
        public bool IsSoftChannel { get; set; }
        /// <summary>
        /// The channel id this channel depends on as it is derived
        /// from the this channel's data.
        /// </summary>
        [DataMember]
        public long DependantChannelId { get; set; }

        /// <summary>
        /// Not a data member, so it is lost on serialization and comes back false after a reload.
        /// </summary>
        public bool IsHidden { get; set; }

        /// <summary>
        /// An id of -1 marks a channel that has not been stored yet, and a DependantChannelId of -1
        /// means it depends on no channel.
        /// </summary>
        public SubjectChannel()
        {
            HasAcquiredData = false;
            this.SubjectChannelId = -1;
            this.AlgorithmInfo = new AlgorithmInfo();
            this.AlgorithmInfoReview = new AlgorithmInfo();
            this.IsSoftChannel = false;
            this.DependantChannelId = -1;
            IsHidden = false;
        }

        /// <summary>
        /// This ordering decides both the position in a SortedSet and whether two channels count as
        /// the same element.
        /// </summary>
        public int CompareTo(SubjectChannel other)
        {
            return Compare(this, other);
        }

        /// <summary>
        /// The order is: non-ambient-pressure channels before ambient pressure ones, hard channels
        /// before soft ones, then by description ignoring case, then by hardware index, ZALSAVIO id and
        /// source id.
        /// </summary>
        public static int Compare(SubjectChannel x, SubjectChannel y)
        {
            // Sort the ambient pressure channels last.
            bool ambientPressureX = x.SourceDeviceType == ZalsavioDeviceType.AmbientPressure;
            bool ambientPressureY = y.SourceDeviceType == ZalsavioDeviceType.AmbientPressure;

            // Ambient pressure is checked first, so an ambient pressure hard channel still sorts
            // after an ordinary soft channel.
            if (ambientPressureX && !ambientPressureY)
                return 1;
            else if (ambientPressureY && !ambientPressureX)
                return -1;

            // Sort soft channels to the end.
            if (x.IsSoftChannel && !y.IsSoftChannel)
                return 1;
            else if (y.IsSoftChannel && !x.IsSoftChannel)
                return -1;

            // The result follows the current culture, so the order, and which channels count as
            // equal, can change from one machine locale to another.
            var comparison = string.Compare(
                x.SourceDescription,
                y.SourceDescription,
                StringComparison.CurrentCultureIgnoreCase);

            // If either channel has no hardware identifier, channels with the same description
            // compare equal, and a SortedSet keeps only one of them.
            if (comparison == 0 && x.HardwareChannelIdentifier != null && y.HardwareChannelIdentifier != null)
            {
                comparison = x.HardwareChannelIdentifier.ZalsavioChannelIndex.CompareTo(y.HardwareChannelIdentifier.ZalsavioChannelIndex);
                if (comparison == 0)
                    comparison = x.HardwareChannelIdentifier.ZalsavioId.CompareTo(y.HardwareChannelIdentifier.ZalsavioId);
                if (comparison == 0)
                    comparison = x.HardwareChannelIdentifier.SourceId.CompareTo(y.HardwareChannelIdentifier.SourceId);
            }

            return comparison;
        }
    }
}
