using System;
using App.Internal;

namespace Garrezo.WaveformFile
{
	/// <summary>
	///	A buffer of wave sample segments.
	/// </summary>
	public class DataSegmentBuffer
	{
		#region Private Member Variables

		private long				_channelId;
		private readonly CircularBuffer<BlockEntryInfo>	_segments = new CircularBuffer<BlockEntryInfo>(1000);

		#endregion
		#region Constructors

		#endregion
		#region Public Method

		public void AddSegmentInfo(BlockEntryInfo info)
		{
			_segments.Enqueue(info);
		}

		#endregion
		#region Public Properties

		/// <summary>
		/// The database id of the channel whose wave samples are in 
		/// the buffer.
		/// </summary>
		public long ChannelId
		{
			get { return _channelId; }
			set { _channelId = value; }
		}

		#endregion

		/// <summary>
		/// Returns the buffer entry for the given time, or null
		/// if no such entry was found.
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public BlockEntryInfo GetBlockEntryForTime(DateTime time)
		{
			// Entries are checked in the buffer's enumeration order, and the first one covering
			// the time wins when segments overlap.
			foreach(BlockEntryInfo entry in _segments)
			{
				if(time >= entry.BufferStartTime)
				{
					// The start time is inclusive but the end time is exclusive, so a time equal
					// to BufferEndTime falls through to the next entry.
					switch(time.CompareTo(entry.BufferEndTime))
					{
						case -1:
							// The time is in range, so return the enty.
							return entry;
					}
				}
			}
			// Also reached when the buffer is empty.
			return null;
		}
	}
}
