namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// Messages (String.Format patterns) of the eDEM configuration validations.
    /// </summary>
    public static class EDemConfigValidationErrors
    {
        public const string PropNameNone = "Unknown property";
        public const string PropNameNameBlankError = "The name of {0} is blank";
        public const string PropNameNameLengthError = "The name is longer than {0} characters";
        public const string PropNameNameInvalidCharError = "The name holds characters that are not allowed";
        public const string PropNameModelInvalidCharError = "The model is not a number";
        public const string PropNameModelUnknownError = "The model is not in the product definition";
        public const string PropNameSerialInvalidError = "The serial number is not a number";
        public const string PropNameSerialZeroError = "The serial number may not be 0";
        public const string PropNameIsIgnoredInvalidError = "IsIgnored is not true or false";
        public const string PropNameBatteryAlarmDaysInvalidError = "The battery alarm days are not a number";
        public const string PropNameBatteryAlarmDaysSizeError = "The battery alarm days are more than allowed";
        public const string PropNameChannelsNumChanError = "The number of channels does not match the implant model";
        public const string PropNameChannelsFamilyError = "A channel's signal type is not of the channel's family";
        public const string PropNameChannelsConstantError = "Channel {0}: a constant calibration was changed";
        public const string PropNameChannelsBetweenError = "Channel {0}: the middle calibration is not between the others";
        public const string PropNameRxsModelsError = "The receivers are not all of one model";
        public const string PropNameSerialDuplicateError = "The serial number is used twice";
    }
}
