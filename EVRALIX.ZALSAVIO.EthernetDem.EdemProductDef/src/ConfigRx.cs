using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// A receiver (Rx) an implant is heard through. Connected is not stored: the transformer sets it from the
    /// receivers the eDEM reports.
    /// </summary>
    [Serializable]
    public class ConfigRx : ConfigBase<ConfigRx>
    {
        public const string PropNameModel = "Model";
        public const string PropNameSerial = "Serial";
        public const string PropNameConnected = "Connected";

        private uint _model;
        private uint _serial;
        [NonSerialized]
        private bool _connected;

        [XmlAttribute]
        [Category("1 - Identity")]
        [Description("Model number of the receiver")]
        public uint Model { get { return _model; } set { SetNotifiableField(ref _model, value, PropNameModel); } }

        [XmlAttribute]
        [Category("1 - Identity")]
        [Description("Serial number of the receiver")]
        public uint Serial { get { return _serial; } set { SetNotifiableField(ref _serial, value, PropNameSerial); } }

        [XmlIgnore]
        [Browsable(false)]
        public string ModelName
        {
            get { return EDemProductDefinitionResource.Resource.GetReceiverModelName(Model); }
        }

        [XmlIgnore]
        [Browsable(false)]
        public bool Connected { get { return _connected; } set { SetNotifiableField(ref _connected, value, PropNameConnected); } }

        /// <summary>
        /// The implant whose receiver list holds this one.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public ConfigImplant Implant
        {
            get { return Parent as ConfigImplant; }
        }

        /// <summary>
        /// Id of the receiver on the wire: model in the upper 32 bits, serial in the lower 32 (as ConfigImplant.AggregateImplantId).
        /// </summary>
        public ulong DeviceId()
        {
            return (((ulong)Model) << 32) + Serial;
        }

        public string DefaultName()
        {
            return string.Format("{0} {1}", ModelName, Serial);
        }

        public override string ToString()
        {
            return DefaultName();
        }

        public override IList<string> ValidateThisObject()
        {
            var errors = new List<string>();
            var error = ValidatePropertyValue(PropNameModel, Model.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(error))
            {
                errors.Add(error);
            }
            error = ValidatePropertyValue(PropNameSerial, Serial.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(error))
            {
                errors.Add(error);
            }
            return errors;
        }

        public override string ValidatePropertyValue(string propertyName, object value)
        {
            uint number;
            switch (propertyName)
            {
                case PropNameModel:
                    if (!uint.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out number))
                    {
                        return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameModelInvalidCharError);
                    }
                    if (EDemProductDefinitionResource.Resource.FindReceiverInfo(number) == null)
                    {
                        return SetItemError(propertyName, value, EDemConfigValidationErrors.PropNameModelUnknownError);
                    }
                    break;
                case PropNameSerial:
                    if (!uint.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out number))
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
