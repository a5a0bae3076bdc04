namespace EVRALIX.Common.Interfaces
{
    /// <summary>
    /// Callers name this namespace (using EVRALIX.Common.Interfaces) but use none of its types; this keeps the
    /// namespace in the assembly so their using directive resolves.
    /// </summary>
    internal static class InterfacesNamespaceMarker
    {
    }
}
