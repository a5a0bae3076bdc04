namespace welreNex.EventHandlers
{
    public delegate void ValidateEventHandler(ValidateEventArgs args);

    public delegate void ValidateDateTimeEventHandler(ValidateDateTimeEventArgs args);

    public delegate void ValidationErrorEventHandler(ValidationErrorEventArgs args);

    public delegate void CheckChangedEventHandler(CheckChangedEventArgs args);

    public delegate void CalibrationAddedEventHandler(object sender, CalibrationAddedEventArgs e);
}
