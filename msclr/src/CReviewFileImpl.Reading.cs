using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Garrezo.Objects;

/// <summary>
/// The reading half of the review-file reader. A review file starts with text in sections (up to
/// the first NUL byte); the marks of each channel follow as binary blocks at the byte positions the
/// text names:
/// <code>
/// [Review]
/// RawFile=path of the raw file        RawFileHash=hex        Protocol=base64
/// MarkSections=name,name...
/// [name]
/// Timestamp=...                       Channels=0,1
/// Channel0=algoCode,algoVersion,marksPos,notesPos,bdmPos,matchSegPos
/// Event0=subjectId,index,ticks,name   Bdm0=channelId,startTicks,endTicks   Note0=channelId,ticks,text
/// </code>
/// A marks block is an int32 count of marks per cycle, an int32 count of cycles, then each cycle's
/// marks as int32 sample numbers counted from the raw file's elapsed zero. The raw file's text holds
/// [Raw] ElapsedZero=ticks and SampleSpan{channel}=ticks per sample.
/// </summary>
internal partial class CReviewFileImpl
{
	private Dictionary<string, Dictionary<string, string>> m_sections;

	private static Dictionary<string, Dictionary<string, string>> ReadSections(string path)
	{
		byte[] bytes = File.ReadAllBytes(path);
		int end = Array.IndexOf(bytes, (byte)0);
		string text = Encoding.UTF8.GetString(bytes, 0, end < 0 ? bytes.Length : end);
		Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, string> current = null;
		foreach (string rawLine in text.Split('\n'))
		{
			string line = rawLine.Trim();
			if (line.StartsWith("[") && line.EndsWith("]"))
			{
				current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				sections[line.Substring(1, line.Length - 2)] = current;
			}
			else if (current != null && line.IndexOf('=') > 0)
			{
				int eq = line.IndexOf('=');
				current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
			}
		}
		return sections;
	}

	private Dictionary<string, string> Section(string sectionName)
	{
		if (m_sections == null)
		{
			m_sections = ReadSections(m_rvwFilePath);
			foreach (string name in GetMarkSections())
			{
				string timestamp;
				if (m_sections.ContainsKey(name) && m_sections[name].TryGetValue("Timestamp", out timestamp))
				{
					m_sectionTimestamps[name] = timestamp;
				}
			}
		}
		Dictionary<string, string> section;
		return m_sections.TryGetValue(sectionName, out section) ? section : new Dictionary<string, string>();
	}

	private string Value(string sectionName, string key)
	{
		string value;
		return Section(sectionName).TryGetValue(key, out value) ? value : null;
	}

	private IEnumerable<string[]> Entries(string sectionName, string prefix, int fields)
	{
		for (int i = 0; ; i++)
		{
			string value = Value(sectionName, prefix + i);
			if (value == null)
			{
				yield break;
			}
			yield return value.Split(new[] { ',' }, fields);
		}
	}

	public virtual string ExtractRawFilePath()
	{
		return Value("Review", "RawFile");
	}

	public virtual byte[] ExtractRawFileHash()
	{
		string hex = Value("Review", "RawFileHash") ?? string.Empty;
		byte[] hash = new byte[hex.Length / 2];
		for (int i = 0; i < hash.Length; i++)
		{
			hash[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber);
		}
		return hash;
	}

	public virtual byte[] CalculateRawFileHash(string filePath)
	{
		using (MD5 md5 = MD5.Create())
		using (FileStream stream = File.OpenRead(filePath))
		{
			return md5.ComputeHash(stream);
		}
	}

	public virtual void ExtractProtocolToFile(string extractPath)
	{
		File.WriteAllBytes(extractPath, Convert.FromBase64String(Value("Review", "Protocol") ?? string.Empty));
	}

	public virtual IEnumerable<string> GetMarkSections()
	{
		string names = Value("Review", "MarkSections");
		return string.IsNullOrEmpty(names) ? new List<string>() : names.Split(',').Select(n => n.Trim()).ToList();
	}

