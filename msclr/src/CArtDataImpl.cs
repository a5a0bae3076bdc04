using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garrezo.Objects;

/// <summary>
/// Implements IArtData over the ART data folder.
/// </summary>
internal class CArtDataImpl : IArtData
{
	public CArtDataImpl()
	{
	}

	/// <summary>
	/// ART data keeps one folder per subject, so the subjects are the folder names under the
	/// directory; a missing directory has none.
	/// </summary>
	public IEnumerable<string> GetAvailableSubjects(string diretory)
	{
		if (!Directory.Exists(diretory))
		{
			return new string[0];
		}
		return Directory.GetDirectories(diretory).Select(Path.GetFileName).ToList();
	}
}
