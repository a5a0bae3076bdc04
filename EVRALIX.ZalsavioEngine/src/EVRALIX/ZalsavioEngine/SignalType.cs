using System;
using EVRALIX.Common.Zalsavio;

namespace EVRALIX.ZalsavioEngine
{
    /// <summary>
    /// Attributes of a ZalsaVio signal type.
    /// </summary>
    public class SignalType : IZalsavioSignalType
    {
        #region Implementation of IZalsavioSignalType

        /// <summary>
        /// A GUID that identifies the signal type.
        /// </summary>
        public Guid SignalTypeId
        {
            // Identifies the signal type. An unset value stays Guid.Empty.
            get;
            set;
        }

        /// <summary>
        /// Text description of the signal type.
        /// </summary>
        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Signal units (e.g. psi, g, degrees, etc.)
        /// </summary>
        public string Units
        {
            get;
            set;
        }

        /// <summary>
        /// Sample rate, in Hz.
        /// </summary>
        public long SampleRate
        {
            // Sample rate in Hz, stored as a long, so fractional rates cannot be held.
            get;
            set;
        }

        /// <summary>
        /// A GUID that identifies the algorithm used for this signal type, if any.
        /// </summary>
        public Guid Algorithm
        {
            // Holds Guid.Empty when no algorithm is set.
            get;
            set;
        }

        /// <summary>
        /// A GUID that identifies the preprocessor used for this signal type, if any.
        /// </summary>
        public Guid Preprocessor
        {
            // Holds Guid.Empty when no preprocessor is set.
            get;
            set;
        }

        /// <summary>
        /// The cutoff frequency for low pass filtering.
        /// </summary>
        public float FilterCutoff
        {
            get;
            set;
        }

        /// <summary>
        /// Lower limit of signal values.
        /// </summary>
        public float LowerLimit
        {
            // Nothing here checks that LowerLimit is not greater than UpperLimit.
            get;
            set;
        }

        /// <summary>
        /// Upper limit of signal values.
        /// </summary>
        public float UpperLimit
        {
            get;
            set;
        }

        /// <summary>
        /// Signal family enumeration value associated with this signal type.
        /// </summary>
        public SignalFamily Family
        {
            get;
            set;
        }

        /// <summary>
        /// True if this signal type should have ambient pressure subtracted from all incoming pressure packets.
        /// </summary>
        public bool SubtractAmbientPressure
        {
            get;
            set;
        }

        #endregion
    }
}
