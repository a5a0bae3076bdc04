using System;
using System.Runtime.InteropServices;

namespace App.UrlCache
{
/// <summary>
/// IServiceProvider of the Internet Explorer WebBrowser control (its ActiveXInstance), asked by
/// the diagnostic viewer for the browser and its connection point (Windows COM only).
/// </summary>
[ComImport()]
[Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IActiveXBrowser
{
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object QueryService(ref Guid guidService, ref Guid riid);
}
}
