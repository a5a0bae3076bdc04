using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using EVRALIX.Common;
using System.Linq;
using EVRALIX.Common.Logging;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
	[Serializable]
	public class EdemCalFloatsMappingInfo : ConfigBase<EdemCalFloatsMappingInfo>
	{
		public EdemCalFloatsMappingInfo() { }

		private static readonly string[] _ValidationParamsNames = new string[] { ValidationParamNameMiddleCal, ValidationParamNameZeroAllowed };

		[Category("2 - Properties")]
		[Description("CalFloatTypes - type")]
		[XmlAttribute]
		public CalFloatTypes CalFloatType
		{
			get { return _calFloatType; }
			set { _calFloatType = value; }
		}
		private CalFloatTypes _calFloatType;

		[XmlAttribute]
		[Category("1 - Identity")]
		[Description("The index into the channel cal float array")]
		public uint ChannelCalFloatArrayIndex
		{
			get { return _channelCalFloatArrayIndex; }
			set { _channelCalFloatArrayIndex = value; }
		}
		private uint _channelCalFloatArrayIndex;

		[Category("2 - Properties")]
		[XmlAttribute]
		[Description("Cal value.  If it is a 'CalFloatType.CalibrationValue', then the user will edit this default value (usually zero)")]
		public float Value
		{
			get { return _value; }
			set { _value = value; }
		}
		private float _value;

		[XmlAttribute]
		[Description("Cal Description")]
		[Category("2 - Properties")]
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}
		private string _description = string.Empty;

		public const string ValidationParamNameMiddleCal = "MiddleCal";
		public const string ValidationParamNameZeroAllowed = "ZeroAllowed";

		[Description("Cal validation params")]
		[XmlAttribute]
		[Category("2 - Properties")]
		public string ValidationParams
		{
			get { return _validationParams; }
			set
			{
				_validationParams = value;
				// Keep the parsed dictionary in step with the raw string on every assignment. A
				// null or blank value gives an empty dictionary, so later lookups simply find
				// nothing.
				_validationParamsDict = ValidationParamsToDictionary(value);
			}

		}
		private string _validationParams = string.Empty;

		private Dictionary<string, string> _validationParamsDict = new Dictionary<string, string>();

		/// <summary>
		/// Entries are separated by '/' and blank entries are skipped. Keys are trimmed and
		/// lowercased. The value is the text after the last '=', or empty if there is no '='. Keys
		/// not in _ValidationParamsNames are logged and dropped. For a duplicate key, the later
		/// entry wins. Example: "MiddleCal = 2.5 / ZeroAllowed" gives
		/// {"middlecal":"2.5", "zeroallowed":""}.
		/// </summary>
		public static Dictionary<string, string> ValidationParamsToDictionary(string validationParams)
		{
			Dictionary<string, string> result = new Dictionary<string, string>();
			if (string.IsNullOrWhiteSpace(validationParams))
			{
				return result;
			}
			// Trimming here keeps whitespace around the separators from producing entries that
			// look distinct.
			var kvPairs = validationParams.Split('/').Where(s => !string.IsNullOrWhiteSpace(s.Trim())).Select(s => s.Trim()).ToArray();
			foreach (string kv in kvPairs)
			{
				string key = kv.Split('=')[0].ToLower().Trim();
				string value = kv.Split('=').Length == 1 ? string.Empty : kv.Split('=').Last().Trim();
				var upperKey = key;
				if (!_ValidationParamsNames.Any(c => c.ToLower() == upperKey))
				{
					SystemLogger.Instance.LogError("Unknown validation param: '{0}'", key);
					continue;
				}
				result[key] = value;
			}
			return result;
		}

		/// <summary>
		/// true when validation param 'name' is in the dictionary
		/// </summary>
		public bool HasValidationParam(string name)
		{
			// Keys are stored lowercased, so the lookup is case-insensitive. A null name throws.
			return _validationParamsDict.ContainsKey(name.ToLower());
		}

		/// <summary>
		/// Find the param and return it.   Otherwise return null.
		/// </summary>
		public string ValidationParamAsString(string name)
		{
			// Returns null when the key is absent, and an empty string when the key was given
			// without a value.
			if (!HasValidationParam(name))
			{
				return null;
			}
			return _validationParamsDict[name.ToLower()];
		}

		/// <summary>
		/// Find the param and return it as a float.  If not found, return float.NaN
		/// </summary>
		public float ValidationParamAsFloat(string name)
		{
			string asString = ValidationParamAsString(name);
			if (!string.IsNullOrWhiteSpace(asString))
			{
				// Uses the invariant culture's number format. A value that does not parse throws
				// instead of returning NaN.
				return (float)Convert.ToDouble(asString, System.Globalization.CultureInfo.InvariantCulture);
			}
			// Also reached when the key is present but its value is blank.
			return float.NaN;
		}
		
		/// <summary>
		/// Define the types for the calibration floats
		/// </summary>
		public enum CalFloatTypes
		{
			/// <summary>
			/// The value is contant, and is not user editable
			/// </summary>
			Constant,
			/// <summary>
			/// A reference to a constant value.  Not user editable.
			/// </summary>
			RefValue,
			/// <summary>
			/// The value is to be formatted as text, and label is to act as reference identifying where the value comes from.  Not user editable.
			/// </summary>
			RefText,
			/// <summary>
			/// The value is a user editable calibration value.
			/// </summary>
			CalValue,
		}
	}
}
