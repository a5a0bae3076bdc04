namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// Identity properties checked for uniqueness by Validate, and limits the configuration validations read. The
    /// document's root is ProductMetaTypes, where the installer reads the Version.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("ProductMetaTypes")]
    public partial class EDemProductDefinition
    {
        /// <summary>Identity of eDEMs, receivers and implants.</summary>
        const string IdentityProperty1Model = "Model";
        const string IdentityProperty1Value = "ModelName";
        /// <summary>Identity of signal types and channel types.</summary>
        const string IdentityProperty2Model = "Description";
        const string IdentityProperty2Value = "SignalTypeId";

        uint _batteryAlarmDaysMax = 365;

        [System.Xml.Serialization.XmlElement]
        [System.ComponentModel.Description("Largest number of battery alarm days an implant may be given.")]
        [System.ComponentModel.Category("2 - Properties")]
        public uint BatteryAlarmDaysMax
        {
            get { return _batteryAlarmDaysMax; }
            set { _batteryAlarmDaysMax = value; }
        }
    }
}
