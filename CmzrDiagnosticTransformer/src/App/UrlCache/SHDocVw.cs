using System.Runtime.InteropServices;

// Interop for the Internet Explorer browser (shdocvw.dll, Windows only): the members the
// diagnostic viewer calls.
namespace SHDocVw
{
/// <summary>
/// IWebBrowser2, reached through IDispatch.
/// </summary>
[ComImport()]
[Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
internal interface WebBrowser
{
    [DispId(551)]
    bool Silent { get; set; }
}
}
