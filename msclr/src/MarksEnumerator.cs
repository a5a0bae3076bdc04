/*
 * Enumerates marks read from a file section as arrays of longs, with one file handle per
 * enumerator. Interface calls route through the virtual Base methods, so derived classes can
 * intercept MoveNext and Reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class MarksEnumerator : IEnumerator<long[]>
{
    private string _filepath;
    private string _sectionName;
    private long _elapsedOffset;
    private int _marksPerCycle;
    private int _numCycles;
    private int _currentCycle;
    private int _marksPos;
    private int FirstTimeThrough;
    private unsafe void* _rvwFileHandle;
    private int _channelId;
    private int[] _calculatedMarkIndices;
    private int _numCalcMarks;

    [DllImport("kernel32.dll")]
    private static extern unsafe uint SetFilePointer(void* hFile, int lDistanceToMove, int* lpDistanceToMoveHigh, uint dwMoveMethod);

    public unsafe MarksEnumerator(string filepath, string sectionName, int marksPos, long elapsedOffset, int channelId)
    {
        _filepath = filepath;
        _sectionName = sectionName;
        _marksPos = marksPos;
        _elapsedOffset = elapsedOffset;
        // Starts as INVALID_HANDLE_VALUE (-1), meaning no file is open yet.
        _rvwFileHandle = new IntPtr(-1).ToPointer();
        FirstTimeThrough = 1;
        _channelId = channelId;
        _calculatedMarkIndices = new int[10];
    }

    public virtual bool MoveNextBase()
    {
        return MoveNext();
    }

    bool IEnumerator.MoveNext()
    {
        return MoveNextBase();
    }

    public virtual unsafe void Reset()
    {
        // Seeks back to the start of the marks data, measured from the beginning of the file (move
        // method 0). Because the high-order distance is null, only offsets up to 2^31-1 are
        // reachable.
        SetFilePointer(_rvwFileHandle, _marksPos, null, 0u);
    }

    public virtual void ResetBase()
    {
        Reset();
    }

    void IEnumerator.Reset()
    {
        ResetBase();
    }

    object IEnumerator.Current
    {
        get { return Current; }
    }

    /// <summary>
    /// Resources are released only when disposing is true.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            ReleaseResources();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
