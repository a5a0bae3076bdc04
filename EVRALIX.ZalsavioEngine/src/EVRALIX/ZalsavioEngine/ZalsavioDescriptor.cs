namespace EVRALIX.ZalsavioEngine
{
    using System;

    /// <summary>
    /// Defines a ZALSAVIO configuration.
    /// </summary>
    public class ZalsavioDescriptor : IZalsavioDescriptor
    {
        private Guid zalsavioId;
        private string zalsavioName;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZalsavioDescriptor"/> class.
        /// </summary>
        /// <param name="zalsavioId">The zalsavio identifier.</param>
        /// <param name="zalsavioName">Name of the zalsavio.</param>
        public ZalsavioDescriptor(Guid zalsavioId, string zalsavioName)
        {
            // No check is made: a null name or Guid.Empty is stored as given, so callers needing a
            // real identifier must validate first.
            ZalsavioId = zalsavioId;
            ZalsavioName = zalsavioName;
        }

        /// <summary>
        /// Gets the ZALSAVIO configuration unique identifier. This is a read only property.
        /// </summary>
        public Guid ZalsavioId
        {
            get
            {
                return this.zalsavioId;
            }
            // Only the constructor calls this setter, so the identifier never changes after
            // construction.
            private set { this.zalsavioId = value; }
        }

        /// <summary>
        /// Gets the ZALSAVIO configuration name. This is a read only property.
        /// </summary>
        public string ZalsavioName
        {
            get
            {
                return this.zalsavioName;
            }
            private set { this.zalsavioName = value; }
        }
    }
}
