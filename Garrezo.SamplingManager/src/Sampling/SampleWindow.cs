/*
 * Mutable record of one sample window's times, per-channel samples keyed by Guid, and pending IDs.
 */
using System;
using System.Collections.Generic;

namespace Sampling
{
	internal class SampleWindow
	{
		public long Offset;
		public DateTime StartTime;
		public DateTime EndTime;
		public DateTime FirstSampleTime;
		public DateTime LastSampleTime;
		/// <summary>
		/// Left null until assigned, whereas PendingIds starts as an empty list.
		/// </summary>
		public Dictionary<Guid, IList<long>> ChannelSamples;
		public List<long> PendingIds = new List<long>();
	}
}
