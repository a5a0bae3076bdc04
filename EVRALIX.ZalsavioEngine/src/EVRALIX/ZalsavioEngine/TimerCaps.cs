/*
 * Holds minimum and maximum timer periods in sequential layout for native interop.
 */
using System;

namespace EVRALIX.ZalsavioEngine
{
	[System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential)]
	public struct TimerCaps
	{
		public Int32 periodMin;

		public Int32 periodMax;
	}
}
