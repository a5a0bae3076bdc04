/*
 * Loads the Vx300 signal types once from an embedded XML resource and shares that single instance,
 * exposing the signal types both as an observable collection and as interface-typed copies.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using EVRALIX.Common.Zalsavio;

namespace EVRALIX.ZalsavioEngine
{
    public class Vx300SignalTypes
    {
        private const string XmlResource = "EVRALIX.ZalsavioEngine.Vx300SignalTypes.xml";
        /// <summary>
        /// Volatile, and written only inside the lock, so every caller sees the fully built
        /// instance.
        /// </summary>
        private static volatile Vx300SignalTypes _instance;
        private static readonly object Mutex = new object();
        /// <summary>
        /// XmlSerializer fills this get-only collection by adding to it during deserialization.
        /// </summary>
        private readonly ObservableCollection<SignalType> _signalTypeCollection = new ObservableCollection<SignalType>();
        public ObservableCollection<SignalType> SignalTypeCollection
        {
            get { return _signalTypeCollection; }
        }

        public IList<IZalsavioSignalType> ZalsavioSignalTypes
        {
            // Each call builds a new list, so changes to the returned list do not touch the
            // collection.
            get { return _signalTypeCollection.Cast<IZalsavioSignalType>().ToList(); }
        }

        public static Vx300SignalTypes GetInstance
        {
            get
            {
                // Every access takes the lock, not just the first.
                lock (Mutex)
                {
                    if (_instance == null)
                    {
                        var serializer = new XmlSerializer(typeof(Vx300SignalTypes));

                        using (Stream resourceStream = typeof(Vx300SignalTypes).Assembly.GetManifestResourceStream(XmlResource))
                        {
                            // If the resource is missing, _instance stays null and is returned as
                            // null; the load is tried again on the next access.
                            if (resourceStream != null)
                            {
                                var o = serializer.Deserialize(resourceStream);
                                _instance = (Vx300SignalTypes)o;
                            }
                        }
                    }
                    return _instance;
                }
            }
        }
    }
}
