/*
 * Top-level engine contract that yields IZalsavioDescriptor items through EnumerateAvailableFahis,
 * exposes configuration and sampling parts, lists supported sample rates and signal types, and is
 * disposable.
 */
using EVRALIX.Common.Zalsavio;
using System;
using System.Collections.Generic;

namespace EVRALIX.ZalsavioEngine
{
    public interface IZalsavioEngine : IDisposable
    {
        IEnumerable<IZalsavioDescriptor> EnumerateAvailableFahis();

        IZalsavioEngineConfiguration Configuration { get; }

        IZalsavioEngineSampling SamplingEngine { get; }

        IList<UInt32> AvailableSampleRates { get; }

        IList<IZalsavioSignalType> AvailableSignalTypes { get; }
    }
}
