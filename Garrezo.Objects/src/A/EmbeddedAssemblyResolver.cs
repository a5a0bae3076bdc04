/*
 * Loads an assembly stored as an encoded manifest resource of the executing assembly and answers
 * resource lookups from it. The static constructor hooks the AppDomain resource and assembly
 * resolve events first, then calls Assembly.Load with the embedded name. When the runtime cannot
 * satisfy that load itself, it goes through OnAssemblyResolve, which decodes the resource bytes
 * and loads them. Initialize has an empty body, so calling it only makes sure the static
 * constructor has run, which happens once per AppDomain.
 */
using System;
using System.IO;
using System.Reflection;

namespace A
{
    internal class EmbeddedAssemblyResolver
    {
        private static readonly Assembly embeddedAssembly;
        static EmbeddedAssemblyResolver()
        {
            AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(EmbeddedAssemblyResolver.OnResourceResolve);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(EmbeddedAssemblyResolver.OnAssemblyResolve);
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string embeddedName = EmbeddedAssemblyResolver.GetEmbeddedName(executingAssembly);
            EmbeddedAssemblyResolver.embeddedAssembly = Assembly.Load(embeddedName);
        }
        internal static void Initialize()
        {
        }
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string text = EmbeddedAssemblyResolver.GetEmbeddedName(executingAssembly);
            // Only requests whose name starts with the embedded name are handled here; any other
            // request returns null, so other handlers or the normal load failure apply.
            if (args.Name.StartsWith(text))
            {
                Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(text);
                byte[] result = Obfuscation.ResourceDecryptor.DecodeSafe(97L, manifestResourceStream);
                return Assembly.Load(result);
            }
            return null;
        }
        private static string GetEmbeddedName(Assembly assembly)
        {
            string text = assembly.FullName;
            if (text.IndexOf(',') >= 0)
            {
                text = text.Substring(0, text.IndexOf(','));
            }
            text += '&';
            return text;
        }
        /// <summary>
        /// Returns the embedded assembly only when one of its resource names equals the requested
        /// name exactly, otherwise null; if the embedded assembly is null, that null is returned.
        /// </summary>
        private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            if (EmbeddedAssemblyResolver.embeddedAssembly != null)
            {
                foreach (string resourceName in EmbeddedAssemblyResolver.embeddedAssembly.GetManifestResourceNames())
                {
                    if (resourceName == args.Name)
                    {
                        return EmbeddedAssemblyResolver.embeddedAssembly;
                    }
                }
                return null;
            }
            return EmbeddedAssemblyResolver.embeddedAssembly;
        }
        public EmbeddedAssemblyResolver()
        {
        }
    }
}
