/*
 * Declares an internal assembly attribute whose constructor takes a version string and ignores it,
 * then applies it to the assembly, suppressing two assembly-level design warnings.
 */
using System;
using System.Diagnostics.CodeAnalysis;

[assembly: SuppressMessage("Microsoft.Design", "CA1016:MarkAssembliesWithAssemblyVersion", Justification = "<Pending>")]
[assembly: SuppressMessage("Microsoft.Design", "CA1014:MarkAssembliesWithClsCompliant", Justification = "<Pending>")]
// MSBuild will update this.
[assembly: App.UrlCache.AssemblyInfoAttribute("2.0.18108.5")]

namespace App.UrlCache
{
	internal class AssemblyInfoAttribute : Attribute
	{
		public AssemblyInfoAttribute(string str)
		{
		}
	}
}
