using System.Collections.Generic;

namespace Garrezo.WaveformFile
{
    public class ChannelDefinitions
    {
        private readonly Dictionary<long, ChannelDefinition> _channelDefs = new Dictionary<long, ChannelDefinition>();

        public void AddChannelDef(long id, ChannelDefinition def)
        {
            // Indexer assignment, so a repeated id replaces the earlier definition instead of
            // throwing.
            _channelDefs[id] = def;
        }

        public IEnumerable<long> ChannelIds => _channelDefs.Keys;

        /// <summary>
        /// Returns the channel definition for the provided channel id.
        /// IE, ChannelDefinition for Pulmonary Blood Flow. Returns null if none exists.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ChannelDefinition GetChannelDef(long id)
        {
            // A missing id yields null rather than an exception; callers must check.
            if (!_channelDefs.ContainsKey(id))
                return null;
            return _channelDefs[id];
        }
    }
}
