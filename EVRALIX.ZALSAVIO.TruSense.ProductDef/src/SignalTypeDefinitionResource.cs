using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using EVRALIX.Common;
using EVRALIX.Common.Logging;

namespace EVRALIX.ZALSAVIO.TruSense.ProductDef
{
    /// <summary>
    /// This class passes ownership of the SignalTypeDefinitions to the application
    /// domain. It also provides writing the default signal types to the 
    /// local product data directory, if it does not already exist.
    /// </summary>
    public class SignalTypeDefinitionResource : Singleton<SignalTypeDefinitionResource>
    {
        private SignalTypeDefinitions signalTypeDefinitions;

        /// <summary>
        /// Fixed name rather than one built from the namespace, so it does not follow the P3P
        /// switch used for the product definition.
        /// </summary>
        private const string ResourceName = "EVRALIX.ZALSAVIO.TruSense.ProductDef.SignalTypeDefinitions.xml";

        public SignalTypeDefinitionResource()
        {
        }

        protected override void InitInstance()
        {
            base.InitInstance();

            string filespec = SignalTypeDefinitions.DefaultLoadFilespec();

            // first load - create the file if it does not exist
            if (!File.Exists(filespec))
            {
                LoadDefaultDefinitions();

                return;
            }

            // check for a compatible version, otherwise, overwrite it
            // with the default
            try
            {
                signalTypeDefinitions = SignalTypeDefinitions.Load(filespec);

                // Any mismatch with the assembly version, older or newer, causes the embedded
                // defaults to be used, discarding local changes.
                if (signalTypeDefinitions.Version != ClassAssemblyInformation.Version(null).ToString())
                {
                    LoadDefaultDefinitions();
                }
            }
            catch (Exception e)
            {
                // A file that cannot be read or parsed is treated like a missing one and the
                // defaults are used in its place.
                SystemLogger.Instance.LogError(
                    "could not load the signal type definition: '{0}'; recreating ...", e);

                LoadDefaultDefinitions();
            }
        }

        private void LoadDefaultDefinitions()
        {
            // A null stream, from a renamed or missing resource, goes straight to Load; its null
            // handling is not shown.
            Stream resourceStream =
                    Assembly.GetExecutingAssembly().GetManifestResourceStream(
                        ResourceName);

            signalTypeDefinitions = SignalTypeDefinitions.Load(resourceStream);


            // Stamped with the assembly version so the next start's comparison at InitInstance can
            // match.
            signalTypeDefinitions.Version = ClassAssemblyInformation.Version(null).ToString();

            signalTypeDefinitions.Save();
        }

        public static SignalTypeDefinitions Resource
        {
            get
            {
                return Instance.signalTypeDefinitions;
            }
        }

        /// <summary>
        /// used to clear the current instance, and then return a newly initialized instance
        /// </summary>
        /// <returns></returns>
        public static SignalTypeDefinitionResource ReloadInstance()
        {
            Instance.DisposeOfSingleton();

            return Instance;
        }

        /// <summary>
        /// Replaces the current definitions with an updated version.
        /// </summary>
        public void Replace(IEnumerable<SignalTypeDefinition> signalTypeCollection)
        {
            // Throws NullReferenceException if initialisation left signalTypeDefinitions null.
            signalTypeDefinitions.Replace(signalTypeCollection);
        }
    }
}
