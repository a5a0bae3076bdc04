/// <summary>
/// Handle root that the results methods in Module1 read as a 64-bit GCHandle value.
/// </summary>
unsafe struct ResultsDatabaseRoot
{
}
