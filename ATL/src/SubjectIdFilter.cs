/*
 * Builds Subject predicates that match one subject id, keeping the id in an 8-byte block from
 * Module1's native allocator rather than in a managed field. The constructor allocates the block
 * and writes the id, Callback compares against it, and op_Implicit hands Callback out as a
 * Predicate<Subject>. Dispose or the finalizer frees the block once and nulls the pointer, so the
 * predicate must not run after that. The two classes differ only in the handle type they cast to.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Interop.Filters;
using Interop.Matchers;
using Garrezo.Objects;

unsafe class SubjectIdFilter : IDisposable
{
	private unsafe SubjectIdHandle* m_handle;

	public unsafe SubjectIdFilter(long subjectId)
	{
		// The 8 bytes requested match both the handle struct's size and the single long written at
		// offset 0.
		this.m_handle = (SubjectIdHandle*)global::Module1.@new(8UL);
		*(long*)this.m_handle = subjectId;
	}

	private unsafe void ReleaseHandle()
	{
		global::Module1.delete((void*)this.m_handle, 8UL);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool Callback(Subject p)
	{
		SubjectIdHandle* ptr = this.m_handle;
		// Reads the id back as a raw long, so a filter built with 42 returns true only for a
		// Subject whose SubjectId is 42.
		return p.SubjectId == *(long*)ptr;
	}

	[SpecialName]
	public Predicate<Subject> op_Implicit()
	{
		// The delegate holds a reference to this instance, which keeps the filter reachable while
		// the predicate is in use, but disposing the filter still frees the id it reads.
		return new Predicate<Subject>(Callback);
	}

	[HandleProcessCorruptedStateExceptions]
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		// The null check makes a second Dispose, or a finalizer run after Dispose, skip the free
		// instead of releasing the same block twice.
		if (this.m_handle != null)
		{
			this.ReleaseHandle();
			this.m_handle = null;
		}
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

	~SubjectIdFilter()
	{
		// The finalizer passes false, yet the native block is still freed, because the cleanup
		// above does not depend on disposing.
		this.Dispose(false);
	}
}

/// <summary>
/// Same allocate, compare and free sequence as SubjectIdFilter, cast to SubjectMatchHandle instead.
/// </summary>
unsafe class SubjectIdFilterAlt : IDisposable
{
	private unsafe SubjectMatchHandle* m_handle;

	public unsafe SubjectIdFilterAlt(long subjectId)
	{
		this.m_handle = (SubjectMatchHandle*)global::Module1.@new(8UL);
		*(long*)this.m_handle = subjectId;
	}

	private unsafe void ReleaseHandle()
	{
		global::Module1.delete((void*)this.m_handle, 8UL);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool Callback(Subject p)
	{
		SubjectMatchHandle* ptr = this.m_handle;
		return p.SubjectId == *(long*)ptr;
	}

	[SpecialName]
	public Predicate<Subject> op_Implicit()
	{
		return new Predicate<Subject>(Callback);
	}

	[HandleProcessCorruptedStateExceptions]
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (this.m_handle != null)
		{
			this.ReleaseHandle();
			this.m_handle = null;
		}
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

	~SubjectIdFilterAlt()
	{
		this.Dispose(false);
	}
}
