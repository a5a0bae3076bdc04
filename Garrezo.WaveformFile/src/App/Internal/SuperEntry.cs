/*
 * Mutable record of one channel's time span and its block-list address, which WaveformIndex
 * collects and passes on at Reset.
 */
#region Using directives

using System;

#endregion

namespace App.Internal
	{
	class SuperEntry
		{
		#region private fields

		long channelId;
		DateTime start;
		DateTime end;
		/// <summary>
		/// Holds the BlockListLocation of the first block seen for the channel.
		/// </summary>
		long address;
		#endregion //fields

		#region properties

		public long ChannelId
			{
			get { return channelId; }
			set { channelId = value; }
			}

		public DateTime Start
			{
			get { return start; }
			set { start = value; }
			}

		public DateTime End
			{
			get { return end; }
			set { end = value; }
			}

		public long Address
			{
			get { return address; }
			set { address = value; }
			}

		#endregion //properties
		}
	}
