/*
 * Holds the settings for one derived parameter: its enable flags, its digital display label and
 * colours, and its alarm limits. All of them are serialized as data contract members. Clone
 * returns a shallow copy of the whole object. CopySettings copies only the enable flags and alarm
 * limits from another instance, so a group of parameters can share one set of settings while each
 * keeps its own identity and display look.
 */
using System;
using System.Runtime.Serialization;

namespace Garrezo.Objects
{
    [DataContract]
    public class DerivedParameter : ICloneable
    {
        /// <summary>
        /// New instances start with text colour 255 and background 0, and every other member keeps
        /// its type default. DataContractSerializer does not run this constructor when
        /// deserializing, so these values do not fill members that are missing from a stored
        /// payload.
        /// </summary>
        public DerivedParameter()
        {
            DigitalDisplayTextColor = 255;
            DigitalDisplayBackgroundColor = 0;
        }

        [DataMember]
        public int Index
        {
            get;
            set;
        }

        [DataMember]
        public string Name
        {
            get;
            set;
        }

        [DataMember]
        public bool IsEnabled
        {
            get;
            set;
        }

        [DataMember]
        public bool IsStandardDeviationEnabled
        {
            get;
            set;
        }

        [DataMember]
        public bool IsDigitalDisplayEnabled
        {
            get;
            set;
        }

        [DataMember]
        public string DigitalDisplayLabel
        {
            get;
            set;
        }

        [DataMember]
        public int DigitalDisplayTextColor
        {
            get;
            set;
        }

        [DataMember]
        public int DigitalDisplayBackgroundColor
        {
            get;
            set;
        }

        [DataMember]
        public bool IsAlarmEnabled
        {
            get;
            set;
        }

        [DataMember]
        public float AlarmLowValue
        {
            get;
            set;
        }

        [DataMember]
        public float AlarmHighValue
        {
            get;
            set;
        }

        /// <summary>
        /// Every member is a value type or an immutable string, so the shallow copy acts as an
        /// independent copy.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Copies six members: the four enable flags and both alarm limits. Index, Name,
        /// DigitalDisplayLabel and the two colours stay unchanged. A null masterParameter throws a
        /// NullReferenceException at the first read.
        /// </summary>
        public void CopySettings(DerivedParameter masterParameter)
        {
            this.IsEnabled = masterParameter.IsEnabled;
            this.IsStandardDeviationEnabled = masterParameter.IsStandardDeviationEnabled;
            this.IsDigitalDisplayEnabled = masterParameter.IsDigitalDisplayEnabled;
            this.IsAlarmEnabled = masterParameter.IsAlarmEnabled;
            this.AlarmLowValue = masterParameter.AlarmLowValue;
            this.AlarmHighValue = masterParameter.AlarmHighValue;
        }
    }
}
