namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// Property names of ConfigImplant, raised in its change notices and checked by its validation.
    /// </summary>
    public partial class ConfigImplant
    {
        public const string CONFIG_IMPLANT_PROP_NAME_STR_NAME = "Name";
        public const string CONFIG_IMPLANT_PROP_NAME_STR_MODEL_NAME = "ModelName";
        public const string CONFIG_IMPLANT_PROP_NAME_UINT_MODEL = "Model";
        public const string CONFIG_IMPLANT_PROP_NAME_UINT_SERIAL = "Serial";
        public const string CONFIG_IMPLANT_PROP_NAME_ISIGNORED = "IsIgnored";
        public const string CONFIG_IMPLANT_PROP_NAME_BOOL_ISIGNORED = CONFIG_IMPLANT_PROP_NAME_ISIGNORED;
        public const string CONFIG_IMPLANT_PROP_NAME_UINT_BATTERY_ALARM_DAYS = "BatteryAlarmDays";
        public const string CONFIG_IMPLANT_PROP_NAME_CLASS_LAST_MODIFIED_DATE = "LastModifiedDate";
        public const string CONFIG_IMPLANT_PROP_NAME_LIST_CHANNELS = "Channels";
        public const string CONFIG_IMPLANT_PROP_NAME_LIST_RXS = "Rxs";
        public const string CONFIG_IMPLANT_PROP_NAME_CONNECTED = "Connected";
        public const string CONFIG_IMPLANT_PROP_NAME_CONNECTED_HOVER_TEXT = "ConnectedHoverText";
        public const string CONFIG_IMPLANT_PROP_NAME_ARR_ACTIVE = "AllActiveChannels";
        public const string CONFIG_IMPLANT_PROP_NAME_ARR_INACTIVE = "AllInactiveChannels";
    }
}
