using System;
using System.IO;
using System.Reflection;

namespace A
{
    /// <summary>
    /// Help with minor obfuscation of embedded resource dll
    /// </summary>
    class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(string str) { }
    }
    #pragma warning disable 169  // do not complain about unused object
    #pragma warning disable 414  // do not complain about unassigned object

    class EmbeddedAssemblyLoader
    {
        private static readonly Assembly _embeddedAssembly;
        static EmbeddedAssemblyLoader()
        {
            AppDomain.CurrentDomain.ResourceResolve += OnResourceResolve;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            Assembly current = Assembly.GetExecutingAssembly();
            string resName = ResourceNameOf(current);
            _embeddedAssembly = Assembly.Load(resName);
        }

        /// <summary>
        /// Call this to have the static constructor run
        /// </summary>
        internal static void Touch()
        {
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly current = Assembly.GetExecutingAssembly();
            string resName = ResourceNameOf(current);

            if (args.Name.StartsWith(resName))
            {
                Stream stream = current.GetManifestResourceStream(resName);
                byte[] assemblyData = cfd80ec12507037815eba549bd791c232.c4ac6a9edd07d2b6d972de383aa658806(97, stream);
                return Assembly.Load(assemblyData);
            }

            return null;
        }

        private static string ResourceNameOf(Assembly assembly)
        {
            string name = assembly.FullName;
            int index = name.IndexOf(',');
            if (index >= 0)
                name = name.Substring(0, index);

            return name + '&';
        }

        private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            if (_embeddedAssembly != null)
            {
                foreach (string name in _embeddedAssembly.GetManifestResourceNames())
                    if (name == args.Name)
                        return _embeddedAssembly;

                return null;
            }

            return _embeddedAssembly;
        }



    } // type
    #pragma warning restore 169
    #pragma warning restore 414
}  // namespace
