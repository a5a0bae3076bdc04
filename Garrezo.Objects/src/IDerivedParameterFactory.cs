/*
 * Creates derived parameters for an algorithm id and synchronizes a caller's derived parameter
 * list and precision characters with that algorithm.
 */
using System.Collections.Generic;

namespace Garrezo.Objects
{
    public interface IDerivedParameterFactory
    {
        IList<DerivedParameter> CreateDerivedParameters(int algorithmId);

        void SyncDerivedParameters(int algorithmId, List<DerivedParameter> derivedParameters);
        void SyncPrecisions(int algorithmId, List<char> precisions);
    }
}
