/*
 * Forwards save events to a native variability UI object whose pointer must stay valid for as long
 * as events can fire.
 */
using System;

class VariabilityMessageHandler
{
    private unsafe VariabilityUIImpl* m_pParent;

    public unsafe VariabilityMessageHandler(VariabilityUIImpl* parent)
    {
        m_pParent = parent;
    }

    public unsafe void OnSave(object sender, EventArgs e)
    {
        m_pParent->SaveData();
    }
}
