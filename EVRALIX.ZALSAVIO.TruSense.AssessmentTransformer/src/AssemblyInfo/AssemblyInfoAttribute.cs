using System;
using System.Reflection;
using System.Runtime.InteropServices;
using AssemblyInfo;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle ("AssessmentTransformer")]
[assembly: AssemblyDescription ("Assessment Transformer")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany ("EVRALIX")]
[assembly: AssemblyProduct ("TruSense")]
[assembly: AssemblyCopyright ("Copyright (c) Contoso Systems 2014")]
[assembly: AssemblyTrademark ("EVRALIX")]
[assembly: AssemblyCulture("")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible (false)]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid ("f9cc68dd-7cea-43aa-9cbc-1c219752b036")]

namespace AssemblyInfo
{
	/// <summary>
	/// Nothing here
	/// </summary>
	class AssemblyInfoAttribute : Attribute
	{
		public AssemblyInfoAttribute (string str) { }
	}
}
