/*
 * Reads marks and per-channel settings from a review file, backed by a natively allocated
 * CReviewFile object that each instance owns. OpenFile records the review path and the raw-file
 * path, which is either given or extracted when null. Later queries fill two caches lazily: a
 * per-section channel dictionary, built by SetChannelInfoDictionary while
 * m_isDictionaryInitialized is zero, and the channel sample spans plus the elapsed-zero time, read
 * by ReadRawFileSettings. ReadMarks reads no data itself but returns a MarksEnumerable whose
 * enumerators read the file each time they are enumerated. Dispose frees the native object and
 * drops the sample-span cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garrezo.Objects;

internal partial class CReviewFileImpl : IReviewFileReader, IDisposable
{
	private string m_rawPathOverride;
	private unsafe CReviewFile* m_pReviewFile;
	private string m_rvwFilePath;
	private int m_isDictionaryInitialized;
	private int m_noteTextPos;
	private int m_eventPos;
	private int m_advSearchVersion;
	private DateTime m_ElapsedZero;
	private readonly Dictionary<int, ChannelMarksInfo> m_channelInfoDictionary;
	private readonly Dictionary<string, string> m_sectionTimestamps;
	private Dictionary<int, int> m_channelSampleSpans;

	public unsafe CReviewFileImpl()
	{
		m_channelInfoDictionary = new Dictionary<int, ChannelMarksInfo>();
		m_sectionTimestamps = new Dictionary<string, string>();
		// Allocates raw native memory, then runs hjj on it; if hjj throws, the finally block frees
		// the block, and a null allocation leaves m_pReviewFile null.
		CReviewFile* memory = (CReviewFile*)Module1.@new(88ul);
		bool constructed = false;
		CReviewFile* reviewFile;
		try
		{
			reviewFile = memory != null ? Module1.hjj(memory) : null;
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module1.delete((void*)memory, 88ul);
			}
		}
		m_pReviewFile = reviewFile;
		m_isDictionaryInitialized = 0;
		// MinValue marks the elapsed-zero time as not yet read; GetElapsedZeroTime tests for it.
		m_ElapsedZero = DateTime.MinValue;
	}

	private unsafe void ReleaseReviewFile()
	{
		CReviewFile* reviewFile = m_pReviewFile;
		if (reviewFile != null)
		{
			Module1.delete((void*)reviewFile, 88ul);
		}
		// Clearing the pointer makes repeated calls skip the delete; clearing the spans forces a
		// fresh ReadRawFileSettings on next use.
		m_pReviewFile = null;
		m_channelSampleSpans = null;
	}

	public virtual void OpenFile(string filepath, string rawPathOverride)
	{
		if (File.Exists(filepath))
		{
			m_rvwFilePath = filepath;
			// A null override makes ExtractRawFilePath supply the raw path; this runs after
			// m_rvwFilePath has been set.
			m_rawPathOverride = rawPathOverride == null ? ExtractRawFilePath() : rawPathOverride;
		}
		else
		{
			throw new Exception("Review file does not exist");
		}
	}

	public virtual void OpenFile(string filepath)
	{
		OpenFile(filepath, null);
	}

	public virtual string GetTimestamp(string sectionName)
	{
		string timestamp = null;
		// TryGetValue leaves timestamp null for an unknown section, so callers get null rather
		// than an exception.
		m_sectionTimestamps.TryGetValue(sectionName, out timestamp);
		return timestamp;
	}

	public virtual IEnumerable<long[]> ReadMarks(string sectionName, int channelIndex)
	{
		if (m_isDictionaryInitialized == 0)
		{
			SetChannelInfoDictionary(sectionName);
		}
		ChannelMarksInfo info = null;
		m_channelInfoDictionary.TryGetValue(channelIndex, out info);
		DateTime elapsedZero = GetElapsedZeroTime();
		long ticksPerSample = GetTicksPerSample(channelIndex);
		// Converts the elapsed-zero time from ticks to samples, e.g. 1,000,000,000 ticks at 10,000
		// ticks per sample gives an offset of 100,000 samples.
		long elapsedOffset = elapsedZero.Ticks / ticksPerSample;
		return new MarksEnumerable(m_rvwFilePath, sectionName, info.marksPos, elapsedOffset, channelIndex);
	}

	public virtual IEnumerable<int> GetChannelsInMarksSection(string sectionName)
	{
		if (m_isDictionaryInitialized == 0)
		{
			SetChannelInfoDictionary(sectionName);
		}
		return m_channelInfoDictionary.Keys;
	}

	public virtual int GetChannelAlgoCode(string sectionName, int channelIndex)
	{
		if (m_isDictionaryInitialized == 0)
		{
			SetChannelInfoDictionary(sectionName);
		}
		// The indexer throws KeyNotFoundException for a channel absent from the dictionary.
		return m_channelInfoDictionary[channelIndex].algoCode;
	}

	public virtual int GetChannelAlgoVersion(string sectionName, int channelIndex)
	{
		if (m_isDictionaryInitialized == 0)
		{
			SetChannelInfoDictionary(sectionName);
		}
		return m_channelInfoDictionary[channelIndex].algoMarksVersion;
	}

	public virtual bool DoesChannelExistInRaw(int channelIndex)
	{
		if (m_channelSampleSpans == null)
		{
			ReadRawFileSettings();
		}
		return m_channelSampleSpans.ContainsKey(channelIndex);
	}

	private int GetTicksPerSample(int channelIndex)
	{
		if (m_channelSampleSpans == null)
		{
			ReadRawFileSettings();
		}
		if (channelIndex == -1)
		{
			return -1;
		}
		return m_channelSampleSpans[channelIndex];
	}

	private DateTime GetElapsedZeroTime()
	{
		if (m_ElapsedZero == DateTime.MinValue)
		{
			ReadRawFileSettings();
		}
		return m_ElapsedZero;
	}

	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			ReleaseReviewFile();
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}

internal class ChannelMarksInfo
{
	public int algoCode, algoMarksVersion, marksPos, noteLocPos, bdmPos, matchSegPos;

	public ChannelMarksInfo(int code, int ver, int marks, int notesLoc, int bdms, int matchsegs)
	{
		algoCode = code;
		algoMarksVersion = ver;
		marksPos = marks;
		noteLocPos = notesLoc;
		bdmPos = bdms;
		matchSegPos = matchsegs;
	}
}

internal class MarksEnumerable : IEnumerable<long[]>
{
	public MarksEnumerable(string filepath, string sectionName, int marksPos, long elapsedOffset, int chanId)
	{
		_filepath = filepath;
		_sectionName = sectionName;
		_marksPos = marksPos;
		_elapsedOffset = elapsedOffset;
		_channelId = chanId;
	}

	public virtual IEnumerator<long[]> GetEnumerator()
	{
		return new MarksEnumerator(_filepath, _sectionName, _marksPos, _elapsedOffset, _channelId);
	}

	public virtual System.Collections.IEnumerator GetEnumeratorBase()
	{
		return this.GetEnumerator();
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return this.GetEnumeratorBase();
	}

	private string _filepath;
	private string _sectionName;
	private long _elapsedOffset;
	private int _marksPos;
	private int _channelId;
}
