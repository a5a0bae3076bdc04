/*
 * Keeps a per-channel buffer of waveform snapshots, created on first use with capacity argument
 * 10, and returns the first buffered snapshot whose time range covers a given instant.
 */
using System;
using System.Collections.Generic;



namespace App.Internal
	{
	class BlockIndex
		{
		readonly Dictionary<long, CircularBuffer<WaveformSnapshot>> cache =
			new Dictionary<long, CircularBuffer<WaveformSnapshot>>();


		public WaveformSnapshot AddBlock(long channelId, DateTime start, DateTime end, float[] data )
			{
			if (!cache.ContainsKey(channelId))
				cache[channelId] = new CircularBuffer<WaveformSnapshot>(10);


			WaveformSnapshot val = new WaveformSnapshot
				{
				Start = start,
				End = end,
				Data = data
				};
			cache[channelId].Enqueue( val );
			return val;
			}

		public WaveformSnapshot FindBlock(long channelId, DateTime timestamp)
			{
			if (!cache.ContainsKey(channelId))
				return null;

			foreach (WaveformSnapshot entry in cache[channelId])
				{
				// Ranges are half-open: a block from 10:00 to 10:05 matches 10:00 but not 10:05,
				// and an unknown channel or no match gives null.
				if (entry.Start <= timestamp && entry.End > timestamp)
					return entry;
				}
			return null;
			}

		public void Clear()
			{
			cache.Clear();
			}
		}
	}
