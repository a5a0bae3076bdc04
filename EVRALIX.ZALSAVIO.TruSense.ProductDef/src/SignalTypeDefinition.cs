/*
 * Holds the settings of one signal type (id, family, description, units, sample rate, filter
 * cutoff and lower and upper limits) as properties marked with XmlAttribute, so each value is
 * written as an attribute when the object is serialized to XML. The description starts as a
 * placeholder text. EnsureDescription replaces a null or whitespace description with the family
 * name, and runs in the parameterless constructor and on each copy made by Clone.
 */
using System;
using System.Xml.Serialization;
using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    public class SignalTypeDefinition : ConfigBase<SignalTypeDefinition>
    {
        #region Private Fields

        private Guid _signalTypeId;
        private ChannelSignalFamilys _family;
        private string _description = "No Description Available";
        private string _units;
        private long _sampleRate;
        private float _filterCutoff;
        private float _lowerLimit;
        private float _upperLimit;

        #endregion

        /// <summary>
        /// The call to this() runs first, so EnsureDescription sees the field initializer text and
        /// leaves it alone; the arguments are then assigned, which means a blank description passed
        /// here stays blank until the object is cloned.
        /// </summary>
        public SignalTypeDefinition(
            Guid signalTypeId,
            string description,
            ChannelSignalFamilys family,
            string units,
            long sampleRate,
            float filterCutoff,
            float lowerLimit,
            float upperLimit) : this()
        {
            _signalTypeId = signalTypeId;

            _description = description;

            _family = family;

            _units = units;

            _sampleRate = sampleRate;

            // the filter cutoff Hz
            _filterCutoff = filterCutoff;

            _lowerLimit = lowerLimit;

            _upperLimit = upperLimit;
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; here _family still has its enum
        /// default, but the description is never blank yet, so nothing is replaced.
        /// </summary>
        public SignalTypeDefinition()
        {
            EnsureDescription();
        }

        /// <summary>
        /// always be sure a description is present
        /// </summary>
        private void EnsureDescription()
        {
            // For example, with Description set to "  " and a family value of X, the next Clone
            // gives the copy a description of "X".
            if (string.IsNullOrWhiteSpace(_description))
            {
                _description = _family.ToString();
            }
        }

        public override object Clone()
        {
            // Only the copy is repaired; the original object keeps its blank description.
            SignalTypeDefinition dest = (SignalTypeDefinition)base.Clone();
            dest.EnsureDescription();

            return dest;
        }

        public override string ToString()
        {
            // A null or whitespace description prints as the literal text "NULL", so the result is
            // never empty.
            return string.Format(
                "{0}",
                (!string.IsNullOrWhiteSpace(_description)) ?
                _description :
                "NULL");
        }

        #region public fields

        /// <summary>
        /// Each property reads and writes its backing field directly, with no checks; in
        /// particular, the Description setter does not call EnsureDescription.
        /// </summary>
        [XmlAttribute]
        public Guid SignalTypeId
        {
            get
            {
                return _signalTypeId;
            }
            set
            {
                _signalTypeId = value;
            }
        }

        [XmlAttribute]
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        [XmlAttribute]
        public ChannelSignalFamilys Family
        {
            get
            {
                return _family;
            }
            set
            {
                _family = value;
            }
        }

        /// <remarks>the scaled units</remarks>
        [XmlAttribute]
        public string Units
        {
            get
            {
                return _units;
            }
            set
            {
                _units = value;
            }
        }

        /// <remarks>in Hz</remarks>
        [XmlAttribute]
        public long SampleRate
        {
            get
            {
                return _sampleRate;
            }
            set
            {
                _sampleRate = value;
            }
        }

        /// <remarks>in Hz</remarks>
        [XmlAttribute]
        public float FilterCutoff
        {
            get
            {
                return _filterCutoff;
            }
            set
            {
                _filterCutoff = value;
            }
        }

        [XmlAttribute]
        public float LowerLimit
        {
            get
            {
                return _lowerLimit;
            }
            set
            {
                _lowerLimit = value;
            }
        }

        [XmlAttribute]
        public float UpperLimit
        {
            get
            {
                return _upperLimit;
            }
            set
            {
                _upperLimit = value;
            }
        }
        #endregion
    }
}
