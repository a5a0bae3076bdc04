/// <summary>
/// Holds, in handle, the GCHandle value that locates a GarrezoDatabase object.
/// </summary>
unsafe struct GarrezoDatabaseRoot
{
	public long handle;
}
