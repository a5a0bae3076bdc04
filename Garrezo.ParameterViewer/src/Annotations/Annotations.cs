/*
 * Enumerations used by annotation attributes. The [Flags] enums use bit values so members can be
 * combined, and their composite members are unions of single bits.
 */
using System;

namespace Garrezo.ParameterViewer.Annotations
{
    public enum AssertionConditionType
    {
        IS_TRUE = 0,
        IS_FALSE = 1,
        IS_NULL = 2,
        IS_NOT_NULL = 3
    }

    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Equals 7, the union of bits 1, 2 and 4.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        Access = 1,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        InstantiatedNoFixedConstructorSignature = 8
    }

    [Flags]
    public enum ImplicitUseTargetFlags
    {
        Default = Itself,
        Itself = 1,
        Members = 2,
        WithMembers = Itself | Members
    }

    [Flags]
    public enum CollectionAccessType
    {
        None = 0,
        Read = 1,
        ModifyExistingContent = 2,
        /// <summary>
        /// Equals 6, so it also includes ModifyExistingContent.
        /// </summary>
        UpdatedContent = ModifyExistingContent | 4
    }
}
