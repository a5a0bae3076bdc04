/*
 * Holds AsyncConnection objects and looks them up by ConnectionId.
 */
using System.Collections.Generic;
using System.Linq;

namespace EVRALIX.ZALSAVIO.Common.Framework.TCPIP
{
    public class AsyncConnectionCollection : List<AsyncConnection>
    {
        public AsyncConnectionCollection()
        {
        }

        /// <summary>
        /// Hides List.Find and returns the first match, or null.
        /// </summary>
        public new AsyncConnection Find(uint connectionId)
        {
            return base.Find(c => c.ConnectionId == connectionId);
        }

        public IEnumerable<uint> GetAllConnectionIds()
        {
            // ToArray copies the ids, so callers can change the collection while iterating.
            return this.Select(c => c.ConnectionId).ToArray();
        }
    }
}
