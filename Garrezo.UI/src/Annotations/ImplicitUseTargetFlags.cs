/*
 * Target flags; Default is Itself (1), while WithMembers sets both bits (3).
 */
using System;

namespace Garrezo.UI.Annotations
{
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        Default=Itself,
        Itself=1,
        Members=2,
        WithMembers=Itself|Members
    }
}
