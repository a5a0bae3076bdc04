using System;
using System.Reflection;

namespace Garrezo.Objects
{
    /// <summary>
    /// A system "annotation";  an arbitrary piece of metadata that can be attached to any
    /// component of our code model: assemblies, modules, types, methods, constructors,
    /// properties, fields, parameters, return values, etc.
    /// </summary>
    /// <remarks>
    /// One reason you might want to attach extra information to a code element
    /// is so that you can specify that it should be processed in a special way.
    /// You might have a testing harness that looks for methods marked with a
    /// [Test] attribute, then calls those methods in order to test our code,
    /// or a serialization library that skips fields marked with the [NonSerialized]
    /// attribute. User-defined custom attributes can act as a kind of extensible
    /// enum; they allow developers to invent new categories of annotation that
    /// can then be treated in special ways by tools that understand them.
    /// </remarks>
    public class SignalTypeInfo : Attribute
    {
        /// <summary>
        /// Guid.Parse throws on a malformed ID string, and the error shows up when the attribute is
        /// read.
        /// </summary>
        public SignalTypeInfo(string signalTypeId, int algoCode)
        {
            SignalTypeId = Guid.Parse(signalTypeId);
            AlgorithmCode = algoCode;
        }

        public Guid SignalTypeId { get; private set; }

        public int AlgorithmCode { get; private set; }


        /// <summary>
        /// Returns the SignalTypeInfo annotation for the specific KnownZalsavioSignalType
        /// </summary>
        /// <returns></returns>
        public static SignalTypeInfo GetSignalTypeInfo(KnownZalsavioSignalType signalType)
        {

            // Reads the attribute from the enum field that has the same name as the value. A value
            // with no named member returns null.
            var memInfo = signalType.GetType().GetMember(signalType.ToString());

            if (memInfo.Length > 0)
            {
                var attributes = memInfo[0].GetCustomAttributes(typeof(SignalTypeInfo), false);

                if (attributes.Length > 0)
                {
                    // Only the first matching attribute is returned, and inherited attributes are
                    // not searched.
                    return ((SignalTypeInfo)attributes[0]);
                }
            }

            return null;
        }

    }
}