	/// <summary>The section with the latest timestamp, or null when the file has none.</summary>
	public virtual string GetLatestMarkSection()
	{
		string latest = null;
		DateTime latestTime = DateTime.MinValue;
		foreach (string name in GetMarkSections())
		{
			DateTime time;
			if (DateTime.TryParse(GetTimestamp(name), CultureInfo.InvariantCulture, DateTimeStyles.None, out time) && (latest == null || time > latestTime))
			{
				latest = name;
				latestTime = time;
			}
		}
		return latest;
	}

	public virtual IEnumerable<MarksEvent> ReadEvents(string sectionName)
	{
		return Entries(sectionName, "Event", 4).Select(f => new MarksEvent(long.Parse(f[0]), int.Parse(f[1]), f[3], new DateTime(long.Parse(f[2])))).ToList();
	}

	public virtual IEnumerable<MarksBdm> ReadBadDataMarks(string sectionName)
	{
		return Entries(sectionName, "Bdm", 3).Select(f => new MarksBdm(long.Parse(f[0]), new DateTime(long.Parse(f[1])), new DateTime(long.Parse(f[2])))).ToList();
	}

	public virtual IEnumerable<MarksNote> ReadNotes(string sectionName)
	{
		return Entries(sectionName, "Note", 3).Select(f => new MarksNote(long.Parse(f[0]), new DateTime(long.Parse(f[1])), f[2], false, false, string.Empty, string.Empty)).ToList();
	}

	/// <summary>Reads the channels of one marks section; the dictionary is filled once.</summary>
	private void SetChannelInfoDictionary(string sectionName)
	{
		string channels = Value(sectionName, "Channels") ?? string.Empty;
		foreach (string channel in channels.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
		{
			int index = int.Parse(channel.Trim());
			int[] f = Value(sectionName, "Channel" + index).Split(',').Select(int.Parse).ToArray();
			m_channelInfoDictionary[index] = new ChannelMarksInfo(f[0], f[1], f[2], f[3], f[4], f[5]);
		}
		m_isDictionaryInitialized = 1;
	}

	/// <summary>Reads the elapsed zero and the sample span of each channel from the raw file.</summary>
	private void ReadRawFileSettings()
	{
		Dictionary<string, string> raw;
		if (!ReadSections(m_rawPathOverride).TryGetValue("Raw", out raw))
		{
			raw = new Dictionary<string, string>();
		}
		m_channelSampleSpans = new Dictionary<int, int>();
		foreach (KeyValuePair<string, string> item in raw)
		{
			if (item.Key.StartsWith("SampleSpan", StringComparison.OrdinalIgnoreCase))
			{
				m_channelSampleSpans[int.Parse(item.Key.Substring("SampleSpan".Length))] = int.Parse(item.Value);
			}
		}
		string zero;
		m_ElapsedZero = raw.TryGetValue("ElapsedZero", out zero) ? new DateTime(long.Parse(zero)) : DateTime.MinValue;
	}
}

internal partial class MarksEnumerator
{
	private FileStream _stream;
	private BinaryReader _reader;
	private long[] _current;

	public virtual long[] Current
	{
		get { return _current; }
	}

	/// <summary>
	/// Reads the next cycle of marks; the block header is read on the first call. Marks are turned
	/// into sample numbers of the raw file by adding the elapsed offset.
	/// </summary>
	public virtual bool MoveNext()
	{
		if (FirstTimeThrough != 0)
		{
			FirstTimeThrough = 0;
			_stream = new FileStream(_filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			_reader = new BinaryReader(_stream);
			_stream.Seek(_marksPos, SeekOrigin.Begin);
			_marksPerCycle = _reader.ReadInt32();
			_numCycles = _reader.ReadInt32();
			_currentCycle = 0;
			_numCalcMarks = 0;
		}
		if (_currentCycle >= _numCycles)
		{
			return false;
		}
		_current = new long[_marksPerCycle];
		for (int i = 0; i < _marksPerCycle; i++)
		{
			_current[i] = _reader.ReadInt32() + _elapsedOffset;
		}
		_currentCycle++;
		return true;
	}

	private void ReleaseResources()
	{
		if (_reader != null)
		{
			_reader.Close();
			_reader = null;
			_stream = null;
		}
	}
}
