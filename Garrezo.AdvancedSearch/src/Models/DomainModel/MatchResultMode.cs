namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    /// <summary>
    /// System marks results as read from the database; User marks results changed by the user.
    /// </summary>
    public enum MatchResultMode
    {
        System, // system: from db
        User // user: updated by user
    }
}
