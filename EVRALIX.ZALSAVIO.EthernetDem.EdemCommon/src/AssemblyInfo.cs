using System.Reflection;

[assembly: AssemblyTitle("EdemCommon")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyProduct("EdemCommon")]
[assembly: AssemblyCopyright("")]
[assembly: AssemblyTrademark("")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion("2.0.18108.5")]
[assembly: AssemblyFileVersion("1.0.0.0")]
