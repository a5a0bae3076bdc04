using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// eDem Info
    /// </summary>
    [Serializable]
    public class EDemInfo: ConfigBase<EDemInfo>
    {
        #region Private Fields
        private uint _model;

        /// <summary>
        /// Starts with a value from the string table rather than null, so a newly created instance
        /// can pass the empty-name check in validation.
        /// </summary>
        private string _modelname = AppSupport.StringResources.ReadString(1814);

        private string _userId;
        private string _password;
        private uint _configurationTimeSeconds;
        private string _latestKnownFirmwareVersion = AppSupport.StringResources.ReadString(9877);

        private ObservableCollection<uint> _supportedImplantModels;

        #endregion


        /// <exclucdefromcodecoverage />
        /// <summary>
        /// Initializes a new instance of the <see cref="EDemInfo"/> class.
        /// </summary>
        public EDemInfo()
        {
            // Initialize array of implants.
            EDemInfoInit();
        }

        /// <summary>
        /// To string overriden to display a bit more than class header
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("Edem: {0} ({1})", ModelName, Model);
        }

        /// <summary>
        /// Resets collections
        /// </summary>
        private void EDemInfoInit()
        {
            // A fresh collection is created on every call, so calling this on a clone breaks any
            // sharing with the source's collection.
            _supportedImplantModels = new ObservableCollection<uint>();
            // The base class receives the collection so that it is set up the same way as other
            // configuration collections.
            CollectionInit(_supportedImplantModels);
        }


        /// <summary>
        /// Clone this instance.
        /// </summary>
        /// <returns>Copy of this instance.</returns>
        public override object Clone()
        {
            // The base copy may still point at this instance's collection, so the clone replaces
            // it before adding any items.
            EDemInfo ret = (EDemInfo)base.Clone();

            // Initialize array of implants.
            ret.EDemInfoInit();

            // Copy child objects.
            foreach (uint implant in _supportedImplantModels)
            {
                // Model numbers are uint values, so adding each one gives a copy that changes
                // independently of the source.
                ret._supportedImplantModels.Add(implant);
            }

            return ret;
        }

        /// <summary>
        /// Model number of the eDEM e.g. 123-456-789
        /// </summary>
        [XmlAttribute]
        [Category("1 - Identity")]
        [Description("Model number of the eDEM")]
        public UInt32 Model
        {
            get { return _model; }
            set { _model = value; }
        }

        /// <summary>
        /// Model name of the eDEM e.g. GPX-121 
        /// </summary>
        [Category("1 - Identity")]
        [Description("Model Name of the eDEM - 15 characters max")]
        [XmlAttribute]
        public string ModelName
        {
            get { return _modelname; }
            set { _modelname = value; }
        }

        /// <summary>
        /// Latest Know Firmware version of the MX2
        /// </summary>
        [XmlAttribute]
        [Description("Most Recent MX2 Firmware Version")]
        [Category("2 - Property")]
        public string LatestKnownFirmwareVersion
        {
            get { return _latestKnownFirmwareVersion; }
            set { _latestKnownFirmwareVersion = value; }
        }

        /// <summary>
        /// User Id used to access the Diagnostic web pages of the Edems for this Edem model
        /// </summary>
        [XmlAttribute]
        [Description("User Id used to access the Diagnostic web pages of the Edems for this Edem model")]
        [Category("2 - Property")]
        public string UserId
        {
            get { return _userId; }
            set { _userId = value; }
        }

        /// <summary>
        /// Password used to access the Diagnostic web pages of the Edems for this Edem model
        /// </summary>
        [XmlAttribute]
        [Category("2 - Property")]
        [Description("Password used to access the Diagnostic web pages of the Edems for this Edem model")]
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// When configuring the eDEM, how many seconds does it take to complete
        /// </summary>
        [XmlAttribute]
        [Description("When configuring the eDEM, how many seconds does it take to complete")]
        [Category("2 - Property")]
        public uint ConfigurationTimeSeconds
        {
            get { return _configurationTimeSeconds; }
            set { _configurationTimeSeconds = value; }
        }

        /// <summary>
        /// Validate the data in this object.
        /// </summary>
        /// <returns>List of errors found.</returns>
        public override IList<String> ValidateThisObject()
        {
            var errors = new List<string>();

            // Zero is the default for an unset uint, so it is treated as missing.
            if (Model == 0)
                errors.Add("EDemInfo is missing the Model");

            if (String.IsNullOrWhiteSpace(ModelName))
                errors.Add("EDemInfo is missing the ModelName");

            // The null test stops an exception here when ModelName is null, a case already
            // reported by the check above.
            if (ModelName != null && ModelName.Length > 15)
                errors.Add("EDemInfo ModelName is too long - ModelName can only be 15 characters");

            // A missing user id is reported but does not stop the object from being used; the
            // message only warns that the diagnostic pages may not be reachable.
            if (String.IsNullOrWhiteSpace(UserId))
                errors.Add("UserId is null or whitespace - The diagnostic web page may not be accessible");
            // An empty list means the object passed every check.
            return errors;
        }
    }
}
