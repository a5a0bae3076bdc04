using System;

namespace EVRALIX.Common.Zalsavio
{
    /// <summary>
    /// Attributes of a signal type known to the host.
    /// </summary>
    public interface IZalsavioSignalType
    {
        Guid SignalTypeId { get; }

        string Description { get; }

        string Units { get; }

        /// <summary>Sample rate in Hz.</summary>
        long SampleRate { get; }

        Guid Algorithm { get; }

        Guid Preprocessor { get; }

        float FilterCutoff { get; }

        float LowerLimit { get; }

        float UpperLimit { get; }

        SignalFamily Family { get; }

        bool SubtractAmbientPressure { get; }
    }
}
