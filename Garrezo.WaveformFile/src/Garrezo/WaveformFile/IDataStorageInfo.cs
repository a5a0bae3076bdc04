namespace Garrezo.WaveformFile
{
    /// <summary>
    /// Defines data storage info interface.
    /// </summary>
    public interface IDataStorageInfo
    {
        /// <summary>
        /// Gets the method.
        /// </summary>
        /// <value>The method.</value>
        DataStorageMethod Method { get; }
    }
}
