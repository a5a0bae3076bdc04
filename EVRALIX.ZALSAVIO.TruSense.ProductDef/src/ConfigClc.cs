/*
 * Holds the settings of one CLC: its identity (serial, model, name), an ignore flag, frequency and
 * RF power, and two collections of TRX and implant settings that it owns. Scalar setters go
 * through SetNotifiableField so changes raise notifications. The collection setters keep the
 * instances created in Init and refill them with clones of the incoming items. Clone builds new
 * collections and copies frequency and children into them. Only Name is validated, and Bag reads
 * the parent as a ConfigBag.
 */
using EVRALIX.Common;
using EVRALIX.Common.SafeCollections;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    [Serializable]
    public class ConfigClc : ConfigBase<ConfigClc>
    {
        private bool _isIgnored;
        private uint _serial;
        private uint _model;
        private SafeObservableCollection<ConfigTrx> _trxs;
        private SafeObservableCollection<ConfigImplant> _implants;
        private string _name = String.Empty;
        /// <summary>
        /// Starts at 20. The setter below stores any byte as given.
        /// </summary>
        private byte _rfPowerLevel = 20;
        private FrequencyInfo _frequency = FrequencyInfo.UnknownFrequency;

        /// <summary>
        /// This is one conventionally reserved serial number 
        /// indicating that no RFID filtering is to be performed
        /// </summary>
        public const UInt32 AcceptListReserved = 0xFFFFFFFF;

        /// <summary>
        /// This serial number is reserved for the case where the clc is not 
        /// far away from being operational. The CLC can be engineered to allow 
        /// communication only in a searching mode, selected by this accept list value
        /// </summary>
        public const UInt32 AcceptListSearchable = 0xFFFFFFFE;

        public ConfigClc()
        {
            Init();
        }

        /// <summary>
        /// Runs from the constructor and from Clone, so every instance, clones included, gets its
        /// own pair of collections before anything is added.
        /// </summary>
        private void Init()
        {
            _trxs = new SafeObservableCollection<ConfigTrx>(true);
            _implants = new SafeObservableCollection<ConfigImplant>(true);
            CollectionInit(_trxs);
            CollectionInit(_implants);
        }

        public override object Clone()
        {
            var clone = (ConfigClc)base.Clone();
            // Gives the clone new empty collections, so the AddRange calls below fill those and
            // not any collection reference carried over from the source by base.Clone.
            clone.Init();
            // Frequency is copied too, so editing the clone's frequency object leaves the source's
            // unchanged.
            clone._frequency = (FrequencyInfo)Frequency.Clone();
            clone._trxs.AddRange(CloneCollection(_trxs));
            clone._implants.AddRange(CloneCollection(_implants));
            return clone;
        }

        public override string ToString()
        {
            return string.Format("Name={0}, Model={1}, Serial={2}", Name, Model, Serial);
        }

        /// <summary>
        /// Checks Name only, through the same rules as ValidatePropertyValue. The list is empty
        /// when the name passes.
        /// </summary>
        public override IList<string> ValidateThisObject()
        {
            var returns = new List<string>();

            var result = ValidatePropertyValue("Name", Name.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(result))
            {
                returns.Add(result);
            }

            return returns;
        }

        /// <summary>
        /// Name is checked in a fixed order: empty, then longer than ClcNameMaxLength, then
        /// containing characters that ReplaceInvalidCharacters would change. Only the first failure
        /// is reported. Any other property name, or a name that passes, reaches SetItemError with a
        /// null message.
        /// </summary>
        public override string ValidatePropertyValue(string propertyName, object value)
        {
            if (propertyName == "Name")
            {
                // A null value becomes empty, so it fails the empty-name check.
                var valAsString = value == null ? string.Empty : value.ToString();
                if (string.IsNullOrEmpty(valAsString))
                {
                    return SetItemError(propertyName, value, "Name cannot be empty");
                }
                if (valAsString.Length > ProductDefinitionResource.Resource.ClcNameMaxLength)
                {
                    return SetItemError(propertyName, value, "Name cannot exceed {0} characters", ProductDefinitionResource.Resource.ClcNameMaxLength);
                }
                bool replacementMade;
                // The cleaned string is discarded. Only the flag saying whether anything would be
                // replaced is used.
                ReplaceInvalidCharacters(valAsString, out replacementMade);
                if (replacementMade)
                {
                    return SetItemError(propertyName, value, "Name cannot contain certain special characters");
                }
            }
            return SetItemError(propertyName, value, null);
        }

        public string DefaultName()
        {
            return DefaultName(Model, Serial);
        }

        /// <summary>
        /// Model 0 always gives "CLC" plus the serial, e.g. serial 1234 gives "CLC_1234". Otherwise
        /// the model is looked up, and if no entry is found the number is used, e.g. model 7,
        /// serial 42 gives "7_42".
        /// </summary>
        public static string DefaultName(uint model, uint serial)
        {
            if (model == 0)
            {
                return string.Format("{0}_{1}", "CLC", serial);
            }

            var clcInfo = ProductDefinitionResource.Resource.FindClc(model);
            return string.Format("{0}_{1}", clcInfo != null ? clcInfo.ModelName : model.ToString(CultureInfo.InvariantCulture), serial);
        }

        [XmlIgnore, Browsable(false)]
        public ConfigBag Bag
        {
            get
            {
                // This is a direct cast, so a Parent of another type throws InvalidCastException
                // instead of returning null.
                return (ConfigBag)Parent;
            }
        }

        [Description("Set to 'true' if this CLC should be ignored for now"),
         Category("2 - Properties"),
         XmlAttribute]
        public bool IsIgnored
        {
            get { return _isIgnored; }
            set
            {
                SetNotifiableField(ref _isIgnored, value, "IsIgnored");
            }
        }

        [XmlAttribute,
         Category("1 - Identity"),
         Description("Enter the CLC serial number")]
        public UInt32 Serial
        {
            get { return _serial; }
            set
            {
                SetNotifiableField(ref _serial, value, "Serial");
            }
        }

        [XmlAttribute,
         Category("1 - Identity"),
         Description("Enter the CLC model number")]
        public UInt32 Model
        {
            get { return _model; }
            set
            {
                SetNotifiableField(ref _model, value, "Model");
            }
        }

        [XmlAttribute,
         Category("1 - Identity"),
         Description("Enter the CLC user name")]
        public String Name
        {
            get { return _name; }
            set
            {
                // A null name is stored as empty, so Name never returns null and
                // ValidateThisObject can call ToString on it.
                if (value == null)
                {
                    value = String.Empty;
                }
                SetNotifiableField(ref _name, value, "Name");
            }
        }

        [XmlElement,
         Category("2 - Properties"),
         Description("Select the frequency value")]
        public FrequencyInfo Frequency
        {
            get { return _frequency; }
            set
            {
                SetNotifiableField(ref _frequency, value, "Frequency");
            }
        }

        [XmlAttribute,
         Category("2 - Properties"),
         Description("Set the Rf Power level 1 - 63")]
        public byte RfPowerLevel
        {
            get { return _rfPowerLevel; }
            set
            {
                SetNotifiableField(ref _rfPowerLevel, value, "RfPowerLevel");
            }
        }

        [Category("3 - Collections"),
         Description("Edit the TRX properties")]
        public SafeObservableCollection<ConfigTrx> Trxs
        {
            get { return _trxs; }
            set
            {
                // The incoming items are copied before Clear because value may be this same
                // collection. Clearing first would then leave nothing to copy.
                var incoming = value != null ? value.ToList() : null;
                _trxs.Clear();
                if (value != null)
                {
                    foreach (var trx in incoming)
                    {
                        // Each item is stored as a CloneMe copy, so this CLC does not share TRX
                        // objects with the caller's collection.
                        _trxs.Add(trx.CloneMe());
                    }
                }
                // One notification is raised for the whole replacement, because the collection
                // instance itself never changes.
                OnPropertyChanged("Trxs");
            }
        }

        [Category("3 - Collections"),
         Description("Edit the Implant properties")]
        public SafeObservableCollection<ConfigImplant> Implants
        {
            get { return _implants; }
            set
            {
                // Same snapshot-then-clear order as Trxs, for the same reason.
                var incoming = value != null ? value.ToList() : null;
                _implants.Clear();
                if (value != null)
                {
                    foreach (var val in incoming)
                    {
                        _implants.Add(val.CloneMe());
                    }
                }
                OnPropertyChanged("Implants");
            }
        }

        public ConfigImplant FindImplant(uint serial)
        {
            // With duplicate serials, this returns the first matching implant in collection order.
            return Implants.Find(c => c.Serial == serial);
        }

        public ConfigTrx FindTrx(uint serial)
        {
            return Trxs.Find(c => c.Serial == serial);
        }

        /// <summary>
        /// Serials come out in collection order, and duplicates are kept.
        /// </summary>
        public IList<uint> GetTrxSerials()
        {
            var serials = new List<uint>();
            foreach (var trx in Trxs)
            {
                serials.Add(trx.Serial);
            }
            return serials;
        }

        public IList<uint> GetImplantSerials()
        {
            var serials = new List<uint>();
            foreach (var implant in Implants)
            {
                serials.Add(implant.Serial);
            }
            return serials;
        }

        public void RemoveInactiveImplants()
        {
            // ToList takes a snapshot of the ignored implants, so Remove does not change the
            // sequence being enumerated.
            foreach (var ignoredImplant in Implants.Where(implant => implant.IsIgnored).ToList())
            {
                Implants.Remove(ignoredImplant);
            }
        }
    }
}
