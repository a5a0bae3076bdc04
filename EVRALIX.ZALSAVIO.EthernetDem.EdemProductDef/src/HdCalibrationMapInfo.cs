/*
 * Holds one calibration mapping entry: channel, data and conversion-array indexes, plus buffer
 * offset, length, sample offset, reference value, offset, scale and a default unit type. It has no
 * logic of its own. Every property is a plain get/set written as an XML attribute, and ToString
 * shows only DataIndex and BufferOffset.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
	[Serializable]
	public class HdCalibrationMapInfo : EVRALIX.Common.ConfigBase<HdCalibrationMapInfo>
	{
		/// <summary>
		/// The UInt32 fields accept only non-negative whole numbers from XML; an attribute such as
		/// "-1" makes deserialization fail.
		/// </summary>
		private UInt32 _bufferOffset;

		private UInt32 _length;

		private UInt32 _channelIndex;

		private UInt32 _dataIndex;

		private float _sampleOffset;

		private UInt32 _xtcConvArrayIndex;

		private float _refValue;

		private UInt32 _offset;

		private float _scale;

		/// <summary>
		/// Left at the enum's zero value when the attribute is absent, just as every other field
		/// here defaults to zero.
		/// </summary>
		private UnitType _defaultUnitType;

		#region Constructors

		public HdCalibrationMapInfo()
		{
		}

		#endregion Constructors

		/// <summary>
		/// Produces, for example, " DataIndex 3, BufferOffSet 16 ", keeping the leading and
		/// trailing spaces and that spelling.
		/// </summary>
		public override string ToString()
		{
			return string.Format(@" DataIndex {0}, BufferOffSet {1} ", DataIndex, BufferOffset);
		}


		#region Identity Properties


		[XmlAttribute]
		[CategoryAttribute("1 - Identity"), DescriptionAttribute("ChannelIndex in the Implant")]
		public UInt32 ChannelIndex
		{
			get { return _channelIndex; }
			set { _channelIndex = value; }
		}

		[XmlAttribute]
		[CategoryAttribute("1 - Identity"), DescriptionAttribute("DataIndex in the Implant")]
		public UInt32 DataIndex
		{
			get { return _dataIndex; }
			set { _dataIndex = value; }
		}

		[XmlAttribute]
		[CategoryAttribute("1 - Identity"), DescriptionAttribute("XtcConvArrayIndex")]
		public UInt32 XtcConvArrayIndex
		{
			get { return _xtcConvArrayIndex; }
			set { _xtcConvArrayIndex = value; }
		}

		#endregion Identity Properties

		#region Calibration Properties

		[XmlAttribute]
		[CategoryAttribute("2 - Properties"), DescriptionAttribute("BufferOffset")]
		public UInt32 BufferOffset
		{
			get { return _bufferOffset; }
			set { _bufferOffset = value; }
		}

		[XmlAttribute]
		[CategoryAttribute("2 - Properties"), DescriptionAttribute("Length ")]
		public UInt32 Length
		{
			get { return _length; }
			set { _length = value; }
		}

		[XmlAttribute]
		[CategoryAttribute("2 - Properties"), DescriptionAttribute("SampleOffset")]
		public float SampleOffset
		{
			get { return _sampleOffset; }
			set { _sampleOffset = value; }
		}

		[XmlAttribute]
		[CategoryAttribute("2 - Properties"), DescriptionAttribute("RefValue")]
		public float RefValue
		{
			get { return _refValue; }
			set { _refValue = value; }
		}

		[XmlAttribute]
		[CategoryAttribute("2 - Properties"), DescriptionAttribute("Offset")]
		public UInt32 Offset
		{
			get { return _offset; }
			set { _offset = value; }
		}

		[XmlAttribute]
		[CategoryAttribute("2 - Properties"), DescriptionAttribute("Scale")]
		public float Scale
		{
			get { return _scale; }
			set { _scale = value; }
		}

		[XmlAttribute]
		[CategoryAttribute("2 - Properties"), DescriptionAttribute("Default XTC Unit Type")]
		public UnitType DefaultUnitType
		{
			get { return _defaultUnitType; }
			set { _defaultUnitType = value; }
		}

		#endregion Calibration Properties

	}

}
