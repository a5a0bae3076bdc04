/*
 * Event payload for sampling-manager notifications holding a timestamp, message, optional subject
 * and ZalsavioId, severity and event type. Every constructor ends in the six-argument one, which
 * sets each property, and only ZalsavioId can be changed afterwards.
 */
namespace Garrezo.SamplingManager
{
	using System;

	public class SamplingManagerEventArgs : EventArgs
	{
		/// <summary>
		/// Defaults to the current UTC time, a General event with no severity, an empty message and
		/// no subject or ZalsavioId.
		/// </summary>
		public SamplingManagerEventArgs() : this(DateTime.UtcNow, SamplingManagerEventType.General, SamplingManagerSeverity.None, string.Empty, null, null)
		{}
		/// <summary>
		/// Same as the full constructor with ZalsavioId left null, and subjectId may also be
		/// omitted.
		/// </summary>
		public SamplingManagerEventArgs(DateTime time, SamplingManagerEventType eventType, SamplingManagerSeverity severity, string message, long? subjectId = null)
			: this(time, eventType, severity, message, subjectId, null)
		{ }

		public SamplingManagerEventArgs(DateTime time, SamplingManagerEventType eventType, SamplingManagerSeverity severity, string message, long? subjectId, Guid? zalsavioId)
		{
			Time = time;
			Message = message;
			SubjectId = subjectId;
			Severity = severity;		
			EventAction = eventType;
			ZalsavioId = zalsavioId;
		}

		public DateTime Time { get; private set; }
		public long? SubjectId { get; private set; }
		public string Message { get; private set; }
		public SamplingManagerEventType EventAction { get; private set; }
		public SamplingManagerSeverity Severity { get; private set; }
		/// <summary>
		/// Unlike the other properties, this has a public setter, so callers can attach or change
		/// the ZalsavioId after construction.
		/// </summary>
		public Guid? ZalsavioId { get; set; }

		/// <summary>
		/// Interleaves label strings read from embedded resources with the values, shows Time in
		/// local time, and adds nothing for a null SubjectId.
		/// </summary>
		public override string ToString()
		{
			return string.Concat(new object[] {
				global::Sampling.EmbeddedResourceReader.ReadString(84), Time.ToLocalTime(),
				global::Sampling.EmbeddedResourceReader.ReadString(97), Message,
				global::Sampling.EmbeddedResourceReader.ReadString(118), SubjectId,
				global::Sampling.EmbeddedResourceReader.ReadString(143), Severity,
				global::Sampling.EmbeddedResourceReader.ReadString(166), EventAction });
		}

	}
}
