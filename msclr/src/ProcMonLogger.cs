/*
 * Writes text to a file opened under impersonation, reverted even if the open fails; LogLine
 * appends no newline.
 */
using System.IO;

internal class ProcMonLogger
{
	public ProcMonLogger(string szFilePath)
	{
		Module1.SECURITY_Impersonate();
		try
		{
			m_OutFile = new StreamWriter(szFilePath);
		}
		finally
		{
			Module1.SECURITY_RevertToSelf();
		}
	}

	public void LogLine(string szLogLine)
	{
		m_OutFile.Write(szLogLine);
	}

	public void Close()
	{
		m_OutFile.Close();
	}

	private TextWriter m_OutFile;
}
