namespace EVRALIX.ZALSAVIO.Common.Framework.Communication {
    using System;

    /// <summary>
    ///     Record entry when reporting the connection status of the dACSS
    /// </summary>
    public class DacssConnectionStatusRecord {
        #region Instance Variables

        /// <summary>
        ///     The unique id identifying entries for the same connection
        /// </summary>
        private uint mConnectionId;

        /// <summary>
        ///     Value to indicate whether the status is done
        /// </summary>
        private bool mDone;
        /// <summary>
        ///  isShutdown flag
        /// </summary>
        private bool isAppShuttingDown;
        /// <summary>
        ///     The IP address of the target
        /// </summary>
        private string mIpAddress = String.Empty;

        /// <summary>
        ///     Context for the connection
        /// </summary>
        private string mContext = String.Empty;

        /// <summary>
        ///     Reporting dACSS name
        /// </summary>
        private string mName = String.Empty;

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor
        /// </summary>
        public DacssConnectionStatusRecord() {
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="connectionId">Connection ID</param>
        /// <param name="ipAddress">IP Address of the connection</param>
        /// <param name="context">Context of the connection, used for debugging</param>
        /// <param name="done">Done flag when connection is completed</param>
        /// <param name="name">The name of the reporting dACSS</param>
        /// <param name="isShutdown">The isShutdown flag</param>
        public DacssConnectionStatusRecord(uint connectionId, string ipAddress, string context, bool done,
                                           string name, bool isShutdown) : this() {
            // Fields are copied as given, so a null ipAddress, context or name replaces the
            // String.Empty default and later readers must tolerate null.
            mConnectionId = connectionId;
            mIpAddress = ipAddress;
            mContext = context;
            // Done marks the final record for this connection id; earlier records with the same id
            // are progress entries.
            mDone = done;
            mName = name;
            // The shutdown flag travels with each record so a receiver can tell a disconnect
            // caused by application shutdown from a connection failure.
            isAppShuttingDown = isShutdown;
        }

        #endregion

        #region Public Variables

        /// <summary>
        ///     The unique id identifying entries for the same connection
        /// </summary>
        public uint ConnectionId {
            // Connection ids are unsigned and never checked for duplicates here; grouping records
            // by id is up to the consumer.
            get { return mConnectionId; }
            set { mConnectionId = value; }
        }

        /// <summary>
        ///     The IP address of the target
        /// </summary>
        public string IpAddress {
            // The address is kept as a raw string and is not parsed or validated.
            get { return mIpAddress; }
            set { mIpAddress = value; }
        }

        /// <summary>
        ///     Context for the connection
        /// </summary>
        public string Context {
            get { return mContext; }
            set { mContext = value; }
        }

        /// <summary>
        ///     Value to indicate whether the status is done
        /// </summary>
        public bool Done {
            get { return mDone; }
            set { mDone = value; }
        }

        /// <summary>
        ///     Reporting dACSS name
        /// </summary>
        public string Name {
            get { return mName; }
            set { mName = value; }
        }

        /// <summary>
        ///     The isShutdown flag
        /// </summary>
        public bool IsShutdown {
            // The property is named IsShutdown while the field is isAppShuttingDown; both refer to
            // the same flag.
            get { return isAppShuttingDown; }
            set { isAppShuttingDown = value; }
        }

        #endregion
    }
}
