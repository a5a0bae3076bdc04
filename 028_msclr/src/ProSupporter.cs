using Garrezo.Objects;

internal class ProSupporter : IProtocolSupporter
{
    /// <summary>
    /// Both methods are empty and perform no file access.
    /// </summary>
    public void LoadMdbFile(string path)    {	}
    public void SaveMdbFile(string path)    {   }
}
