/*
 * Declares P/Invoke entry points into sx32w.dll as static methods of a class that cannot be
 * instantiated. Every method except RNBOsproCleanup and RNBOsproEnumServer takes a caller-owned
 * packet byte array first. The caller therefore keeps one buffer and passes it to each call, with
 * results coming back through ref, out and array arguments. Every method except RNBOsproCleanup
 * returns a 16-bit value.
 */
using System.Runtime.InteropServices;

public sealed class SuperproNativeApi
{
    /// <summary>
    /// PreserveSig = true returns the native 16-bit value unchanged instead of turning it into an
    /// exception. packetSize tells the native side how large the packet array is.
    /// </summary>
    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproFormatPacket(byte[] packet, uint packetSize);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproInitialize(byte[] packet);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproFindFirstUnit(byte[] packet, ushort developerID);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproFindNextUnit(byte[] packet);

    /// <summary>
    /// data is passed by reference, so the value read at address comes back in the caller's
    /// variable.
    /// </summary>
    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproRead(byte[] packet, ushort address, ref ushort data);

    /// <summary>
    /// Like RNBOsproRead, but accessCode is also passed by reference, so the native side can fill
    /// both data and accessCode.
    /// </summary>
    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproExtendedRead(byte[] packet, ushort address, ref ushort data, ref byte accessCode);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproWrite(byte[] packet, ushort writePassword, ushort address, ushort data, byte accessCode);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproOverwrite(byte[] packet, ushort writePassword, ushort overwritePassword1, ushort overwritePassword2, ushort address, ushort data, byte accessCode);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproDecrement(byte[] packet, ushort writePassword, ushort address);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproActivate(byte[] packet, ushort writePassword, ushort activatePassword1, ushort activatePassword2, ushort address);

    /// <summary>
    /// queryData and response are marshaled as plain byte arrays. They should be at least length
    /// bytes, and response32 returns a 32-bit value through its reference.
    /// </summary>
    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproQuery(byte[] packet, ushort address, byte[] queryData, byte[] response, ref uint response32, ushort length);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproGetFullStatus(byte[] packet);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproGetVersion(byte[] packet, ref byte majVerion, ref byte minVersion, ref byte revision, ref byte osDrvrType);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproGetKeyType(byte[] packet, ref int keyFamily, ref int formFactor, ref int memUsed);

    /// <summary>
    /// Takes no packet and returns nothing, so it gives no status back to check.
    /// </summary>
    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern void RNBOsproCleanup();

    /// <summary>
    /// hardLimit is an out parameter, so any value it held before the call is ignored.
    /// </summary>
    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproGetHardLimit(byte[] packet, out ushort hardLimit);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproGetSubLicense(byte[] packet, ushort address);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproReleaseLicense(byte[] packet, ushort address, ref ushort numSubLic);

    /// <summary>
    /// CharSet.Ansi and LPStr marshal serverName as a null-terminated ANSI string.
    /// </summary>
    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproSetContactServer(byte[] packet, [MarshalAs(UnmanagedType.LPStr)] string serverName);

    /// <summary>
    /// The native side writes into serverNameBuffer, and serverNameBufferSize gives its capacity,
    /// so the array must be allocated at least that large.
    /// </summary>
    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproGetContactServer(byte[] packet, byte[] serverNameBuffer, uint serverNameBufferSize);

    /// <summary>
    /// No packet is used here. nsproServerInfo is a caller buffer for results, and numServerInfo is
    /// passed by reference.
    /// </summary>
    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproEnumServer(int enumFlag, ushort developerID, byte[] nsproServerInfo, ref ushort numServerInfo);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproGetKeyInfo(byte[] packet, ushort developerID, ushort keyIndex, byte[] nsproMonitorInfo);

    /// <summary>
    /// Unlike RNBOsproGetKeyInfo, this takes 32-bit IDs and an explicit buffer size for
    /// nsproMonitorInfoEx.
    /// </summary>
    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproGetKeyInfoEx(byte[] packet, uint developerID, uint keyIndex, uint subLicAddress, byte[] nsproMonitorInfoEx, uint size);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproSetProtocol(byte[] packet, int protocol);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproSetHeartBeat(byte[] packet, int heartBeatValue);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproSetSharedLicense(byte[] packet, ushort shareMainLic, ushort shareSubLic);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproCheckTerminalService(byte[] packet, int termserv);

    [DllImport("sx32w.dll", CharSet = CharSet.Ansi, PreserveSig = true)]
    public static extern ushort RNBOsproSetDeveloperCode(byte[] packet, byte[] devCode, uint size);

    /// <summary>
    /// The private constructor prevents instances, so the class serves only as a holder for the
    /// static declarations.
    /// </summary>
    private SuperproNativeApi()
    {
    }
}
