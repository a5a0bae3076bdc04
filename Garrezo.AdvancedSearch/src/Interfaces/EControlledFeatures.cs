namespace Garrezo.AdvancedSearch.Interfaces
{
    /// <summary>
    /// Features whose use is controlled by smart card permissions
    /// </summary>
    public enum EControlledFeatures
    {
        /// <summary>
        /// Each value selects which feature mask GetFeatureMask returns.
        /// </summary>
        EOverwriteDerivedFiles = 0,
        EReviewDeleteMarks = 1,
        EReviewAddBadDataMarks = 2,
        EAdvSearchSearchDefinition = 3,
        EAdvSearchSearchAssociation = 4,
        EAdvSearchResultRejection = 5,
        EAdvSearchReportEditing = 6
    }
}
