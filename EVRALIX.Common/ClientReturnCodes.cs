namespace EVRALIX.Common
{
    /// <summary>
    /// Error codes a client request returns when it fails before the hub answers (0 is success). They sit
    /// above the 15000-15999 range of the hub's own status codes and fit the 16-bit error code of a response.
    /// </summary>
    public enum ClientReturnCodes
    {
        Success = 0,
        IpAddressNotConnected = 16001,
        ProblemCommunicatingWithMatrixUpnp = 16002,
        CommandUpnpConnectToAnotherPC = 16003
    }

    public delegate void VoidDelegate();

    public delegate void StringDelegate(string message);
}
