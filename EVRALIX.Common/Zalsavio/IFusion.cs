using System.Collections.Generic;

namespace EVRALIX.Common.Zalsavio
{
    /// <summary>
    /// The host application of the plug-ins: it hands them its signal types and sample rates.
    /// </summary>
    public interface IFusion
    {
        IList<IZalsavioSignalType> SignalTypes { get; }

        IList<long> SampleRates { get; }
    }
}
