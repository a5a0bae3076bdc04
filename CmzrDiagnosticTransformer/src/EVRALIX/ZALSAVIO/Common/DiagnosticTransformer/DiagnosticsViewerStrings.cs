namespace EVRALIX.ZALSAVIO.Common.DiagnosticTransformer
{
   /// <summary>
   /// Constants of the diagnostic viewer: the Internet Explorer WebBrowser control's ProgID, the
   /// service id SID_SWebBrowserApp, and the settings file with the XPath of its pro-diagnostics
   /// flag (the file's name and path are not in the first commit: no file, no pro diagnostics).
   /// </summary>
   internal static class DiagnosticsViewerStrings
   {
      public const string WebBrowserCtrlProgId = "Shell.Explorer.2";
      public const string S_WEBBROWSER_APP = "0002DF05-0000-0000-C000-000000000046";
      public const string LwSettings = "";
      public const string LwXPathOptions = "";
   }
}
