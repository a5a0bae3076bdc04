/*
 * Defines a closed set of signal kinds as static instances of a struct. Each instance pairs
 * display text, a SignalTypeEnum value, a flag saying whether it is initially calibrated, and an
 * optional Guid. Identity, equality and the hash code depend only on the enum value. Explicit
 * conversions from a string, enum, Guid or byte search AllSignalTypes in list order, return the
 * first match, and throw InvalidCastException when nothing matches. The byte conversion passes
 * through the enum, and the byte form is what SignalTypeExtensions writes to binary streams.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garrezo.Objects
{
    public struct SignalType
    {
        /// <summary>
        /// Static initializers run in the order they are written, so these instances exist before
        /// AllSignalTypes below collects them. Moving that array above them would fill it with
        /// default values.
        /// </summary>
        public static readonly SignalType AirwayFlow = new SignalType("Airway flow", SignalTypeEnum.AirwayFlow, true);
        /// <summary>
        /// Instances created without a Guid argument keep Guid.Empty.
        /// </summary>
        public static readonly SignalType LungPressure = new SignalType("Lung pressure", SignalTypeEnum.LungPressure, true, new System.Guid("fc234cb7-e151-4fc6-abb6-97edb43c020d"));
        public static readonly SignalType BoxFlow = new SignalType("Box flow", SignalTypeEnum.BoxFlow, true);
        public static readonly SignalType BloodPressure = new SignalType("BP", SignalTypeEnum.BloodPressure, true, new System.Guid("183fc54d-21b3-46b7-88c3-5e2cf6ddb5f6"));
        /// <summary>
        /// BloodPressure, Ecg, Emg, Eeg, Eng and Eog share one Guid. Converting that Guid back
        /// therefore always gives BloodPressure, because it comes first in AllSignalTypes.
        /// </summary>
        public static readonly SignalType Ecg = new SignalType("ECG", SignalTypeEnum.Ecg, true, new System.Guid("183fc54d-21b3-46b7-88c3-5e2cf6ddb5f6"));
        public static readonly SignalType Emg = new SignalType("EMG", SignalTypeEnum.Emg, true, new System.Guid("183fc54d-21b3-46b7-88c3-5e2cf6ddb5f6"));
        public static readonly SignalType Eeg = new SignalType("EEG", SignalTypeEnum.Eeg, true, new System.Guid("183fc54d-21b3-46b7-88c3-5e2cf6ddb5f6"));
        public static readonly SignalType Eng = new SignalType("ENG", SignalTypeEnum.Eng, true, new System.Guid("183fc54d-21b3-46b7-88c3-5e2cf6ddb5f6"));
        public static readonly SignalType Eog = new SignalType("EOG", SignalTypeEnum.Eog, true, new System.Guid("183fc54d-21b3-46b7-88c3-5e2cf6ddb5f6"));
        public static readonly SignalType AmbientPressure = new SignalType("AmbientPressue", SignalTypeEnum.AmbientPressure, true, new System.Guid("3c102fe5-40d3-474e-b3c2-afaf97be7812"));
        public static readonly SignalType Activity = new SignalType("Activity", SignalTypeEnum.Activity, true, new System.Guid("f6c355a6-bb74-427a-a563-6c19d3f3c759"));
        public static readonly SignalType SignalStrength = new SignalType("SignalStrength", SignalTypeEnum.SignalStrength, true, new System.Guid("c53b92f1-d5b0-467d-b097-0dd62a8b5b60"));
        public static readonly SignalType BatteryVoltage = new SignalType("Battery (Volts)", SignalTypeEnum.BatteryVoltage, true, new System.Guid("4ff328ef-5ebc-4ca0-8c72-024eaaeac6bf"));
        public static readonly SignalType BatteryLifeRemaining = new SignalType("Battery (Days)", SignalTypeEnum.BatteryLifeRemaining, true, new System.Guid("e41bbc31-535b-4f67-92c8-ad25f58dd248"));
        public static readonly SignalType BatteryDaysRemaining = new SignalType("Battery (%)", SignalTypeEnum.BatteryDaysRemaining, true, new System.Guid("7eb16a8d-7867-46ed-bf5e-056f776aeb99"));
        public static readonly SignalType OnTime = new SignalType("On Time", SignalTypeEnum.OnTime, true, new System.Guid("df06110a-75f1-49b7-9b1b-983411014b08"));
        public static readonly SignalType Impedance = new SignalType("Impedance", SignalTypeEnum.Impedance, true, new System.Guid("5cd8a323-296b-4cb6-911c-2631d0d4c445"));
        public static readonly SignalType LeftVentricularPressure = new SignalType("LeftVentricularPressure", SignalTypeEnum.LeftVentricularPressure, true, new System.Guid("5aeb23cf-0a19-47fd-90e5-64a12ec9f281"));
        /// <summary>
        /// This and the other instances without a Guid all hold Guid.Empty. Converting Guid.Empty
        /// therefore returns AirwayFlow, the first such entry in AllSignalTypes.
        /// </summary>
        public static readonly SignalType VentricularPressure = new SignalType("Ventricular Pressure", SignalTypeEnum.VentricularPressure, true);
        public static readonly SignalType VenousPressure = new SignalType("Venous Pressure", SignalTypeEnum.VenousPressure, true);
        public static readonly SignalType BloodFlow = new SignalType("Blood Flow", SignalTypeEnum.BloodFlow, true);
        public static readonly SignalType ArterialPressure = new SignalType("Arterial Pressure", SignalTypeEnum.ArterialPressure, true);
        public static readonly SignalType Temperature = new SignalType("Temperature", SignalTypeEnum.Temperature, true, new System.Guid("9ef82c88-86e0-4125-af1c-c9cf10f54c72"));
        public static readonly SignalType Humidity = new SignalType("Humidity", SignalTypeEnum.Humidity, true);
        public static readonly SignalType BiasFlow = new SignalType("BiasFlow", SignalTypeEnum.BiasFlow, true);
        public static readonly SignalType AerosolConcentration = new SignalType("AerosolConcentration", SignalTypeEnum.AerosolConcentration, true);
        public static readonly SignalType Tension = new SignalType("Tension", SignalTypeEnum.Tension, true);
        /// <summary>
        /// Glucose and Unknown are the only instances created with IsInitiallyCalibrated set to
        /// false.
        /// </summary>
        public static readonly SignalType Glucose = new SignalType("Glucose", SignalTypeEnum.Glucose, false, new System.Guid("33a3f913-4a2a-4e03-a21b-28a7411f5dbf"));
        public static readonly SignalType Unknown = new SignalType("Unknown", SignalTypeEnum.Unknown, false, new System.Guid("8792f942-01f1-45ad-a0ea-b481baa30fe3"));
        /// <summary>
        /// Every lookup and Enumerate read this array, so a new instance must be added here as
        /// well. Its order decides which entry wins when several entries share a Guid.
        /// </summary>
        private static readonly SignalType[] AllSignalTypes = new SignalType[]
        {
           AirwayFlow,
           LungPressure,
           BoxFlow,
           BloodPressure,
           Ecg,
           Emg,
           Eeg,
           Eng,
           Eog,
           AmbientPressure,
           Activity,
           SignalStrength,
           BatteryVoltage,
           BatteryLifeRemaining,
           BatteryDaysRemaining,
           OnTime,
           Impedance,
           LeftVentricularPressure,
           VentricularPressure,
           VenousPressure,
           ArterialPressure,
           BloodFlow,
           Temperature,
           Humidity,
           BiasFlow,
           AerosolConcentration,
           Tension,
           Glucose,
           Unknown
        };
        private readonly string _asString;
        private readonly SignalTypeEnum _e;
        private readonly System.Guid _guid;
        /// <summary>
        /// Public readonly field, set only by the constructor.
        /// </summary>
        public readonly bool IsInitiallyCalibrated;
        /// <summary>
        /// The constructor is private, so the named instances are the only ones built with data.
        /// default(SignalType) still exists: its text is null and its enum value is 0, so it equals
        /// whichever instance has enum value 0.
        /// </summary>
        private SignalType(string s, SignalTypeEnum e, bool isInitiallyCalibrated, System.Guid guid = default(System.Guid))
        {
            this._asString = s;
            this._e = e;
            this.IsInitiallyCalibrated = isInitiallyCalibrated;
            this._guid = guid == System.Guid.Empty ? System.Guid.Empty : guid;
        }
        /// <summary>Enumerates all signal types.</summary>
        public static IEnumerable<SignalType> Enumerate()
        {
            // Yields the instances in AllSignalTypes order.
            return SignalType.AllSignalTypes;
        }
        /// <summary>Returns a string represention of the signal type.</summary>
        public override string ToString()
        {
            return this._asString;
        }
        /// <summary>Returns true if two signalType objects have the same value.</summary>
        public static bool operator ==(SignalType a, SignalType b)
        {
            // Both operators delegate to Equals, so two values with different text or Guid but the
            // same enum value compare equal.
            return a.Equals(b);
        }
        /// <summary>Returns true if two signalType objects do not have the same value.</summary>
        public static bool operator !=(SignalType a, SignalType b)
        {
            return !a.Equals(b);
        }
        /// <summary>Returns true if the object is a signalType object with the same value.</summary>
        public override bool Equals(object obj)
        {
            // A null or non-SignalType argument fails the type test and gives false.
            return obj is SignalType && this._e == ((SignalType)obj)._e;
        }
        /// <summary>Returns the hashcode for the object.</summary>
        public override int GetHashCode()
        {
            // The hash is the enum's integer value. This matches Equals, which compares only that
            // value.
            return (int)this._e;
        }
        /// <summary>Returns a signalType from a string.</summary>
        public static explicit operator SignalType(string name)
        {
            try
            {
                // Matches the display text exactly and case-sensitively, not the enum name. For
                // example, "BP" gives BloodPressure, while "BloodPressure" or "bp" throws.
                return SignalType.AllSignalTypes.First(st => st._asString == name);
            }
            catch
            {
                // First throws when no element matches; that exception is replaced here by an
                // InvalidCastException naming the input.
                throw new System.InvalidCastException(string.Format("Can't convert unknown signal type '{0}'", name));
            }
        }
        /// <summary>Returns a known signalType from a stype enum.</summary>
        public static explicit operator SignalType(SignalTypeEnum signalType)
        {
            try
            {
                // An enum value that has no entry in AllSignalTypes throws InvalidCastException.
                return SignalType.AllSignalTypes.First(st => st._e == signalType);
            }
            catch
            {
                throw new System.InvalidCastException(string.Format("Can't convert unknown signal type value '{0}'", signalType));
            }
        }
        /// <summary>Returns a known signalType from a guid.</summary>
        public static explicit operator SignalType(System.Guid signalTypeGuid)
        {
            try
            {
                // Every Guid without an entry throws, for example a random Guid.
                return SignalType.AllSignalTypes.First(st => st._guid == signalTypeGuid);
            }
            catch (System.Exception)
            {
                throw new System.InvalidCastException(string.Format("Can't convert unknown signal type guid '{0}'", signalTypeGuid));
            }
        }
        public static explicit operator SignalType(byte b)
        {
            // Goes byte to enum to lookup, so a byte that matches no listed enum value throws
            // InvalidCastException rather than producing a new value.
            return (SignalType)(SignalTypeEnum)b;
        }

        public static explicit operator byte(SignalType s)
        {
            // Inverse of the byte conversion above; SignalTypeExtensions uses it to write a signal
            // type as one byte.
            return (byte)s._e;
        }

        public static IEnumerable<SignalType> FromStrings(IEnumerable<string> source)
        {
            // Select is lazy, so an unknown string throws only when the result is enumerated, not
            // when FromStrings is called.
            return source.Select(x => (SignalType)x);
        }

        public static IEnumerable<string> ToStrings(IEnumerable<SignalType> source)
        {
            return source.Select(x => x.ToString());
        }

        public static IEnumerable<SignalType> FromSignalTypeEnum(IEnumerable<SignalTypeEnum> source)
        {
            // Also lazy; an unlisted enum value throws only when the result is enumerated.
            return source.Select(x => (SignalType)x);
        }
    }
}
