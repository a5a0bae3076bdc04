/*
 * Loads and saves protocol and mdb files by path and reports a P3 version string.
 */
namespace Garrezo.Objects
{
    public interface IProtocolSupporter
    {
        void LoadProtocol(string path);
        void SaveProtocol(string path);
        void LoadMdbFile(string path);
        void SaveMdbFile(string path);
        string GetP3Version();
    }
}
