using System;
using System.Runtime.InteropServices;
using System.Security;
using Garrezo.Objects;

// Members of this module that its code calls but that were not decompiled with it: the managed
// settings helpers beside CLR_AddIntVar/CLR_GetIntVar, and the native functions of the lost
// dataxfer core, which the stand-in library NativeCore provides.
internal partial class Module1
{
    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void ProcessGroupData(CDataxferApp* p, GROUP_DATA* GroupDataPtr, int iStartLine, int iGroup, int iFirstChannel, int iLastChannel);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", EntryPoint = "new", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void* @new(ulong size);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe void delete(void* p, ulong size);

    /// <summary>Appends a copy of the text to a native string array.</summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("NativeCore", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    internal extern static unsafe int CStringArray_Add(CStringArray* pArray, sbyte* szText);

    /// <summary>
    /// SYSTEM_TIME begins with the Win32 SYSTEMTIME fields (16-bit year, month, day of week, day,
    /// hour, minute, second, milliseconds); the zone and offset are left as the caller passed them.
    /// </summary>
    internal static unsafe void ConvertSystemTimeWithZone(CDataxferApp* p, SYSTEM_TIME* pST, ref DateTime dtRDT, ref TimeSpan offset, ref string timeZone)
    {
        ushort* st = (ushort*)pST;
        dtRDT = new DateTime(st[0], st[1], st[3], st[4], st[5], st[6], st[7]);
    }

    internal static unsafe void CLR_AddBinaryVar(sbyte* szName, byte* ucVal, int iSize)
    {
        byte[] value = new byte[iSize];
        Marshal.Copy((IntPtr)ucVal, value, 0, iSize);
        SettingsHelper.AddSetting(new string(szName), value);
    }

    /// <summary>Copies at most iSize bytes of the stored value; a missing value copies nothing.</summary>
    internal static unsafe void CLR_GetBinaryVar(sbyte* szName, byte* ucVal, int iSize)
    {
        byte[] value = SettingsHelper.GetBlob(new string(szName));
        if (value != null)
        {
            Marshal.Copy(value, 0, (IntPtr)ucVal, Math.Min(iSize, value.Length));
        }
    }

    internal static unsafe void CLR_GetSettingsList(CStringArray* pNameList)
    {
        foreach (string name in SettingsHelper.GetSettingsList())
        {
            IntPtr text = Marshal.StringToHGlobalAnsi(name);
            try
            {
                CStringArray_Add(pNameList, (sbyte*)text);
            }
            finally
            {
                Marshal.FreeHGlobal(text);
            }
        }
    }
}

namespace Garrezo.Dataxfer
{
    unsafe public partial class SettingsHelperWrapper
    {
        public SettingsHelperWrapper()
        {
            this.objSettings = (CSettingsHelper*)Marshal.AllocHGlobal(sizeof(CSettingsHelper));
        }

        /// <summary>The destructor's body: releases the native helper.</summary>
        private void abf()
        {
            if (this.objSettings != null)
            {
                Marshal.FreeHGlobal((IntPtr)this.objSettings);
                this.objSettings = null;
            }
        }
    }
}
