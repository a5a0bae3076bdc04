/*
 * Holds the editable configuration of one implant: identity (model, serial, name), an ignore flag,
 * output format, and two owned collections of hardware channels and soft channels. _InitClass
 * builds both collections and hooks the channel collection so every change renumbers ChannelId
 * from 1. FindChannel depends on that numbering. The All…Channels views are rebuilt on each read
 * by matching the channel list against the model's channel table from ProductDefinitionResource.
 * Clone must call _InitClass on the copy before adding cloned items, so the copy never shares
 * collections or the change handler with the source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using EVRALIX.Common;
using EVRALIX.Common.SafeCollections;
using EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
	/// <summary>
	/// implant configuration object
	/// </summary>
	[Serializable]
	public class ConfigImplant : EVRALIX.Common.ConfigBase<ConfigImplant>
	{
		private uint _serial;
		private uint _model;
		private bool _isIgnored;
		private string _name;
		private OutputDataFormats _outputDataFormat;
		private SafeObservableCollection<ConfigChannel> _channels;
		private SafeObservableCollection<ConfigSoftChannel> _softChannels;

		public ConfigImplant()
		{
			// Only the output format gets a non-default starting value; serial, model and name
			// keep their field defaults until set.
			_outputDataFormat = OutputDataFormats.compFloat;

			_InitClass();
		}
		
		/// <summary>
		/// Called from the constructor and again from Clone, so it replaces any collections the
		/// object already holds with new empty ones.
		/// </summary>
		private void _InitClass()
		{
			_channels = new SafeObservableCollection<ConfigChannel>(true);
			_softChannels = new SafeObservableCollection<ConfigSoftChannel>(true);
			CollectionInit(_channels);
			CollectionInit(_softChannels);

			// Removing before adding keeps the handler attached once even when _InitClass runs
			// twice on the same object; only the hardware channel collection is hooked, so soft
			// channels are never renumbered.
			_channels.CollectionChanged -= _OnChannelsChanged;
			_channels.CollectionChanged += _OnChannelsChanged;
		}

		/// <summary>
		/// Renumbers every channel by position on any add, remove, move or clear, so ChannelId
		/// always runs 1..Count; for example, removing the middle of three channels leaves the
		/// other two with ids 1 and 2.
		/// </summary>
		private void _OnChannelsChanged(Object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			UInt32 newChannelId = 0;

			foreach (ConfigChannel c in Channels)
			{
				c.ChannelId = ++newChannelId;
			}
		}

		/// <summary>
		/// ToString override
		/// </summary>
		public override string ToString()
		{
			return String.Format("Implant {0}:{1}", Model, Serial);
		}
		
		/// <summary>
		/// to display string
		/// </summary>
		public string ModelSerialString
		{
			// Falls back to "Unknown" for the model part when no product definition resource is
			// loaded, so this display string can be built without one.
			get { return String.Format("{0}:{1}", ProductDefinitionResource.Resource != null ? ProductDefinitionResource.Resource.GetImplantModelName(Model) : "Unknown", Serial); }
		}

		public string ModelSerialNameString
		{
			get { return String.Format("{0}:{1} '{2}'", ProductDefinitionResource.Resource != null ? ProductDefinitionResource.Resource.GetImplantModelName(Model) : "Unknown", Serial, Name); }
		}

		#region Validate object / ValidatePropertyValue

		/// <summary>
		/// validate the item
		/// </summary>
		/// <returns></returns>
		public override IList<String> ValidateThisObject()
		{
			List<String> errorList = new List<String>();

			String error = ValidatePropertyValue("Name", Name);
			if (!String.IsNullOrEmpty(error))
				errorList.Add(error);

			return errorList;
		}
		/// <summary>
		/// validate the specified property
		/// </summary>
		/// <param name="propertyName">The name of the property.</param>
		/// <param name="value">The property value.</param>
		/// <returns></returns>
		public override String ValidatePropertyValue(String propertyName, Object value)
		{
			// Each failing check returns the result of SetItemError with a message; a valid value,
			// or any property name other than the two handled, ends in SetItemError with a null
			// message.
			switch (propertyName)
			{
				case "Name":
					// A null value is treated as empty, so it takes the empty-name branch and the
					// message suggests the default name for the current model and serial.
					var name = value == null ? String.Empty : value.ToString();

					if (String.IsNullOrEmpty(name))
					{
						return SetItemError(propertyName, value, "Implant name may not be empty.  If no name is desired, enter '{0}'.  The name may not contain any carriage return / linefeed characters.", DefaultName(Model, Serial));
					}
					else if (name.Length > ProductDefinitionResource.Resource.ImplantNameMaxLength)
					{
						return SetItemError(propertyName, value, "Implant name must be less than {0} characters.  The name may not contain any carriage return / linefeed characters.", ProductDefinitionResource.Resource.ImplantNameMaxLength);
					}
					else
					{
						Boolean updated = false;
						// ReplaceInvalidCharacters is used only for its flag here; the cleaned
						// string is discarded and any replacement counts as an error.
						ReplaceInvalidCharacters(name, out updated);
						if (updated)
						{
							return SetItemError(propertyName, value, "Implant name contains invalid characters");
						}
					}
					break;

				case "Model":
					// Looks up the Model property currently held rather than the passed value.
					var imInfo = ProductDefinitionResource.Resource.FindImplantInfo(Model);
					if (imInfo == null)
					{
						return SetItemError(propertyName, value, "Implant/Model {0} is not a valid model", Model);
					}
					break;
			}

			return SetItemError(propertyName, value, null);
		}

		#endregion
		#region Clone

		/// <summary>
		/// clone the object
		/// </summary>
		/// <returns></returns>
		public override Object Clone()
		{
			ConfigImplant newImp = (ConfigImplant)base.Clone();

			// Clear objects which were set in constructor
			newImp._InitClass();

			// Adding cloned items through the new collection also fires the renumbering handler,
			// so the clone's channel ids follow its own order.
			newImp._channels.AddRange(CloneCollection(_channels));
			newImp._softChannels.AddRange(CloneCollection(_softChannels));

			return newImp;
		}
		#endregion
		#region Properties
		/// <summary>
		/// get the parent CLC
		/// </summary>
		[XmlIgnore, Browsable(false)]
		public ConfigClc Clc
		{
			get { return (ConfigClc)Parent; }
		}

		/// <summary>
		/// find the specified channel
		/// </summary>
		/// <param name="channel">channel number</param>
		public ConfigChannel FindChannel(UInt32 channel)
		{
			// Returns null when no channel has that id; because ids are renumbered from 1, channel
			// 0 is never found.
			return Channels.Find(ch => ch.ChannelId == channel);
		}
		/// <summary>
		/// implant serial number
		/// </summary>
		[Category("1 - Identity"),
		Description("Serial number of the Implant"),
		XmlAttribute]
		public UInt32 Serial
		{
			get
			{
				return _serial;
			}
			set
			{
				// The two display strings embed the serial, so bindings to them are notified as
				// well.
				SetNotifiableField(ref _serial, value, "Serial");
				OnPropertyChanged("ModelSerialString");
				OnPropertyChanged("ModelSerialNameString");
			}
		}
		/// <summary>
		/// implant model
		/// </summary>
		[Category("1 - Identity"),
		Description("Model number of the Implant"),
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
				OnPropertyChanged("ModelSerialString");
				OnPropertyChanged("ModelSerialNameString");
			}
		}

		/// <summary>
		/// name of the implant
		/// </summary>
		[Category("1 - Identity"),
		Description("Name of the Implant - 50 characters max"),
		XmlAttribute]
		public String Name
		{
			get
			{
				 return _name;
			}
			set
			{
				// Null is stored as an empty string, which ValidatePropertyValue then reports as
				// an empty name.
				if (value == null) { value = String.Empty; }
				SetNotifiableField(ref _name, value, "Name");
				OnPropertyChanged("ModelSerialNameString");
			}
		}

		/// <summary>
		/// default implant name to current configuration
		/// </summary>
		/// <returns></returns>
		public String DefaultName()
		{
			return DefaultName(Model, Serial);
		}
		/// <summary>
		/// default implant name to current configuration
		/// </summary>
		/// <returns></returns>
		public static String DefaultName(UInt32 model, UInt32 serial)
		{
			// On a P3P system the model table is not consulted: model 0 formats
			// CommonConstants.P3PName with the serial, and any other model gives "Las (serial)",
			// e.g. "Las (42)" for serial 42.
			if (SystemIntraClassMessaging.Instance.IsP3PSystem)
			{
				return String.Format(model == 0 ? CommonConstants.P3PName : "Las ({0})", serial);
			}

			ImplantInfo imInfo = ProductDefinitionResource.Resource.FindImplantInfo(model);
			// Otherwise the name is "C", a model name, "Q" and the serial in brackets, using
			// CommonConstants.P3Name when the model is 0 or unknown, and the model table's name
			// when it is known.
			return String.Format("C{0}Q ({1})", imInfo == null || model == 0 ? CommonConstants.P3Name : imInfo.ModelName, serial);
		}

		/// <summary>
		/// True if the Implant is to be ignored
		/// </summary>
		[Category("2 - Properties"),
		Description("True if the Implant is to be ignored"),
		XmlAttribute]
		public Boolean IsIgnored
		{
			get
			{
				return _isIgnored;
			}
			set 
			{
				SetNotifiableField(ref _isIgnored, value, "IsIgnored");
			}
		}

		/// <summary>
		/// Collection of the implants channels
		/// </summary>
		[Category("3 - Collections"),
		Description("ObservableCollection of all the channels of the Implant")]
		public SafeObservableCollection<ConfigChannel> Channels
		{
			get { return _channels; }
			set
			{
				// The incoming items are copied to a list before Clear, so assigning the
				// collection to itself does not empty it before its items are read.
				var incoming = value != null ? value.ToList() : null;
				_channels.Clear();

				if (value != null)
				{
					foreach (ConfigChannel ci in incoming)
					{
						// Each item is stored as a CloneMe copy, so the caller's channel objects
						// are not shared; every Add also renumbers ChannelId.
						_channels.Add(ci.CloneMe());
					}
				}

				OnPropertyChanged("Channels");
				OnPropertyChanged("AllInactiveHardwareChannels");
				OnPropertyChanged("AllActiveHardwareChannels");
			}
		}

		/// <summary>
		/// Returns an empty list when the model is not in the product definition. Example: four
		/// configured channels against a three-entry table whose second entry is not implemented
		/// yields configured channels 0 and 2.
		/// </summary>
		[XmlIgnore, Browsable(false)]
		public IEnumerable<ConfigChannel> AllHardwareChannels
		{
			get
			{
				var allChannels = new List<ConfigChannel>();

				var imInfo = ProductDefinitionResource.Resource.FindImplantInfo(Model);
				if (imInfo == null)
				{
					return allChannels;
				}

				// Pairs channels with the model's channel table by position; channels beyond the
				// end of that table are skipped, and only channels marked implemented are
				// returned.
				for (var i = 0; i < Channels.Count && i < imInfo.Channels.Count(); ++i)
				{
					var config = Channels[i];
					if (imInfo.Channels[i].IsImplemented)
					{
						allChannels.Add(config);
					}
				}
				return allChannels;
			}
		}

		[XmlIgnore, Browsable(false)]
		public SafeObservableCollection<IConfigChannel> AllInactiveHardwareChannels
		{
			// Each read builds a new collection, so adding to or removing from the result does not
			// change the implant.
			get { return new SafeObservableCollection<IConfigChannel>(AllHardwareChannels.Where(ch => !ch.EnableChannel), true); }
		}

		[Browsable(false), XmlIgnore]
		public SafeObservableCollection<IConfigChannel> AllActiveHardwareChannels
		{
			get {
				return new SafeObservableCollection<IConfigChannel>(AllHardwareChannels.Where(ch => ch.EnableChannel), true);
			}
		}

		[Browsable(false), XmlIgnore]
		public SafeObservableCollection<IConfigChannel> AllInactiveChannels
		{
			get { return new SafeObservableCollection<IConfigChannel>(AllHardSoftChannels.Where(ch => !ch.EnableChannel), true); }
		}

		[Browsable(false), XmlIgnore]
		public SafeObservableCollection<IConfigChannel> AllActiveChannels
		{
			get {
				return new SafeObservableCollection<IConfigChannel>(AllHardSoftChannels.Where(ch => ch.EnableChannel), true);
			}
		}

		[Browsable(false), XmlIgnore]
		public SafeObservableCollection<IConfigChannel> AllHardSoftChannels
		{
			get
			{
				// Hardware channels come first, limited to those implemented for the model,
				// followed by every soft channel whatever the model.
				var allConfigs = new SafeObservableCollection<IConfigChannel>(true);
				foreach (ConfigChannel c in AllHardwareChannels)
				{
					allConfigs.Add(c);
				}
				foreach (ConfigSoftChannel c in SoftChannels)
				{
					allConfigs.Add(c);
				}
				return allConfigs;
			}
		}

		/// <summary>
		/// Output data format
		/// </summary>
		[Category("2 - Properties"),
		Description("Output data format"),
		XmlAttribute]
		public OutputDataFormats OutputDataFormat
		{
			get
			{
				return _outputDataFormat;
			}
			set
			{
				SetNotifiableField(ref _outputDataFormat, value, "OutputDataFormat");
			}
		}

		/// <summary>
		/// Collection of the implants channels
		/// </summary>
		[Category("3 - Collections"),
		Description("ObservableCollection of all the channels of the Implant")]
		public SafeObservableCollection<ConfigSoftChannel> SoftChannels
		{
			get { return _softChannels; }
			set
			{
				// Same copy-before-clear and clone-per-item handling as the Channels setter,
				// without channel renumbering.
				var incoming = value != null ? value.ToList() : null;
				_softChannels.Clear();

				if (value != null)
				{
					foreach (ConfigSoftChannel ci in incoming)
					{
						_softChannels.Add(ci.CloneMe());
					}
				}

				OnPropertyChanged("SoftChannels");
				OnPropertyChanged("AllInactiveHardwareChannels");
				OnPropertyChanged("AllActiveHardwareChannels");
			}
		}
		#endregion
	}
}
