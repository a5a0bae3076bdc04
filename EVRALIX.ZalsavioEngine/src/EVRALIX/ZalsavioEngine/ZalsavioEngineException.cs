using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Security;
#pragma warning disable 1591

namespace EVRALIX.ZalsavioEngine
{
    /// <summary>
    /// An exception that is throwned when the ZalsavioEngine encounters a problem
    /// </summary>
    [Serializable]
    public class ZalsavioEngineException : Exception
    {
        /// <summary>
        /// Gets the latest Zalsavio Engine Errors raised during operation.
        /// </summary>
        /// <value>
        /// The zalsavio engine errors.
        /// </value>
        public IList<ZalsavioEngineEventArgs> ZalsavioEngineErrors { get; private set; }

        /// <summary>
        /// Constructor for a Zalsavio Engine Exception.
        /// </summary>
        public ZalsavioEngineException()
        {
        }

        /// <summary>
        /// Constructor for a Zalsavio Engine Exception.
        /// </summary>
        public ZalsavioEngineException(IList<ZalsavioEngineEventArgs> zalsavioEngineErrors)
        {
            // Only this constructor sets ZalsavioEngineErrors; the others leave it null.
            ZalsavioEngineErrors = zalsavioEngineErrors;
        }

        /// <summary>
        /// Constructor for a Zalsavio Engine Exception.
        /// </summary>
        public ZalsavioEngineException(String str) : base(str)
        {
        }


        /// <summary>
        /// Constructor for a Zalsavio Engine Exception.
        /// </summary>
        public ZalsavioEngineException(String str, Exception exception) : base(str, exception)
        {
        }

        /// <summary>
        /// Constructor for a Zalsavio Engine Exception.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected ZalsavioEngineException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Get Object Data
        /// </summary>
        [SecurityCritical]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // With no errors set, nothing is written, not even the base Exception data, so an
            // exception without errors serializes no base fields.
            if (info == null || ZalsavioEngineErrors == null)
                return;
            // Stored under the key "halErrors"; the serialization constructor never reads it back,
            // so the list is not restored on deserialization.
            info.AddValue("halErrors", ZalsavioEngineErrors);
            base.GetObjectData(info, context);
        }
    }
}
#pragma warning restore 1591
