/*
 * Event data whose only payload is a field naming the kind of sampling state event.
 */
namespace Garrezo.SamplingManager
{
	public class SamplingStateEventArgs : System.EventArgs
	{
		public enum SamplingStateEventType
		{
			SubjectStateChange,
			Schedule1On,
			Schedule1Off,
			Schedule2On,
			Schedule2Off
		}

		public SamplingStateEventType Type;
	}

}
