/*
 * Connects native callers to managed database, writer and enumerator objects. Each root struct's
 * first eight bytes hold a GCHandle value, and the wrapper pointers native code passes in are
 * reinterpreted as those roots to reach the managed target. Handles follow one life cycle: an Init
 * method allocates an empty handle, a Set method points it at an object, Get (and the matching To)
 * methods read it back, and a Free method releases it and zeroes the slot. Entry points turn raw
 * tick counts into DateTime values and native strings into managed strings, then hand back ints,
 * ticks or nothing. Read calls load a managed sequence into an iterator root, whose MoveNext and
 * Current accessors then step through it one item at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Garrezo.Objects;

internal partial class Module1
{
	/// <summary>
	/// Native export that yields a zero-terminated 8-bit character pointer for a CSimpleStringA;
	/// callers copy it at once with new string(sbyte*), so the pointer is never stored on the
	/// managed side.
	/// </summary>
	[DllImport("NativeCore", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe sbyte* GetString(CSimpleStringA* str);

	/// <summary>
	/// The settings pass through unchanged; no tick conversion happens here, so ticksPerSample
	/// stays a raw count.
	/// </summary>
	internal unsafe static void BufferedWriterConfigureChannel(BufferedMarksWriterWrapper* self, long subjectChannelId, long ticksPerSample, int algoversion, int cycleMarkIndex, int algoId)
	{
		((MarksDatabase)GetBufferedWriter((BufferedWriterRoot*)self)).ConfigureChannel(subjectChannelId, ticksPerSample, algoversion, cycleMarkIndex, algoId);
	}

	internal unsafe static void BufferedWriterAddEvent(BufferedMarksWriterWrapper* self, long subjectId, int eventIndex, sbyte* eventName, long eventTicks)
	{
		// Ticks are 100-nanosecond units, so 10,000,000 ticks is one second; a value outside
		// DateTime's range makes the constructor throw ArgumentOutOfRangeException before the
		// writer is called.
		DateTime eventTime = new DateTime(eventTicks);
		// new string(sbyte*) copies the name up to its first zero byte, so the managed side keeps
		// no reference to the native buffer after this call.
		GetBufferedWriter((BufferedWriterRoot*)self).AddEvent(subjectId, eventIndex, new string(eventName), eventTime);
	}

	internal unsafe static void BufferedWriterAddBadDataMark(BufferedMarksWriterWrapper* self, long subjectChannelId, long elapsedTimeStart, long elapsedTimeEnd)
	{
		// Both ends are converted before the call, and this layer does not check that start comes
		// before end.
		DateTime endTime = new DateTime(elapsedTimeEnd);
		DateTime startTime = new DateTime(elapsedTimeStart);
		GetBufferedWriter((BufferedWriterRoot*)self).AddBadDataMark(subjectChannelId, startTime, endTime);
	}

	internal unsafe static void BufferedWriterFlush(BufferedMarksWriterWrapper* self)
	{
		GetBufferedWriter((BufferedWriterRoot*)self).Flush(false);
	}

	/// <summary>
	/// Reads the long in the root's first eight bytes, rebuilds the GCHandle from it and casts the
	/// target; once Free has zeroed the slot, converting IntPtr.Zero throws
	/// InvalidOperationException, and a target of another type makes the cast throw
	/// InvalidCastException.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static BufferedMarksDatabaseWriter GetBufferedWriter(BufferedWriterRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		return (BufferedMarksDatabaseWriter)handle.Target;
	}

	/// <summary>
	/// Performs exactly the same lookup as GetBufferedWriter.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static BufferedMarksDatabaseWriter ToBufferedWriter(BufferedWriterRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		return (BufferedMarksDatabaseWriter)handle.Target;
	}

	/// <summary>
	/// Retargets the existing handle instead of allocating a new one, so the long stored in the
	/// root stays the same and Init must have run first; the old target is dropped without being
	/// disposed, and the root is returned for chaining.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static BufferedWriterRoot* SetBufferedWriter(BufferedWriterRoot* root, BufferedMarksDatabaseWriter value)
	{
		IntPtr pointer = new IntPtr(*(long*)root);
		GCHandle handle = (GCHandle)pointer;
		handle.Target = value;
		return root;
	}

	/// <summary>
	/// Releases the handle so its target is no longer kept alive, then zeroes the slot; after that,
	/// any Get or a second Free throws, because IntPtr.Zero cannot be turned back into a GCHandle.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeBufferedWriterRoot(BufferedWriterRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		handle.Free();
		*(long*)self = 0L;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static BufferedWriterRoot* InitBufferedWriterRoot(BufferedWriterRoot* self)
	{
		// GCHandle.Alloc(null) creates a normal handle with no target yet; its IntPtr value is
		// widened to a 64-bit long, which holds it in both 32- and 64-bit processes.
		IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
		*(long*)self = (long)pointer;
		return self;
	}

	/// <summary>
	/// Replaces the iterator's enumerator with a new one over marks, disposing the previous
	/// enumerator first; when no enumerator has been set yet the target is null and the dispose
	/// step is skipped.
	/// </summary>
	internal unsafe static void MarksIteratorSetMarks(CMarksIterator* self, IEnumerable<long[]> marks)
	{
		if (ToMarksEnumerator((MarksEnumeratorRoot*)self) != null)
		{
			IDisposable disposable = ToMarksEnumerator((MarksEnumeratorRoot*)self);
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}

		// If marks is a lazy sequence, its work runs only as MoveNext advances this enumerator,
		// not here.
		SetMarksEnumerator((MarksEnumeratorRoot*)self, marks.GetEnumerator());
	}

	/// <summary>
	/// Maps the bool to 1 while another item is available and 0 at the end; Current is only
	/// meaningful after a call that returned 1.
	/// </summary>
	internal unsafe static int MarksIteratorMoveNext(CMarksIterator* self)
	{
		return (!GetMarksEnumerator((MarksEnumeratorRoot*)self).MoveNext()) ? 0 : 1;
	}

	/// <summary>
	/// Same replace-and-dispose sequence as the marks iterator; GetEnumerator is called on events
	/// directly, so a null sequence throws NullReferenceException after the old enumerator is
	/// already disposed.
	/// </summary>
	internal unsafe static void EventsIteratorSetEvents(CEventsIterator* self, IEnumerable<MarksEvent> events)
	{
		if (ToEventsEnumerator((EventsEnumeratorRoot*)self) != null)
		{
			IDisposable disposable = ToEventsEnumerator((EventsEnumeratorRoot*)self);
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}

		SetEventsEnumerator((EventsEnumeratorRoot*)self, events.GetEnumerator());
	}

	internal unsafe static int EventsIteratorMoveNext(CEventsIterator* self)
	{
		return (!GetEventsEnumerator((EventsEnumeratorRoot*)self).MoveNext()) ? 0 : 1;
	}

	/// <summary>
	/// Reads Current without advancing, so native code may call this and EventsIteratorCurrentTicks
	/// in either order for the same event.
	/// </summary>
	internal unsafe static int EventsIteratorCurrentIndex(CEventsIterator* self)
	{
		return GetEventsEnumerator((EventsEnumeratorRoot*)self).Current.Index;
	}

	/// <summary>
	/// Returns the time as raw ticks, the inverse of new DateTime(ticks), so a value round-trips
	/// unchanged: 10,000,000 in, 10,000,000 out.
	/// </summary>
	internal unsafe static long EventsIteratorCurrentTicks(CEventsIterator* self)
	{
		DateTime time = GetEventsEnumerator((EventsEnumeratorRoot*)self).Current.Time;
		return time.Ticks;
	}

	/// <summary>
	/// Disposes any previous bad-data enumerator before storing the new one, as the other iterator
	/// setters do.
	/// </summary>
	internal unsafe static void BadDataIteratorSetMarks(CBadDataIterator* self, IEnumerable<MarksBdm> badMarks)
	{
		if (ToBadDataEnumerator((BadDataEnumeratorRoot*)self) != null) 
		{
			IDisposable disposable = ToBadDataEnumerator((BadDataEnumeratorRoot*)self);
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}

		SetBadDataEnumerator((BadDataEnumeratorRoot*)self, badMarks.GetEnumerator());
	}

	internal unsafe static int BadDataIteratorMoveNext(CBadDataIterator* self)
	{
		return (!GetBadDataEnumerator((BadDataEnumeratorRoot*)self).MoveNext()) ? 0 : 1;
	}

	/// <summary>
	/// Start and end come from the same Current item, so both must be read before the next MoveNext
	/// to describe one mark.
	/// </summary>
	internal unsafe static long BadDataIteratorCurrentStartTicks(CBadDataIterator* self)
	{
		DateTime time = GetBadDataEnumerator((BadDataEnumeratorRoot*)self).Current.StartTime;
		return time.Ticks;
	}

	internal unsafe static long BadDataIteratorCurrentEndTicks(CBadDataIterator* self)
	{
		DateTime time = GetBadDataEnumerator((BadDataEnumeratorRoot*)self).Current.EndTime;
		return time.Ticks;
	}

	/// <summary>
	/// Same replace-and-dispose sequence, for notes.
	/// </summary>
	internal unsafe static void NotesIteratorSetNotes(CNotesIterator* self, IEnumerable<MarksNote> marksNote)
	{
		if (ToNotesEnumerator((NotesEnumeratorRoot*)self) != null)
		{
			IDisposable disposable = ToNotesEnumerator((NotesEnumeratorRoot*)self);
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}

		SetNotesEnumerator((NotesEnumeratorRoot*)self, marksNote.GetEnumerator());
	}

	internal unsafe static int NotesIteratorMoveNext(CNotesIterator* self)
	{
		return (!GetNotesEnumerator((NotesEnumeratorRoot*)self).MoveNext()) ? 0 : 1;
	}

	internal unsafe static long NotesIteratorCurrentTicks(CNotesIterator* self)
	{
		DateTime time = GetNotesEnumerator((NotesEnumeratorRoot*)self).Current.Time;
		return time.Ticks;
	}

	/// <summary>
	/// The notes handle helpers follow the same Get, To, Set, Free and Init pattern as the buffered
	/// writer's, typed to IEnumerator&lt;MarksNote&gt;.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static IEnumerator<MarksNote> GetNotesEnumerator(NotesEnumeratorRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		return (IEnumerator<MarksNote>)handle.Target;
	}

	[SecuritySafeCritical]
	internal unsafe static IEnumerator<MarksNote> ToNotesEnumerator(NotesEnumeratorRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		return (IEnumerator<MarksNote>)handle.Target;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static NotesEnumeratorRoot* SetNotesEnumerator(NotesEnumeratorRoot* root, IEnumerator<MarksNote> value)
	{
		IntPtr pointer = new IntPtr(*(long*)root);
		GCHandle handle = (GCHandle)pointer;
		handle.Target = value;
		return root;
	}

	/// <summary>
	/// After this, NotesIteratorMoveNext and the other notes accessors throw, because the slot
	/// holds zero.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void FreeNotesEnumeratorRoot(NotesEnumeratorRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		handle.Free();
		*(long*)self = 0L;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static NotesEnumeratorRoot* InitNotesEnumeratorRoot(NotesEnumeratorRoot* self)
	{
		IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
		*(long*)self = (long)pointer;
		return self;
	}

	/// <summary>
	/// Bad-data handle helpers, identical in shape to the notes ones but typed to
	/// IEnumerator&lt;MarksBdm&gt;.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static IEnumerator<MarksBdm> GetBadDataEnumerator(BadDataEnumeratorRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		return (IEnumerator<MarksBdm>)handle.Target;
	}

	[SecuritySafeCritical]
	internal unsafe static IEnumerator<MarksBdm> ToBadDataEnumerator(BadDataEnumeratorRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		return (IEnumerator<MarksBdm>)handle.Target;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static BadDataEnumeratorRoot* SetBadDataEnumerator(BadDataEnumeratorRoot* root, IEnumerator<MarksBdm> value)
	{
		IntPtr pointer = new IntPtr(*(long*)root);
		GCHandle handle = (GCHandle)pointer;
		handle.Target = value;
		return root;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeBadDataEnumeratorRoot(BadDataEnumeratorRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		handle.Free();
		*(long*)self = 0L;
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static BadDataEnumeratorRoot* InitBadDataEnumeratorRoot(BadDataEnumeratorRoot* self)
	{
		IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
		*(long*)self = (long)pointer;
		return self;
	}

	/// <summary>
	/// Events handle helpers, identical in shape to the notes ones but typed to
	/// IEnumerator&lt;MarksEvent&gt;.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static IEnumerator<MarksEvent> GetEventsEnumerator(EventsEnumeratorRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		return (IEnumerator<MarksEvent>)handle.Target;
	}

	[SecuritySafeCritical]
	internal unsafe static IEnumerator<MarksEvent> ToEventsEnumerator(EventsEnumeratorRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		return (IEnumerator<MarksEvent>)handle.Target;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static EventsEnumeratorRoot* SetEventsEnumerator(EventsEnumeratorRoot* root, IEnumerator<MarksEvent> value)
	{
		IntPtr pointer = new IntPtr(*(long*)root);
		GCHandle handle = (GCHandle)pointer;
		handle.Target = value;
		return root;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void FreeEventsEnumeratorRoot(EventsEnumeratorRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		handle.Free();
		*(long*)self = 0L;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static EventsEnumeratorRoot* InitEventsEnumeratorRoot(EventsEnumeratorRoot* self)
	{
		IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
		*(long*)self = (long)pointer;
		return self;
	}

	/// <summary>
	/// MarshalAs U1 hands the bool to native code as one byte, 1 or 0; the check uses
	/// Experiment.CurrExperiment, not any root passed in.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool MarksDatabaseFilesExist()
	{
		return MarksDatabase.DatabaseFilesExist(Experiment.CurrExperiment);
	}

	/// <summary>
	/// Converts the tick range and loads the result into the native iterator; when ReadMarks
	/// returns null, the iterator keeps whatever enumerator it held before, so callers cannot
	/// assume it was reset.
	/// </summary>
	internal unsafe static void MarksDatabaseReadMarks(MarksDatabaseWrapper* self, long subjectChannelId, long startTicks, long endTicks, CMarksIterator* pIterator)
	{
		DateTime endTime = new DateTime(endTicks);
		DateTime startTime = new DateTime(startTicks);
		IEnumerable<long[]> marks = GetMarksDatabase((MarksDatabaseRoot*)self).ReadMarks(subjectChannelId, startTime, endTime);
		if (marks != null) 
		{
			MarksIteratorSetMarks(pIterator, marks);
		}
	}

	/// <summary>
	/// The sequence goes straight to the iterator, which disposes the previous events enumerator
	/// before enumerating this one.
	/// </summary>
	internal unsafe static void MarksDatabaseReadEvents(MarksDatabaseWrapper* self, long subjectId, long startTicks, long endTicks, CEventsIterator* pIterator)
	{
		DateTime endTime = new DateTime(endTicks);
		DateTime startTime = new DateTime(startTicks);
		IEnumerable<MarksEvent> events = GetMarksDatabase((MarksDatabaseRoot*)self).ReadEvents(subjectId, startTime, endTime);
		EventsIteratorSetEvents(pIterator, events);
	}

	internal unsafe static void MarksDatabaseReadBadDataMarks(MarksDatabaseWrapper* self, long subjectChannelId, long startTicks, long endTicks, CBadDataIterator* pIterator)
	{
		DateTime endTime = new DateTime(endTicks);
		DateTime startTime = new DateTime(startTicks);
		IEnumerable<MarksBdm> badMarks = GetMarksDatabase((MarksDatabaseRoot*)self).ReadBadDataMarks(subjectChannelId, startTime, endTime);
		BadDataIteratorSetMarks(pIterator, badMarks);
	}

	internal unsafe static void MarksDatabaseGetNotes(MarksDatabaseWrapper* self, long subjectChannelId, long startTicks, long endTicks, CNotesIterator* pIterator)
	{
		DateTime endTime = new DateTime(endTicks);
		DateTime startTime = new DateTime(startTicks);
		IEnumerable<MarksNote> marksNote = GetMarksDatabase((MarksDatabaseRoot*)self).GetNotes(subjectChannelId, startTime, endTime);
		NotesIteratorSetNotes(pIterator, marksNote);
	}

	/// <summary>
	/// Reads both bounds through the pointers, lets the database adjust them by reference, and
	/// writes both back whether or not it reported success. For example, start 100 and end 200 come
	/// back as 100 and 200 if the database leaves them alone; the return value is 1 for true and 0
	/// for false.
	/// </summary>
	internal unsafe static int MarksDatabaseAdjustSubsectionRequestTime(MarksDatabaseWrapper* self, long subjectChannelId, long i64ZeroTicks, long* startTicks, long* endTicks)
	{
		DateTime initialStart = new DateTime(*startTicks);
		DateTime startTime = initialStart;
		DateTime initialEnd = new DateTime(*endTicks);
		DateTime endTime = initialEnd;
		bool result = GetMarksDatabase((MarksDatabaseRoot*)self).AdjustSubsectionRequestTime(subjectChannelId, i64ZeroTicks, ref startTime, ref endTime);
		(*startTicks) = startTime.Ticks;
		(*endTicks) = endTime.Ticks;
		return (!result) ? 0 : 1;
	}

	/// <summary>
	/// Returns the database's bool answer as 1 or 0.
	/// </summary>
	internal unsafe static int MarksDatabaseIsAnyPartialBadMarks(MarksDatabaseWrapper* self, long subjectChannelId, long startTicks, long endTicks)
	{
		DateTime endTime = new DateTime(endTicks);
		DateTime startTime = new DateTime(startTicks);
		return (!GetMarksDatabase((MarksDatabaseRoot*)self).IsAnyPartialBadMarks(subjectChannelId, startTime, endTime)) ? 0 : 1;
	}

	/// <summary>
	/// A null Nullable&lt;int&gt; has no int form, so -1 signals no version; a stored version of -1
	/// would come back looking the same as none.
	/// </summary>
	internal unsafe static int MarksDatabaseGetChannelAlgorithmMarksVersion(MarksDatabaseWrapper* self, long subjectChannelId, int dravadexAlgorithmId)
	{
		Nullable<Int32> nullable = GetMarksDatabase((MarksDatabaseRoot*)self).GetChannelAlgorithmMarksVersion(subjectChannelId, dravadexAlgorithmId);
		if (!nullable.HasValue)
		{
			return -1;
		}
		return nullable.Value;
	}

	internal unsafe static void MarksDatabaseConfigureChannel(MarksDatabaseWrapper* self, long subjectChannelId, long ticksPerSample, int algoversion, int cycleMarkIndex, int algoId)
	{
		GetMarksDatabase((MarksDatabaseRoot*)self).ConfigureChannel(subjectChannelId, ticksPerSample, algoversion, cycleMarkIndex, algoId);
	}

	internal unsafe static void MarksDatabaseAddEvent(MarksDatabaseWrapper* self, long subjectId, int eventIndex, sbyte* eventName, long eventTicks)
	{
		DateTime eventTime = new DateTime(eventTicks);
		GetMarksDatabase((MarksDatabaseRoot*)self).AddEvent(subjectId, eventIndex, new string(eventName), eventTime);
	}

	internal unsafe static void MarksDatabaseAddBadDataMark(MarksDatabaseWrapper* self, long subjectChannelId, long startTicks, long endTicks)
	{
		DateTime endTime = new DateTime(endTicks);
		DateTime startTime = new DateTime(startTicks);
		GetMarksDatabase((MarksDatabaseRoot*)self).AddBadDataMark(subjectChannelId, startTime, endTime);
	}

	/// <summary>
	/// The two flags arrive as single bytes through MarshalAs U1, where any nonzero byte is true.
	/// The text, user name and created time are each copied from zero-terminated 8-bit buffers, and
	/// createdTime stays a string rather than ticks.
	/// </summary>
	internal unsafe static void MarksDatabaseInsertNote(MarksDatabaseWrapper* self, long subjectChannelId, long timeTicks, sbyte* text, [MarshalAs(UnmanagedType.U1)] bool newNote, [MarshalAs(UnmanagedType.U1)] bool changeNote, sbyte* userName, sbyte* createdTime)
	{
		DateTime noteTime = new DateTime(timeTicks);
		GetMarksDatabase((MarksDatabaseRoot*)self).InsertNote(subjectChannelId, noteTime, new string(text), newNote, changeNote, new string(userName), new string(createdTime));
	}

	/// <summary>
	/// Begin and end calls reach the database through the wrapper's handle, so EndWriting must use
	/// the same wrapper to reach the same object.
	/// </summary>
	internal unsafe static void MarksDatabaseBeginWriting(MarksDatabaseWrapper* self)
	{
		GetMarksDatabase((MarksDatabaseRoot*)self).BeginWriting();
	}

	internal unsafe static void MarksDatabaseEndWriting(MarksDatabaseWrapper* self)
	{
		GetMarksDatabase((MarksDatabaseRoot*)self).EndWriting();
	}

	/// <summary>
	/// Each delete entry point converts its tick range the same way; DeleteEvents is keyed by
	/// subject id, the others by subject-channel id.
	/// </summary>
	internal unsafe static void MarksDatabaseDeleteCycles(MarksDatabaseWrapper* self, long subjectChannelId, long startTimeTicks, long endTimeTicks)
	{
		DateTime endTime = new DateTime(endTimeTicks);
		DateTime startTime = new DateTime(startTimeTicks);
		GetMarksDatabase((MarksDatabaseRoot*)self).DeleteCycles(subjectChannelId, startTime, endTime);
	}

	internal unsafe static void MarksDatabaseDeleteBadDataMarks(MarksDatabaseWrapper* self, long subjectChannelId, long startTimeTicks, long endTimeTicks)
	{
		DateTime endTime = new DateTime(endTimeTicks);
		DateTime startTime = new DateTime(startTimeTicks);
		GetMarksDatabase((MarksDatabaseRoot*)self).DeleteBadDataMarks(subjectChannelId, startTime, endTime);
	}

	internal unsafe static void MarksDatabaseDeleteEvents(MarksDatabaseWrapper* self, long subjectId, long startTimeTicks, long endTimeTicks)
	{
		DateTime endTime = new DateTime(endTimeTicks);
		DateTime startTime = new DateTime(startTimeTicks);
		GetMarksDatabase((MarksDatabaseRoot*)self).DeleteEvents(subjectId, startTime, endTime);
	}

	internal unsafe static void MarksDatabaseDeleteNotes(MarksDatabaseWrapper* self, long subjectChannelId, long startTimeTicks, long endTimeTicks)
	{
		DateTime endTime = new DateTime(endTimeTicks);
		DateTime startTime = new DateTime(startTimeTicks);
		GetMarksDatabase((MarksDatabaseRoot*)self).DeleteNotes(subjectChannelId, startTime, endTime);
	}

	/// <summary>
	/// Marks database lookup, same mechanism as GetBufferedWriter; every MarksDatabase entry point
	/// above goes through it.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static MarksDatabase GetMarksDatabase(MarksDatabaseRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		return (MarksDatabase)handle.Target;
	}

	[SecuritySafeCritical]
	internal unsafe static MarksDatabase ToMarksDatabase(MarksDatabaseRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		return (MarksDatabase)handle.Target;
	}

	/// <summary>
	/// Points the existing handle at a new database without reallocating it; Init must have run
	/// first.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static MarksDatabaseRoot* SetMarksDatabase(MarksDatabaseRoot* root, MarksDatabase value) 
	{
		IntPtr pointer = new IntPtr(*(long*)root);
		GCHandle handle = (GCHandle)pointer;
		handle.Target = value;
		return root;
	}

	/// <summary>
	/// Releases the database handle and zeroes the slot, so later MarksDatabase calls through this
	/// root throw.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeMarksDatabaseRoot(MarksDatabaseRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		handle.Free();
		*(long*)self = 0L;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static MarksDatabaseRoot* InitMarksDatabaseRoot(MarksDatabaseRoot* self)
	{
		IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
		*(long*)self = (long)pointer;
		return self;
	}

	internal unsafe static void ResultsWriterInsertAveragedResult(ResultsWriterWrapper* self, long subjChannelId, int parameterIndex, long startTimeTicks, long endTimeTicks, float resultVal)
	{
		Nullable<Single> nullable;
		DateTime startTime;
		DateTime endTime;
		// A resultVal exactly equal to 9.9999e+15f becomes a null Nullable<float>; every other
		// float, including NaN (which never compares equal), is passed on as a value.
		if (resultVal == 9.9999e+15f)
		{
			Nullable<Single> nullable2 = default(Nullable<Single>);
			nullable = nullable2;
		}
		else 
		{
			nullable = resultVal;
		}
		endTime = new DateTime(endTimeTicks);
		startTime = new DateTime(startTimeTicks);
		GetResultsDatabase((ResultsDatabaseRoot*)self).InsertAveragedResult(subjChannelId, parameterIndex, startTime, endTime, nullable);
	}

	/// <summary>
	/// Two overloads share this name: this one deletes by time range, the next by parameter index,
	/// both keyed by subjectId.
	/// </summary>
	internal unsafe static void ResultsWriterDeleteAveragedResults(ResultsWriterWrapper* self, long subjectId, long startTimeTicks, long endTimeTicks)
	{
		DateTime endTime = new DateTime(endTimeTicks);
		DateTime startTime = new DateTime(startTimeTicks);
		GetResultsDatabase((ResultsDatabaseRoot*)self).DeleteAveragedResults(subjectId, startTime, endTime);
	}

	internal unsafe static void ResultsWriterDeleteAveragedResults(ResultsWriterWrapper* self, long subjectId, int parameterIndex)
	{
		GetResultsDatabase((ResultsDatabaseRoot*)self).DeleteAveragedResults(subjectId, parameterIndex);
	}

	internal unsafe static void ResultsWriterDeleteReductionResults(ResultsWriterWrapper* self, long subjectId, long startTimeTicks, long endTimeTicks)
	{
		DateTime endTime = new DateTime(endTimeTicks);
		DateTime startTime = new DateTime(startTimeTicks);
		GetResultsDatabase((ResultsDatabaseRoot*)self).DeleteReductionResults(subjectId, startTime, endTime);
	}

	internal unsafe static void ResultsWriterBeginWriting(ResultsWriterWrapper* self)
	{
		GetResultsDatabase((ResultsDatabaseRoot*)self).BeginWriting();
	}

	internal unsafe static void ResultsWriterEndWriting(ResultsWriterWrapper* self)
	{
		GetResultsDatabase((ResultsDatabaseRoot*)self).EndWriting();
	}

	/// <summary>
	/// The results writer entry points reinterpret ResultsWriterWrapper* as this root and read the
	/// handle from its first eight bytes.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static ResultsDatabase GetResultsDatabase(ResultsDatabaseRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		return (ResultsDatabase)handle.Target;
	}

	[SecuritySafeCritical]
	internal unsafe static ResultsDatabase ToResultsDatabase(ResultsDatabaseRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		return (ResultsDatabase)handle.Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static ResultsDatabaseRoot* SetResultsDatabase(ResultsDatabaseRoot* root, ResultsDatabase value)
	{
		IntPtr pointer = new IntPtr(*(long*)root);
		GCHandle handle = (GCHandle)pointer;
		handle.Target = value;
		return root;
	}

	/// <summary>
	/// Releases the results handle and zeroes the slot; a second call throws on the zero value.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeResultsDatabaseRoot(ResultsDatabaseRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		handle.Free();
		*(long*)self = 0L;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static ResultsDatabaseRoot* InitResultsDatabaseRoot(ResultsDatabaseRoot* self)
	{
		IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
		*(long*)self = (long)pointer;
		return self;
	}

	internal unsafe static void BinSetDBUpdateDefaultFlag(CBinSetDB* self, CStringA* i_strDefautBinSet)
	{
		// The string is passed to ry first, then reinterpreted as CSimpleStringA* for GetString,
		// and its characters are copied into a managed string before the database call.
		ry(i_strDefautBinSet);
		GetGarrezoDatabase((GarrezoDatabaseRoot*)self).BinSetUpdateDefaultFlag(new string(GetString((CSimpleStringA*)i_strDefautBinSet)));
	}

	internal unsafe static void BinSetDBRemoveBinSet(CBinSetDB* self, CStringA* i_strBinSetName)
	{
		ry(i_strBinSetName);
		// Same string conversion as the default-flag call, with the copied name passed to
		// RemoveBinSet.
		GetGarrezoDatabase((GarrezoDatabaseRoot*)self).RemoveBinSet(new string(GetString((CSimpleStringA*)i_strBinSetName)));
	}

	/// <summary>
	/// Same lookup as the other roots, returning the target as GarrezoDatabase.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static GarrezoDatabase GetGarrezoDatabase(GarrezoDatabaseRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		return (GarrezoDatabase)handle.Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static GarrezoDatabaseRoot* SetGarrezoDatabase(GarrezoDatabaseRoot* root, GarrezoDatabase value)
	{
		IntPtr pointer = new IntPtr(*(long*)root);
		GCHandle handle = (GCHandle)pointer;
		handle.Target = value;
		return root;
	}

	/// <summary>
	/// Releases the handle and zeroes the slot; any later GetGarrezoDatabase on this root throws.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void FreeGarrezoDatabaseRoot(GarrezoDatabaseRoot* self)
	{
		IntPtr pointer = new IntPtr(*(long*)self);
		GCHandle handle = (GCHandle)pointer;
		handle.Free();
		*(long*)self = 0L;
	}

	/// <summary>
	/// Allocates an empty handle; SetGarrezoDatabase must run before the bin-set calls can find a
	/// database.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static GarrezoDatabaseRoot* InitGarrezoDatabaseRoot(GarrezoDatabaseRoot* self)
	{
		IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
		*(long*)self = (long)pointer;
		return self;
	}
}
