namespace EVRALIX.Common.Zalsavio
{
    /// <summary>
    /// Extra information carried by a ZalsavioEvent.
    /// </summary>
    public abstract class ZalsavioEventAuxArg
    {
    }

    /// <summary>
    /// The power mode a data source is in after the event.
    /// </summary>
    public class PowerModeAuxArg : ZalsavioEventAuxArg
    {
        public PowerModeAuxArg(PowerMode currentPowerMode)
        {
            CurrentPowerMode = currentPowerMode;
        }

        public PowerMode CurrentPowerMode { get; private set; }

        public override string ToString()
        {
            return CurrentPowerMode.ToString();
        }
    }
}
