/*
 * Selects whether a timer fires once or repeats periodically.
 */
namespace EVRALIX.ZalsavioEngine
{
	public enum TimerMode : int
	{
		OneShot = 0,
		Periodic = 1
	}
}
