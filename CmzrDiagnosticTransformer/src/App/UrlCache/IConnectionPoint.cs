using System;
using System.Runtime.InteropServices;

namespace App.UrlCache
{
/// <summary>
/// The browser's connection point the diagnostic viewer registers its IWindowAuthenticate sink
/// with (Windows COM; the viewer's browser part runs on Windows only).
/// </summary>
[ComImport()]
[Guid("B196B286-BAB4-101A-B69C-00AA00341D07")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IConnectionPoint
{
    void Advise(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] object pUnkSink, ref uint pdwCookie);

    void Unadvise(uint dwCookie);
}
}
