/*
 * Stores three long permitted-feature values through Update and answers whether a given
 * EControlledFeatures member is permitted.
 */
using Garrezo.AdvancedSearch.Interfaces;

namespace Garrezo.AdvancedSearch.Models.Security
{
    public interface ISecurity
    {
        void Update(long permittedFeatures1, long permittedFeatures2, long permittedFeatures3);

        bool IsFeaturePermitted(EControlledFeatures feature);
    }
}
