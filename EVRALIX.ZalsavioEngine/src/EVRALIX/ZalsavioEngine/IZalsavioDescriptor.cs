/*
 * Identifies one Zalsavio by a Guid id and a name.
 */
using System;

namespace EVRALIX.ZalsavioEngine
{
	public interface IZalsavioDescriptor
	{
		Guid ZalsavioId { get; }
		string ZalsavioName { get; }
	}
}
