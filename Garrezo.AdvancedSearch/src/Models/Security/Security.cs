/*
 * Decides whether a controlled feature is permitted by ANDing one of three stored permission words
 * with the mask the injected review object returns for that feature. The words start at zero, so
 * every feature reads as denied until Update loads them. Any exception is logged as fatal and
 * rethrown.
 */
using System;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.Logger;

namespace Garrezo.AdvancedSearch.Models.Security
{
    class Security : ISecurity
    {
        /// <summary>
        /// Separate bit sets; which one is tested depends on the feature's group in the switch
        /// below.
        /// </summary>
        long _permittedFeatures1;
        long _permittedFeatures2;
        long _permittedFeatures3;

        readonly IGarrezoReview _garrezoReview;

        public Security(IGarrezoReview garrezoReview)
        {
            _garrezoReview = garrezoReview;
        }
        /// <summary>
        /// Replaces all three words together, without checking them.
        /// </summary>
        public void Update(long permittedFeatures1, long permittedFeatures2, long permittedFeatures3)
        {
            _permittedFeatures1 = permittedFeatures1;
            _permittedFeatures2 = permittedFeatures2;
            _permittedFeatures3 = permittedFeatures3;
        }

        public bool IsFeaturePermitted(EControlledFeatures feature)
        {
            try
            {
                switch (feature)
                {
                    case EControlledFeatures.EAdvSearchReportEditing:
                        // Convert.ToBoolean on a long is true for any nonzero result, so one
                        // shared bit is enough: word 6 and mask 4 give 4, which means permitted.
                        return (Convert.ToBoolean(_permittedFeatures3 & _garrezoReview.GetFeatureMask(feature)));
                    case EControlledFeatures.EAdvSearchResultRejection:
                        return (Convert.ToBoolean(_permittedFeatures3 & _garrezoReview.GetFeatureMask(feature)));
                    case EControlledFeatures.EAdvSearchSearchAssociation:
                        return (Convert.ToBoolean(_permittedFeatures3 & _garrezoReview.GetFeatureMask(feature)));
                    case EControlledFeatures.EAdvSearchSearchDefinition:
                        return (Convert.ToBoolean(_permittedFeatures3 & _garrezoReview.GetFeatureMask(feature)));

                    case EControlledFeatures.EOverwriteDerivedFiles:
                        return (Convert.ToBoolean(_permittedFeatures1 & _garrezoReview.GetFeatureMask(feature)));
                    case EControlledFeatures.EReviewDeleteMarks:
                        return (Convert.ToBoolean(_permittedFeatures2 & _garrezoReview.GetFeatureMask(feature)));
                    case EControlledFeatures.EReviewAddBadDataMarks:
                        return (Convert.ToBoolean(_permittedFeatures2 & _garrezoReview.GetFeatureMask(feature)));
                    // Features not listed are denied without asking for their mask.
                    default:
                        return (false);
                }
            }
            catch (Exception e)
            {
                GarrezoLogger.Fatal(e.ToString());
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }
    }
}
