/*
 * Pairs a channel index with that channel's array of float samples.
 */
namespace EVRALIX.ZalsavioEngine
{
	public interface IAcqChannelPacket
	{
        int ChannelIndex { get; }
        float[] ChannelData { get; }
    }
}
