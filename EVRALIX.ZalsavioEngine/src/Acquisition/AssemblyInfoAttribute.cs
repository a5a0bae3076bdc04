/*
 * Sets the assembly's version, product, title and trademark, and has log4net load its
 * configuration from web.config and reload it when that file changes. The custom attribute accepts
 * one string and keeps nothing from it.
 */
#region Using directives

using log4net.Config;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Resources;
using System;
using Acquisition;

#endregion

[assembly: AssemblyInfoAttribute("http://www.vendor.example")]
[assembly: AssemblyVersion("2.0.18108.5")]
[assembly: XmlConfigurator(Watch = true, ConfigFile = "web.config")]

[assembly: AssemblyProduct("ZalsavioEngine")]
[assembly: AssemblyTitle("ZalsavioEngine")]
[assembly: AssemblyTrademark("Example Vendor Corp.")]
[assembly: AssemblyFileVersion("2.0.18108.5")]

namespace Acquisition
{
    [AttributeUsage(AttributeTargets.Assembly)]
    internal class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(string str)
        {
        }
    }
}
