/*
 * Holds the settings of one soft channel, which is owned by an implant's SoftChannels collection
 * and reaches that implant through Parent. It implements IConfigChannel, so ConfigImplant can mix
 * soft channels with hardware channels in its combined views and filter them on EnableChannel.
 * Validation rejects an empty value for any property name before Description gets its length and
 * character checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
	/// <summary>
	/// SoftChannel configuration object
	/// </summary>
	[Serializable]
	public class ConfigSoftChannel : EVRALIX.Common.ConfigBase<ConfigSoftChannel>, IConfigChannel, EVRALIX.Common.IValidateConfigItem
	{
		private Boolean _enableChannel;
		/// <summary>
		/// Readonly and set only in the constructor, so every soft channel reports a user sample
		/// rate of 1.
		/// </summary>
		private readonly Int16 _sampRateUser; 
		private float _rangeLower;
		private float _rangeUpper;
		private String _description;
		private SoftChannelSources _softChannelSource;
		private Guid _signalTypeId;

		public const int FirstUserChannel = 0x0100;
		public const int FirstDeveloperChannel = 0x0400;


		/// <summary>
        /// Constructor
        /// </summary>
		public ConfigSoftChannel()
		{
			_sampRateUser = 1;
		}

		/// <summary>
		/// Copies the editable settings onto another channel; SoftChannelSource and the fixed
		/// sample rate are not copied.
		/// </summary>
		public void CopyTo(ConfigSoftChannel channel)
		{
			channel.EnableChannel = EnableChannel;
			channel.RangeLower = RangeLower;
			channel.RangeUpper = RangeUpper;
			channel.Description = Description;
			channel.SignalTypeId = SignalTypeId;
		}

		/// <summary>
		/// implant configuration
		/// </summary>
		[Browsable(false), XmlIgnore]
		public ConfigImplant Implant
		{
			// Throws an invalid cast if the parent is set to something other than an implant.
			get { return (ConfigImplant)Parent; }
		}

		/// <summary>
		/// ToString override
		/// </summary>
		public override string ToString()
		{
			return String.Format("Soft channel {0}:{1}", SoftChannelSource, Description);
		}

		#region Properties

		/// <summary>
		/// enable the channel
		/// </summary>
		[Category("2 - Properties"),
		Description("True if this channel is enabled"),
		XmlAttribute]
		public Boolean EnableChannel
		{
			get
			{
				return _enableChannel;
			}
			set
			{
				SetNotifiableField(ref _enableChannel, value, "EnableChannel");
			}
		}
		/// <summary>
		/// user sample rate
		/// </summary>
		[Category("2 - Properties"),
		Description("User sample rate in HZ"),
		XmlAttribute]
		public Int16 SampRateUser
		{
			get
			{
				return _sampRateUser;
			}
		}

		/// <summary>
		/// lower value to scale conversion
		/// </summary>
		[Category("2 - Properties"),
		Description("Range - Upper range"),
		XmlAttribute]
		public float RangeLower
		{
			get
			{
				return _rangeLower;
			}
			set
			{
				SetNotifiableField(ref _rangeLower, value, "RangeLower");
			}
		}
		/// <summary>
		/// upper value to scale conversion
		/// </summary>
		[Category("2 - Properties"),
		Description("Range - Lower range"),
		XmlAttribute]
		public float RangeUpper
		{
			get
			{
				return _rangeUpper;
			}
			set
			{
				SetNotifiableField(ref _rangeUpper, value, "RangeUpper");
			}
		}
		/// <summary>
		/// Channel description
		/// </summary>
		[Category("1 - Identity"),
		Description("Description of the Channel - user notes"),
		XmlAttribute]
		public String Description
		{
			get
			{
				return _description;
			}
			set
			{
				// Null is stored as an empty string, which validation then rejects as blank.
				if (value == null) { value = String.Empty; }
				SetNotifiableField(ref _description, value, "Description");
			}
		}
		/// <summary>
		/// soft channel source
		/// </summary>
		[Category("2 - Properties"),
		Description("Soft channel source"),
		XmlAttribute]
		public SoftChannelSources SoftChannelSource
		{
			get
			{
				return _softChannelSource;
			}
			set
			{
				SetNotifiableField(ref _softChannelSource, value, "SoftChannelSource");
			}
		}


        [Category("2 - Properties")]
        [Description("Soft channel signal type Id")]
        [XmlAttribute]
        public Guid SignalTypeId
        {
            get
            {
                return _signalTypeId;
            }
            set 
            {
				SetNotifiableField(ref _signalTypeId, value, "SignalTypeId");
            }
        }

		#endregion

		#region ValidateThisObject / ValidatePropertyValue

		/// <summary>
		/// validate the item
		/// </summary>
		/// <returns></returns>
		public override IList<String> ValidateThisObject()
		{
			List<String> errorList = new List<String>();

			String error = ValidatePropertyValue("Description", Description);
			if (!String.IsNullOrEmpty(error))
				errorList.Add(error);

			return errorList;
		}
		/// <summary>
		/// validate the specified property
		/// </summary>
		/// <param name="propertyName">The name of the property.</param>
		/// <param name="inputValue">The property value.</param>
		/// <returns></returns>
		public override String ValidatePropertyValue(String propertyName, Object inputValue)
		{
			// Any property name is converted to text first, so null, or a value whose text is
			// empty, fails the blank check; for example, ("Description", null) returns
			// "Description must not contain blank."
			String value = inputValue == null ? String.Empty : inputValue.ToString();
			// Value must have some characters
			if (value.Length == 0)
			{
				return SetItemError(propertyName, value, "{0} must not contain blank.", propertyName);
			}

			if (propertyName == "Description")
			{
				if (value.Length > ProductDefinitionResource.Resource.ChannelNameMaxLength)
				{
					return SetItemError(propertyName, value, "Description name must be less than {0} characters.  The description may not contain any carriage return / linefeed characters.", ProductDefinitionResource.Resource.ChannelNameMaxLength);
				}

				Boolean updated = false;
				// The cleaned text is discarded; any replacement of an invalid character is
				// reported as an error.
				ReplaceInvalidCharacters(value, out updated);
				if (updated)
				{
					return SetItemError(propertyName, value, "Implant name contains invalid characters");
				}
			}
			return SetItemError(propertyName, value, null);
		}
		#endregion
	}
}
