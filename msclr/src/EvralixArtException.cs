/*
 * Exception for an ART error that stores the numeric code, subject, signal and detail text, and
 * also formats all four into its message.
 */
using System;

class EvralixArtException : Exception
{
    private uint m_arCode;
    private string m_Subject;
    private string m_Signal;
    private string m_Info;
    
    public EvralixArtException(uint arCode, string subject, string signal, string info)
        : base(string.Format("ART error {0}: subject {1}, signal {2}: {3}", arCode, subject, signal, info))
    {
        m_arCode = arCode;
        m_Subject = subject;
        m_Signal = signal;
        m_Info = info;
    }
}
