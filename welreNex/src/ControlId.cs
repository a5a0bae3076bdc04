namespace welreNex
{
    /// <summary>
    /// The control of the calibration window a validation error is shown on.
    /// </summary>
    public enum ControlId
    {
        RefValue,
        AddRefValue,
        DateTime,
        Calibrations
    }
}
