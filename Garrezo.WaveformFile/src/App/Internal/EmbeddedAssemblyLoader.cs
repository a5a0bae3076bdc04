/*
 * Serves an assembly carried as a manifest resource inside the executing assembly. The static
 * constructor hooks the domain's assembly and resource resolve events, then loads that assembly by
 * its resource name. Calling the empty Initialize is what makes the static constructor run.
 */
using System;
using System.Reflection;

namespace App.Internal
{
    internal class EmbeddedAssemblyLoader
    {
        private static readonly Assembly _thisAssembly;

        static EmbeddedAssemblyLoader()
        {
            // The handlers are attached before the Assembly.Load below, so that this load can be
            // answered by ResolveAssembly.
            AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(ResolveResource);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);

            var Executing = Assembly.GetExecutingAssembly();
            var resourceName = ParseAssemblyName(Executing);
            _thisAssembly = Assembly.Load(resourceName);
        }

        internal static void Initialize()
        {
        }

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            //Executing Assembly is where all the resources are!
            var Executing = Assembly.GetExecutingAssembly();
            var resourceName = ParseAssemblyName(Executing);

            // Only requests whose name begins with the resource name are served here. Any other
            // request gets null, which leaves it to other handlers.
            if (args.Name.StartsWith(resourceName))
            {
                var Stream = Executing.GetManifestResourceStream(resourceName);
                var bytes = EmbeddedResourceReader.ReadBytes(97L, Stream);

                return Assembly.Load(bytes);
            }

            return null;
        }

        private static string ParseAssemblyName(Assembly assembly)
        {
            var name = assembly.FullName;
            var tokenIndex = name.IndexOf(',');
            if (tokenIndex >= 0)
                name = name.Substring(0, tokenIndex);
            // For a full name such as "Foo, Version=..." this yields "Foo&", which is used both as
            // the resource name and as the match prefix.
            return name + '&';
        }

        private static Assembly ResolveResource(object sender, ResolveEventArgs args)
        {
            // A resource request is answered by the loaded assembly only when it lists that exact
            // resource name.
            if (_thisAssembly != null)
            {
                foreach (var resource in _thisAssembly.GetManifestResourceNames())
                    if (resource == args.Name)
                        return _thisAssembly;
                return null;
            }
            // This is reached only when _thisAssembly is null, so it returns null.
            return _thisAssembly;
        }
    }
}
