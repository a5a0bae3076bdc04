/*
 * Holds a TRX's identity, model and serial, and the jack it is plugged into, under a parent CLC
 * configuration. Model names come from the product definition's TRX table, with a numeric fallback
 * when the model is unknown or has a blank name.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
	/// <summary>
	/// TRX configuration object
	/// </summary>
	[Serializable]
	public class ConfigTrx : EVRALIX.Common.ConfigBase<ConfigTrx>
	{
		private UInt32 _serial;
		private UInt32 _model;
		private UInt16 _jackNumber;

		/// <summary>
		/// Constructor
		/// </summary>
		public ConfigTrx()
		{
		}
		/// <summary>
		/// ToString override
		/// </summary>
		public override string ToString()
		{
			return String.Format("TRX {0}:{1}", Model, Serial);
		}

		/// <summary>
		/// get the parent CLC
		/// </summary>
		[XmlIgnore, Browsable(false)]
		public ConfigClc Clc
		{
			get { return (ConfigClc)Parent; }
		}
		
		/// <summary>
		/// trx serial number
		/// </summary>
		[Category("1 - Identity"),
		Description("Serial number of the TRX"),
		XmlAttribute]
		public UInt32 Serial
		{
			get
			{
				return _serial;
			}
			set
			{
				SetNotifiableField(ref _serial, value, "Serial");
			}
		}
		/// <summary>
		/// Sensor model
		/// </summary>
		[Category("1 - Identity"),
		Description("Model number of the TRX"),
		XmlAttribute]
		public UInt32 Model
		{
			get
			{
				return _model;
			}
			set
			{
				SetNotifiableField(ref _model, value, "Model");
				// ModelName is derived from Model, so its bindings are notified too.
				OnPropertyChanged("ModelName");
			}
		}

		public String ModelName
		{
			get { return GetModelName(); }
		}

		public String GetModelName()
		{
			return GetModelName(Model);
		}

		public static String GetModelName(UInt32 model)
		{
			TrxInfo trxInfo = ProductDefinitionResource.Resource.FindTrx(model);
			// Example: model 7 with no table entry, or with a blank model name, gives "Model: 7".
			return trxInfo != null && !String.IsNullOrWhiteSpace(trxInfo.ModelName) ? trxInfo.ModelName : String.Format("Model: {0}", model);
		}

		/// <summary>
		/// jack number
		/// </summary>
		[Category("2 - Properties"),
		Description("Jack number of the TRX (1-8)"),
		XmlAttribute]
		public UInt16 JackNumber
		{
			get
			{
				return _jackNumber;
			}
			set
			{
				SetNotifiableField(ref _jackNumber, value, "JackNumber");
			}
		}
	}
}
