namespace Garrezo.WaveformFile
{
    /// <summary>
    /// Messages of the exceptions and log entries of the subject writer.
    /// </summary>
    internal static class ExceptionText
    {
        public const string Directory_Not_Found = "Directory not found: ";
        public const string Open_Waveform_File_Non_Exist = "No waveform dataset is open: call OpenDataset first.";
        public const string CaughtException_Waveform_FileNoTimestamp = "Waveform file {0} holds no data time and is not reused.";
        public const string CaughtException_Waveform_FileOpen = "Waveform file {0} could not be opened for writing: {1}";
    }
}
