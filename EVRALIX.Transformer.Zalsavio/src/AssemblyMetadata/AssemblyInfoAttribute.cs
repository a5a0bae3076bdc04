/*
 * Attribute whose constructor accepts a string and stores nothing.
 */
using System;

namespace AssemblyMetadata
{
	internal class AssemblyInfoAttribute: Attribute
	{
		public AssemblyInfoAttribute(string str)
		{
		}
	}
}
