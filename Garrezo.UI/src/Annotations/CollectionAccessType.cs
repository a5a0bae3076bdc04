/*
 * Combinable access flags; UpdatedContent equals 6 and so also contains the ModifyExistingContent
 * bit.
 */
using System;

namespace Garrezo.UI.Annotations
{
    [Flags]
    public enum CollectionAccessType
    {
        None=0,
        Read=1,
        ModifyExistingContent=2,
        UpdatedContent=ModifyExistingContent|4
    }
}
