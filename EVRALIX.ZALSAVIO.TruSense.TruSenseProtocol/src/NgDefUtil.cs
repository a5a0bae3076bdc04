/*
 * Classifies implant self-test codes by the name of their ImplantPostErrorCodes member. Names
 * starting with PostError, PostFatal or PostInfo, in any letter case, map to Error, Fatal or Info.
 * Everything else maps to Unknown, including a raw value with no member.
 */
using System;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.TruSense.TruSenseProtocol
{
    public static class NgDefUtil
    {
        public static ImplantPostCodeClassifications ImplantPostCodeClsification(ushort value)
        {
            // The raw value is checked against the enum first, because ToString on an undefined
            // value yields digits that would match no prefix.
            if (Enum.IsDefined(typeof(ImplantPostErrorCodes), (int)value))
                return ImplantPostCodeClsification((ImplantPostErrorCodes)(int)value);

            return ImplantPostCodeClassifications.Unknown;
        }

        public static ImplantPostCodeClassifications ImplantPostCodeClsification(ImplantPostErrorCodes code)
        {
            if (code.ToString().StartsWith("PostError", StringComparison.OrdinalIgnoreCase))
                return ImplantPostCodeClassifications.Error;

            if (code.ToString().StartsWith("PostFatal", StringComparison.OrdinalIgnoreCase))
                return ImplantPostCodeClassifications.Fatal;

            if (code.ToString().StartsWith("PostInfo", StringComparison.OrdinalIgnoreCase))
                return ImplantPostCodeClassifications.Info;

            return ImplantPostCodeClassifications.Unknown;
        }



    }

}
