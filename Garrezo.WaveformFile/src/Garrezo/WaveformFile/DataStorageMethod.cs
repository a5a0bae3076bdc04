namespace Garrezo.WaveformFile
{
    /// <summary>
    /// Methods of data storage.
    /// </summary>
    public enum DataStorageMethod
    {
        /// <summary>
        /// The method is unknown
        /// </summary>
        Unknown,
        /// <summary>
        /// Scaled data stored as 16 bit ints.
        /// </summary>
        ScaledShorts,
    }
}
