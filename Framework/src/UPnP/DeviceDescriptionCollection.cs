/*
 * Holds a list of DeviceDescription entries for XML serialization through ObjectXmlSerializable,
 * and supplies the path of the default description file.
 */
namespace EVRALIX.ZALSAVIO.Common.Framework.UPnP
{
    using System;
    using System.Collections.Generic;
    using EVRALIX.Common;
    
    [Serializable]
    public class DeviceDescriptionCollection : ObjectXmlSerializable<DeviceDescriptionCollection>
    {
        private const string DefaultFileName = "DefaultDeviceDescriptions.xml";
        
        /// <summary>
        /// Readonly and exposed only through a getter, so callers change the contents of this one
        /// list and cannot replace it.
        /// </summary>
        private readonly List<DeviceDescription> _devDescCollection = new System.Collections.Generic.List<DeviceDescription>();
        
        public DeviceDescriptionCollection() : 
                base(null)
        {
        }
        
        public System.Collections.Generic.List<DeviceDescription> DevDescCollection
        {
            get
            {
                return this._devDescCollection;
            }
        }
        
        /// <summary>
        /// Hands the fixed file name to SystemUtil.GetSystemDataFilespec and returns its result
        /// unchanged.
        /// </summary>
        public static string DefaultFilespec()
        {
            string fileName = DefaultFileName;
            return EVRALIX.Common.SystemUtil.GetSystemDataFilespec(fileName);
        }
    }
}
