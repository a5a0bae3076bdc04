/*
 * Exposes one shared acquire object whose methods each forward to a Module1 routine, passing the
 * native acquire instance fetched from Module1.GetAcquireInstance on every call. The private
 * constructors leave Instance as the only object, and the copy constructor throws.
 */
using System;
using System.Collections.Generic;
using Garrezo.Objects;

internal class DravadexAcquire : IDravadexAcquire
{
	private static readonly DravadexAcquire m_instance = new DravadexAcquire();

	public static DravadexAcquire Instance
	{
		get { return m_instance; }
	}

	public virtual unsafe bool TransitionToAcquire()
	{
		return Module1.epn(Module1.GetAcquireInstance());
	}

	public virtual unsafe void TransitionToIdle()
	{
		Module1.epo(Module1.GetAcquireInstance());
	}

	public virtual unsafe void CheckForOverdueScheduledLoggingIntervals()
	{
		Module1.epx(Module1.GetAcquireInstance());
	}

	public virtual unsafe bool VerifyVideoConfiguration()
	{
		return Module1.epr(Module1.GetAcquireInstance());
	}

	public virtual unsafe void StartVideo()
	{
		Module1.eps(Module1.GetAcquireInstance());
	}

	public virtual unsafe void StopVideo()
	{
		Module1.ept(Module1.GetAcquireInstance());
	}

	/// <summary>
	/// Hands the subjects whose groups start or stop sampling to the native acquire object.
	/// </summary>
	public virtual unsafe void UpdateGroupData(IList<long> subjectIds, bool isStart)
	{
		// The list is copied into an array so it can be pinned with fixed and passed as a pointer
		// with its length; isStart is passed as 1 or 0.
		long[] ids = new long[subjectIds.Count];
		subjectIds.CopyTo(ids, 0);
		fixed (long* pIds = ids)
		{
			Module1.epy(Module1.GetAcquireInstance(), pIds, ids.Length, isStart ? 1 : 0);
		}
	}

	private DravadexAcquire(DravadexAcquire x)
	{
		throw new InvalidOperationException("Acquire cannot be copy-constructed");
	}

	private DravadexAcquire()
	{
	}
}
