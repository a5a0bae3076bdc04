using Garrezo.Objects;

/// <summary>
/// Supplies derived parameters through the factory interface.
/// </summary>
internal class DerivedParameterFactory : IDerivedParameterFactory
{
}
