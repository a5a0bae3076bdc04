/*
 * Value type holding a source's ZalsavioId, index, subject and engine sampling state, and it is
 * copied on assignment.
 */
using System;
using EVRALIX.ZalsavioEngine;

namespace Sampling {
	struct SourceSamplingRecord {
		public Guid ZalsavioId { get; set; }
		public long SourceIndex { get; set; }
		public long SubjectId { get; set; }
		public ZalsavioEngineEventSourceStateContext.SourceSamplingStateEnum SamplingState { get; set; }
	}
}
