namespace Acquisition
{
	/// <summary>
	/// States of the ZALSAVIO sampler.
	/// </summary>
	internal enum SamplerState
	{
		/// <summary>
		/// Zero keeps Idle as the default value of an unset field.
		/// </summary>
		Idle = 0,
		Starting = 1,
		Running = 2,
		Stopping = 3,
	}
}
