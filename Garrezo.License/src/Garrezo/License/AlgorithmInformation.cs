/*
 * Holds an algorithm's name, version and description as a value type with field-by-field equality.
 * LicenseFile fills one per algorithm record it reads from a decrypted license.
 */
using System;

namespace Garrezo.License
{
	public struct AlgorithmInformation : IEquatable<AlgorithmInformation>
	{
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		public string Version
		{
			get
			{
				return this.version;
			}
			set
			{
				this.version = value;
			}
		}

		public string Description
		{
			get
			{
				return this.description;
			}
			set
			{
				this.description = value;
			}
		}

		public override int GetHashCode()
		{
			// Because + binds tighter than ^, this is (name length + version length) XOR
			// description length. Lengths 3, 4 and 5 give 7 ^ 5 = 2. A null field throws
			// NullReferenceException.
			return this.name.Length + this.version.Length ^ this.description.Length;
		}

		public override bool Equals(object obj)
		{
			return obj is AlgorithmInformation && this.Equals((AlgorithmInformation)obj);
		}

		public bool Equals(AlgorithmInformation other)
		{
			// All three fields must match by ordinal, case-sensitive string comparison.
			return !(this.name != other.name) && (!(this.version != other.version) && !(this.description != other.description));
		}

		public static bool operator ==(AlgorithmInformation a1, AlgorithmInformation a2)
		{
			return a1.Equals(a2);
		}

		public static bool operator !=(AlgorithmInformation a1, AlgorithmInformation a2)
		{
			return !a1.Equals(a2);
		}

		private string name;

		private string version;

		private string description;
	}
}
