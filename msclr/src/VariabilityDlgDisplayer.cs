/*
 * Holds the owner window handle for a variability dialog.
 */
using System;

class VariabilityDlgDisplayer
{
    public IntPtr hwndAttributesOwner;
}
