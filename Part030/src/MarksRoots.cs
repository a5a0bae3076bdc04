/// <summary>
/// Handle roots for writers, enumerators and the marks database; CStringA keeps its data pointer as
/// a long.
/// </summary>
unsafe struct BufferedWriterRoot
{
	public long handle;
}

unsafe struct MarksEnumeratorRoot
{
}

unsafe struct EventsEnumeratorRoot
{
}

unsafe struct BadDataEnumeratorRoot
{
	public long handle;
}

unsafe struct NotesEnumeratorRoot
{
}

unsafe struct MarksDatabaseRoot
{
}

unsafe struct CStringA
{
	public long m_pszData;
}

unsafe struct CSimpleStringA
{
}
