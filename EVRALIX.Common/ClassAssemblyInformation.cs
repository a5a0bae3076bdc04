using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace EVRALIX.Common
{
    /// <summary>
    /// Product name and version of an assembly; without one, of the assembly that calls.
    /// </summary>
    public static class ClassAssemblyInformation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static String Product(Assembly assembly = null)
        {
            assembly = assembly ?? Assembly.GetCallingAssembly();
            AssemblyProductAttribute attribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
            return attribute != null && !String.IsNullOrWhiteSpace(attribute.Product) ? attribute.Product : assembly.GetName().Name;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static String Version(Assembly assembly = null)
        {
            assembly = assembly ?? Assembly.GetCallingAssembly();
            Version version = assembly.GetName().Version;
            return version != null ? version.ToString() : "0.0.0.0";
        }
    }
}
