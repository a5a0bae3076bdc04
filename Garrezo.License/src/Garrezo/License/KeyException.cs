/*
 * An exception type for key errors; the parameterless constructor takes its message from the
 * embedded string table.
 */
using System;
using System.Runtime.Serialization;
using EmbeddedResources;

namespace Garrezo.License
{
	[Serializable]
	public class KeyException : Exception
	{
		public KeyException() : base(StringTable.ReadString(1996))
		{
		}

		public KeyException(string message) : base(message)
		{
		}

		public KeyException(string message, Exception ex) : base(message, ex)
		{
		}

		protected KeyException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
