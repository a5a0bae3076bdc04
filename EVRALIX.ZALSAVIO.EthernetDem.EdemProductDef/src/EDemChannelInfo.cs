/*
 * Describes one Ethernet DEM channel as an XML-serializable configuration object. Scalar settings
 * are stored as XML attributes with property-grid descriptions and categories. The signal families
 * and the cal-float mapping overrides are held in collections exposed through get-only properties.
 * The constructor and Clone both go through CtorInit so that each instance owns its own family
 * collection, and Clone also rebuilds the overrides collection before copying entries across.
 * IsFamily and ToString only read the stored state.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using EVRALIX.Common;
using System.Linq;
using EVRALIX.Common.Zalsavio;
using EVRALIX.Common.SafeCollections;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
	[Serializable]
	public class EDemChannelInfo : ConfigBase<EDemChannelInfo>
	{
		public EDemChannelInfo()
		{
			CtorInit();
		}

		/// <summary>
		/// Creates a new family collection and registers it through CollectionInit; both the
		/// constructor and Clone call it, so the field is set up the same way on either path.
		/// </summary>
		private void CtorInit()
		{
			_channelFamilies = new ObservableCollection<SignalFamily>();
			CollectionInit(_channelFamilies);
		}

		/// <summary>
		/// Starts from base.Clone, then gives both collection fields new collections and re-adds
		/// the source's elements, so adding or removing items on the clone leaves the source's
		/// lists unchanged. The elements are added as they are, without calling Clone on them.
		/// </summary>
		public override object Clone()
		{
			var result = (EDemChannelInfo)base.Clone();
			// Without this the clone's family field would still hold whatever base.Clone left
			// there, not a collection of its own.
			result.CtorInit();
			foreach (var channelFamily in _channelFamilies)
			{
				result.EDemChannelFamilies.Add(channelFamily);
			}
			// The overrides field is set by a field initializer rather than by CtorInit, so it is
			// replaced here separately, with the same name and flag the initializer uses.
			result._calFloatMappingOverrides =
				new SafeObservableCollection<EdemCalFloatsMappingInfo>("Channel cal floats overrides", true);
			foreach (var mappingOverride in _calFloatMappingOverrides)
			{
				result._calFloatMappingOverrides.Add(mappingOverride);
			}
			return result;
		}


		/// <summary>
		/// Return true if "family" is in the list
		/// </summary>
		public bool IsFamily(SignalFamily family)
		{
			// Compares with the == operator of SignalFamily; an empty family list gives false.
			return EDemChannelFamilies.Any(f => f == family);
		}

		public override string ToString()
		{
			// Example: index 3 with a blank or whitespace-only description gives "Ch:3 (w/o
			// description)".
			return string.Format("Ch:{0} {1}", ChannelIndex,
				string.IsNullOrWhiteSpace(Description) ? "(w/o description)" : Description);
		}

		#region DATA PROPERTIES

		[Description("Channel Index")]
		[Category("2 - Properties")]
		[XmlAttribute]
		public uint ChannelIndex
		{
			get { return _channelIndex; }
			set { _channelIndex = value; }
		}
		private uint _channelIndex;


		/// <summary>
		/// Channel Type
		/// </summary>
		[XmlAttribute]
		[Description("Channel Type")]
		[Category("2 - Properties")]
		public uint ChannelType
		{
			get { return _channelType; }
			set { _channelType = value; }
		}
		private uint _channelType;


		[Description("Channel Description")]
		[XmlAttribute]
		[Category("2 - Properties")]
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}
		private string _description = string.Empty;

		[XmlAttribute]
		[Description("Set 'True' if the channel is implemented")]
		[Category("2 - Properties")]
		public bool IsImplemented
		{
			get { return _isImplemented; }
			set { _isImplemented = value; }
		}
		/// <summary>
		/// New channels count as implemented unless this is changed, while EnableChannel starts as
		/// false.
		/// </summary>
		private bool _isImplemented = true;


		[XmlAttribute]
		[Description("Set 'True' if the channel is enabled")]
		[Category("2 - Properties")]
		public bool EnableChannel
		{
			get { return _enableChannel; }
			set { _enableChannel = value; }
		}
		private bool _enableChannel;

		/// <summary>
		/// Stored as a short, so the largest rate it can hold is 32767 Hz.
		/// </summary>
		[Description("Sample rate in HZ")]
		[Category("2 - Properties")]
		[XmlAttribute]
		public short SampleRate
		{
			get { return _sampRate; }
			set { _sampRate = value; }
		}
		private short _sampRate;

		
		[XmlAttribute]
		[Category("2 - Properties")]
		[Description("Filter cutoff")]
		public ushort FilterCutoff
		{
			get { return _filterCutoff; }
			set { _filterCutoff = value; }
		}
		private ushort _filterCutoff;

		/// <summary>
		/// Get-only and without XmlAttribute: the collection instance comes from CtorInit, and
		/// callers change its contents rather than replace it.
		/// </summary>
		[Category("2 - Properties")]
		[Description("Edit the collection")]
		public ObservableCollection<SignalFamily> EDemChannelFamilies
		{
			get { return _channelFamilies; }
		}
		private ObservableCollection<SignalFamily> _channelFamilies;
		
		[Description("Mean disposition")]
		[XmlAttribute]
		[Category("2 - Properties")]
		public MeanMethodEnum MeanDisposition
		{
			get { return _meanDisposition; }
			set { _meanDisposition = value; }
		}
		private MeanMethodEnum _meanDisposition;

		[Category("2 - Properties")]
		[XmlAttribute]
		[Description("Filter shift")]
		public float FilterShift
		{
			get { return _filterShift; }
			set { _filterShift = value; }
		}
		private float _filterShift;


		[XmlAttribute]
		[Description("SignalType default guid")]
		[Category("1 - Properties")]
		public Guid SignalTypeIdDefault
		{
			get { return _signalTypeIdDefault; }
			set { _signalTypeIdDefault = value; }
		}
		private Guid _signalTypeIdDefault;

		/// <summary>
		/// Channel overrides.
		/// </summary>
		public SafeObservableCollection<EdemCalFloatsMappingInfo> CalFloatMappingOverrides
		{
			get { return _calFloatMappingOverrides; }
		}
		/// <summary>
		/// Initialized here for new instances; Clone replaces it with a collection of its own.
		/// </summary>
		private SafeObservableCollection<EdemCalFloatsMappingInfo> _calFloatMappingOverrides =
				new SafeObservableCollection<EdemCalFloatsMappingInfo>("Channel cal floats overrides", true);

		#endregion
	}
}
