namespace EVRALIX.ZALSAVIO.Common.DiagnosticTransformer
{
   /// <summary>
   /// Addresses of a device's diagnostic pages. The pro format takes the IP address; the other
   /// takes the user name and the IP address (the viewer adds "http://" when a format has no scheme).
   /// The user name is not in the first commit.
   /// </summary>
   internal static class DiagnosticStrings
   {
      public const string ProDiagnosticURL = "https://{0}";
      public const string P100PlusDiagnosticURL = "{0}@{1}";
      public const string LwUsername = "";
   }
}
