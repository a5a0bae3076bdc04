/*
 * Object model for XML history clearing codes. The root holds repeated ErrorCodeSet elements, each
 * with a code attribute and a list of matching codes. It also holds one SeedCodes element that
 * wraps repeated SeedCodeSet entries, each a Seed with a code and optional source and aux ids.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace EVRALIX.ZalsavioEngine
{
	[XmlRoot("HistoryClearingCodes")]
	public class HistoryClearingCodes
	{
		[XmlElement("ErrorCodeSet")]
		public List<ErrorCodeSet> ErrorCodeSets = new List<ErrorCodeSet>();

		private SeedCodeSet _seedCodeSet;
		[XmlElement("SeedCodes")]
		public SeedCodeSet SeedCodes
		{
			get { return _seedCodeSet; }
			set { _seedCodeSet = value; }
		}
	}

	public class SeedCodeSet
	{
		/// <summary>
		/// Each Seed is written as a SeedCodeSet element directly inside SeedCodes, with no further
		/// wrapper.
		/// </summary>
		[XmlElement("SeedCodeSet")]
		public List<Seed> Seeds = new List<Seed>();
	}

	public class Seed
	{
		private int _code;

		public Seed() { }

		[XmlElement("Code")]
		public int Code
		{
			get { return _code; }
			set { _code = value; }
		}

		[XmlElement("SourceId")]
		public string SourceIdString
		{
			get
			{
				// Only this string form reaches the XML, and a missing id is written as "0".
				return !SourceId.HasValue ? "0" : SourceId.Value.ToString(CultureInfo.InvariantCulture);
			}
			set
			{
				// Empty, "0" and "-1" all read as no id, so a "-1" in the input is written back
				// out as "0".
				if (string.IsNullOrEmpty(value) || value == "0" || value == "-1")
					this.SourceId = null;
				else
					this.SourceId = long.Parse(value);
			}
		}

		private long? _sourceId;
		[XmlIgnore]
		public long? SourceId
		{
			get { return _sourceId; }
			set { _sourceId = value; }
		}

		[XmlElement("AuxId")]
		public string AuxIdString
		{
			get
			{
				// Same mapping as SourceIdString: a missing aux id is written as "0".
				return !AuxId.HasValue ? "0" : AuxId.Value.ToString(CultureInfo.InvariantCulture);
			}
			set
            {
				if (string.IsNullOrEmpty(value) || value == "0" || value == "-1")
					this.AuxId = null;
				else
					this.AuxId = long.Parse(value);
			}
		}

		private long? _auxId;
		[XmlIgnore]
		public long? AuxId
		{
			get { return _auxId; }
			set { _auxId = value; }
		}
	}

	public class ErrorCodeSet
	{
		private int _code;

		[XmlAttribute("Code")]
		public int Code
		{
			get { return _code; }
			set { _code = value; }
		}

		[XmlElement("MatchingCode")]
		public List<int> MatchingCodes = new List<int>();
	}
}
