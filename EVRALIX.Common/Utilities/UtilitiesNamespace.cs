namespace EVRALIX.Common.Utilities
{
    /// <summary>
    /// Callers name this namespace (using EVRALIX.Common.Utilities) but use none of its types; this keeps the
    /// namespace in the assembly so their using directive resolves.
    /// </summary>
    internal static class UtilitiesNamespaceMarker
    {
    }
}
