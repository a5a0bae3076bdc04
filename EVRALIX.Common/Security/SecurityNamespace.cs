namespace EVRALIX.Common.Security
{
    /// <summary>
    /// Callers name this namespace (using EVRALIX.Common.Security) but use none of its types; this keeps the
    /// namespace in the assembly so their using directive resolves.
    /// </summary>
    internal static class SecurityNamespaceMarker
    {
    }
}
