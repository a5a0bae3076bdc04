namespace welreNex
{
    /// <summary>
    /// Unit of a calibration's reference value. The numbers are the codes of the glu/CSV files and
    /// of ExportXml: 1 is mg/dL, 0 mmol/L. Initial marks the synthetic point that carries a
    /// channel's initial slope and offset.
    /// </summary>
    public enum CalibrationType
    {
        mmol = 0,
        mgdl = 1,
        Initial = 2
    }
}
