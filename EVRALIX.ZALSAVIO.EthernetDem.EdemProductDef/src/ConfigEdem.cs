using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using EVRALIX.Common;
using EVRALIX.Common.SafeCollections;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// One eDEM of the configuration bag and the implants it hears.
    /// </summary>
    [Serializable]
    public class ConfigEdem : ConfigBase<ConfigEdem>
    {
        public const string PropNameName = "Name";
        public const string PropNameModel = "Model";
        public const string PropNameSerial = "Serial";
        public const string PropNameIsIgnored = "IsIgnored";
        public const string PropNameImplants = "Implants";

        private string _name = string.Empty;
        private uint _model;
        private uint _serial;
        private bool _isIgnored;
        private SafeObservableCollection<ConfigImplant> _implants;

        public ConfigEdem()
        {
            Init();
        }

        private void Init()
        {
            _implants = new SafeObservableCollection<ConfigImplant>(true);
            CollectionInit(_implants);
        }

        public override object Clone()
        {
            var obj = (ConfigEdem)base.Clone();
            obj.Init();
            obj._implants.AddRange(CloneCollection(_implants));
            return obj;
        }

        [XmlAttribute]
        [Category("1 - Identity")]
        [Description("Name of the eDEM")]
        public string Name { get { return _name; } set { SetNotifiableField(ref _name, value ?? string.Empty, PropNameName); } }

        [XmlAttribute]
        [Category("1 - Identity")]
        [Description("Model number of the eDEM")]
        public uint Model { get { return _model; } set { SetNotifiableField(ref _model, value, PropNameModel); } }

        [XmlAttribute]
        [Category("1 - Identity")]
        [Description("Serial number of the eDEM")]
        public uint Serial { get { return _serial; } set { SetNotifiableField(ref _serial, value, PropNameSerial); } }

        [XmlAttribute]
        [Category("2 - Properties")]
        [Description("True if the eDEM is to be ignored")]
        public bool IsIgnored { get { return _isIgnored; } set { SetNotifiableField(ref _isIgnored, value, PropNameIsIgnored); } }

        [Category("3 - Collections")]
        [Description("The implants heard by this eDEM")]
        public SafeObservableCollection<ConfigImplant> Implants
        {
            get { return _implants; }
            set
            {
                var items = value == null ? null : new List<ConfigImplant>(value);
                _implants.Clear();
                if (items != null)
                {
                    _implants.AddRange(items);
                }
                OnPropertyChanged(PropNameImplants);
            }
        }

        /// <summary>
        /// The configuration bag whose list holds this eDEM.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public EdemConfigBag Bag
        {
            get { return Parent as EdemConfigBag; }
        }

        public string DefaultName()
        {
            return string.Format("{0} {1}", EDemProductDefinitionResource.Resource.GetEDemModelName(Model), Serial);
        }

        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(Name) ? DefaultName() : Name;
        }

        /// <summary>
        /// Drops the implants that are ignored.
        /// </summary>
        public void RemoveInactiveImplants()
        {
            foreach (var implant in _implants.Where(i => i.IsIgnored).ToList())
            {
                _implants.Remove(implant);
            }
        }

        public override IList<string> ValidateThisObject()
        {
            var errors = new List<string>();
            foreach (var pair in new[]
                     {
                         new KeyValuePair<string, object>(PropNameName, Name),
                         new KeyValuePair<string, object>(PropNameModel, Model.ToString(CultureInfo.InvariantCulture)),
                         new KeyValuePair<string, object>(PropNameSerial, Serial.ToString(CultureInfo.InvariantCulture)),
                     })
            {
                var error = ValidatePropertyValue(pair.Key, pair.Value);
                if (!string.IsNullOrEmpty(error))
                {
                    errors.Add(error);
                }
            }
            return errors;
        }

        public override string ValidatePropertyValue(string propertyName, object value)
        {
            uint number;
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            switch (propertyName)
            {
                case PropNameName:
                    if (text.Length > EDemProductDefinitionResource.Resource.EDemNameMaxLength)
                    {
                        return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameNameLengthError, EDemProductDefinitionResource.Resource.EDemNameMaxLength);
                    }
                    bool invalid;
                    ReplaceInvalidCharacters(text, out invalid);
                    if (invalid)
                    {
                        return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameNameInvalidCharError);
                    }
                    break;
                case PropNameModel:
                    if (!uint.TryParse(text, out number))
                    {
                        return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameModelInvalidCharError);
                    }
                    if (EDemProductDefinitionResource.Resource.FindEDemOrDefault(number) == null)
                    {
                        return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameModelUnknownError);
                    }
                    break;
                case PropNameSerial:
                    if (!uint.TryParse(text, out number))
                    {
                        return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameSerialInvalidError);
                    }
                    if (number == 0)
                    {
                        return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameSerialZeroError);
                    }
                    break;
                default:
                    return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameNone);
            }
            return SetItemError(propertyName, value, null);
        }
    }
}
