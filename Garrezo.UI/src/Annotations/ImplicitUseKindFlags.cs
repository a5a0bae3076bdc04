/*
 * Combinable usage-kind flags; Default merges Access, Assign and
 * InstantiatedWithFixedConstructorSignature, so 1|2|4 gives 7.
 */
using System;

namespace Garrezo.UI.Annotations
{
    [Flags]
    public enum ImplicitUseKindFlags
    {
        Default=Access|Assign|InstantiatedWithFixedConstructorSignature,
        Access=1,
        Assign=2,
        InstantiatedWithFixedConstructorSignature=4,
        InstantiatedNoFixedConstructorSignature=8
    }
}
