using Garrezo.Objects;

/// <summary>
/// Implements IArtData with no members of its own.
/// </summary>
internal class CArtDataImpl : IArtData
{
	public CArtDataImpl()
	{
	}
}
