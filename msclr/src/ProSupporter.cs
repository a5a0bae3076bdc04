using System;
using System.Runtime.InteropServices;
using Garrezo.Objects;

internal class ProSupporter : IProtocolSupporter
{
    /// <summary>
    /// The MDB methods are empty and perform no file access.
    /// </summary>
    public void LoadMdbFile(string path)    {	}
    public void SaveMdbFile(string path)    {   }

    /// <summary>The protocol is the native program's; it reads and writes it (NativeCore here).</summary>
    public unsafe void LoadProtocol(string path)
    {
        IntPtr text = Marshal.StringToHGlobalAnsi(path);
        try { Module1.LoadProtocolFile((sbyte*)text); }
        finally { Marshal.FreeHGlobal(text); }
    }

    public unsafe void SaveProtocol(string path)
    {
        IntPtr text = Marshal.StringToHGlobalAnsi(path);
        try { Module1.SaveProtocolFile((sbyte*)text); }
        finally { Marshal.FreeHGlobal(text); }
    }

    public unsafe string GetP3Version()
    {
        return new string(Module1.GetP3Version());
    }
}
