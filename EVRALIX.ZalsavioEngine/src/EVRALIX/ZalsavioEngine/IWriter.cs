/*
 * Defines a writer that opens storage for a subject at a primary path with a maximum file size,
 * takes application packets, flushes, closes and raises writer events.
 */
using System;

namespace EVRALIX.ZalsavioEngine
{
    public interface IWriter
    {
		String FriendlyName { get; }
		int Open(String subject, String pathPrimary, Int64 maxFileSize, Boolean startNewFileSet = false);

		int Open(String subject, String pathPrimary, Int64 maxFileSize, Int32 secondsPerBurst, Boolean startNewFileSet = false);

		int Flush(Int32 channelId);

		int FlushAll();

		int Close();

		int WriteData(IAcqApplicationPacket packet);

		event EventHandler<WriterEventArgs> NotifyWriterEvent;
	}
}
