using System;

namespace Sampling {
	/// <summary>
	/// Pairs a source index with its ZalsavioId; as a struct it is copied on assignment.
	/// </summary>
	struct SourceRecord {
		public Guid ZalsavioId { get; set; }
		public long SourceIndex { get; set; }
	}

}
