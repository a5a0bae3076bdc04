/*
 * Event arguments carrying one BindableAlarmInfo, which the constructor sets and which is
 * read-only outside the class.
 */
namespace Garrezo.SamplingManager
{
	using System;

	public class BindableAlarmInfoEventArgs : EventArgs
	{
		public BindableAlarmInfoEventArgs(Garrezo.Objects.BindableAlarmInfo bindableAlarmInfo)
		{
			AlarmInfo = bindableAlarmInfo;
		}

		public Garrezo.Objects.BindableAlarmInfo AlarmInfo { get; private set; }
	}
}
