/*
 * Holds the owner window handle for an attributes dialog.
 */
using System;

class AttributeDlgDisplayer
{
    public IntPtr hwndAttributesOwner;
}
