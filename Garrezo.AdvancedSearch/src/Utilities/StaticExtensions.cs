namespace Garrezo.AdvancedSearch.Utilities
{
    /// <summary>
    /// Shared constants of the results store.
    /// </summary>
    public static class StaticExtensions
    {
        /// <summary>
        /// Nanoseconds in one day; ranges of results are rejected in slices of at most this length.
        /// </summary>
        public const long NsPerDay = 24L * 60 * 60 * 1000000000;
    }
}
