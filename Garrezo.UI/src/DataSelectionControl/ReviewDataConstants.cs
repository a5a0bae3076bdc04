/*
 * Holds one shared constant: the review-data time limit, five minutes.
 */
namespace Garrezo.UI.DataSelectionControl
{
    internal static class ReviewDataConstants
    {
        public const int ReviewDataLimitationTimeInMinutes = 5;
    }
}
