/*
 * Holds the identity, number, name and description of one channel type as an XML-serializable
 * configuration object. A display string is built from those fields, and a validation check
 * reports when the name or the description is blank.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
	[Serializable]
	public class EDemChannelTypeInfo : ConfigBase<EDemChannelTypeInfo>
	{
		/// <summary>
		/// ctor
		/// </summary>
		public EDemChannelTypeInfo() { }

		public override string ToString()
		{
			// ChannelTypeId and ChannelNumber are written with no separator: id 5 and number 12
			// give "Ch: 512 ", then the name and description, with placeholders for either one
			// when it is blank.
			return string.Format("Ch: {0}{1} {2} {3}",
				ChannelTypeId,
				ChannelNumber,
				string.IsNullOrWhiteSpace(Name) ? "(w/o Name)" : Name,
				string.IsNullOrWhiteSpace(Description) ? "(w/o Description)" : Description);
		}

		#region DATA

		/// <summary>
		/// Key to all
		/// </summary>
		[Category("1 - Identity")]
		[Description("Channel Type Id")]
		[XmlAttribute]
		public uint ChannelTypeId
		{
			get { return _channelTypeId; }
			set { _channelTypeId = value; }
		}
		private uint _channelTypeId;


		[XmlAttribute]
		[Category("2 - Properties")]
		[Description("Channel Number")]
		public int ChannelNumber
		{
			get { return _channelNumber; }
			set { _channelNumber = value; }
		}
		private int _channelNumber;

		[Description("Channel Name")]
		[Category("2 - Properties")]
		[XmlAttribute]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
		private string _name = string.Empty;

		[Description("Channel Description")]
		[XmlAttribute]
		[Category("2 - Properties")]
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}
		private string _description = string.Empty;

		/// <summary>
		/// Returns an empty list when both texts are filled in. The two checks are independent, so
		/// a blank name and a blank description give two messages, each ending with ToString.
		/// </summary>
		public override IList<string> ValidateThisObject()
		{
			var result = new List<string>();
			if (string.IsNullOrWhiteSpace(Name))
			{
				result.Add("Channel type name must be populated: " + ToString());
			}
			if (string.IsNullOrWhiteSpace(Description))
			{
				result.Add("Channel type description must be populated: " + ToString());
			}
			return result;
		}
		#endregion

	}
}
