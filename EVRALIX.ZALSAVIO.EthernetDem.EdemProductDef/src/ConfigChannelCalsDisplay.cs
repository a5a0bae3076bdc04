/*
 * Describes how each calibration slot is shown and edited: its label, hover text, visibility,
 * index and reference index. It also holds a validation parameter string, which is parsed into a
 * lookup dictionary whenever it is set. Static helpers create arrays of default entries and count
 * the displayed ones, and instance helpers read named parameters as text or as a float.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef
{
    /// <summary>
    /// class containing additional metadata information about the calibration values in an array format
    /// </summary>
    public class ConfigChannelCalsDisplay
    {
        #region Fields
        /// <summary>A calibration that may take any value, zero and either sign, counts as validated when changed.</summary>
        public const string ValidationRangeNegPosParam = EdemCalFloatsMappingInfo.ValidationParamNameZeroAllowed;
        /// <summary>
        /// Rebuilt from the string on every ValidationParams assignment; the constructor's
        /// assignment of an empty string builds it before any lookup runs.
        /// </summary>
        private Dictionary<string, string> _validationParams;
        private string _validationParamString = string.Empty;
        #endregion

        #region Constructor
        public ConfigChannelCalsDisplay() : base()
        {
            //Initialize the values with nominal values at the beginning of the object construction process
            this.CalLabel = string.Empty;
            this.CalHoverText = string.Empty;
            this.IsCalDisplayed = false;
            this.CalIndex = 0;
            this.CalRefIndex = 0;
            this.IsCalRefEditable = false;
            this.ValidationParams = string.Empty;
        }

        #endregion
        #region Properties and Fields

        public string CalLabel { get; set; }
        public bool IsCalDisplayed { get; set; }
        public string CalHoverText { get; set; }
        public uint CalIndex { get; set; }
        public uint CalRefIndex { get; set; }
        public bool IsCalRefEditable { get; set; }
        public string ValidationParams
        {
            get
            {
                return _validationParamString;
            }
            set
            {
                _validationParamString = value;
                _validationParams = EdemCalFloatsMappingInfo.ValidationParamsToDictionary(value);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Every element is a new default instance, not null; with the default count of 5 the
        /// result holds five entries.
        /// </summary>
        public static ConfigChannelCalsDisplay[] NewArray(int count = 5)
        {
            var newObjects = new ConfigChannelCalsDisplay[count];
            for (int i = 0; i < count; i++)
            {
                newObjects[i] = new ConfigChannelCalsDisplay();
            }

            return newObjects;
        }

        public static int NumDisplayedCals(ConfigChannelCalsDisplay[] displayCals)
        {
            return displayCals.Count(d => d.IsCalDisplayed);
        }

        public bool HasValidationParam(string name)
        {
            // The name is lowercased before lookup, so it matches only keys stored in lower case.
            return _validationParams.ContainsKey(name.ToLower());
        }

        public string ValidationParamAsString(string name)
        {
            if (!this.HasValidationParam(name))
            {
                return null;
            }

            return _validationParams[name.ToLower()];
        }

        public float ValidationParamAsFloat(string name)
        {
            string paramValue = this.ValidationParamAsString(name);
            if (!string.IsNullOrWhiteSpace(paramValue))
            {
                return (float)System.Convert.ToDouble(paramValue, System.Globalization.CultureInfo.InvariantCulture);
            }

            return Single.NaN;
        }
        #endregion
    }
}
