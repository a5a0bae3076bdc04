/*
 * Event data carrying the channel id and the search definition id that an event refers to.
 */
using System;
using Garrezo.AdvancedSearch.Interfaces;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public class SearchEventArgs : EventArgs
    {
        public SearchEventArgs(long channelId, Guid searchDefId)
        {
            this.ChannelId = channelId;
            this.SearchDefId = searchDefId;
        }

        public long ChannelId { get; private set; }
        public Guid SearchDefId { get; private set; }
    }
}
