namespace Discovery
{
    /// <summary>
    /// Result of a device registry request.
    /// </summary>
    internal enum EStatus
    {
        EOk = 0,
        EFailed = 1
    }
}
