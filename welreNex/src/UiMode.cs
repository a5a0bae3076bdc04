namespace welreNex
{
    /// <summary>
    /// Analysis works on recorded data; Aquire is live acquisition, where the data still grows and
    /// validation runs off the UI thread.
    /// </summary>
    public enum UiMode
    {
        Analysis,
        Aquire
    }
}
