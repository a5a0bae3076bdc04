namespace EVRALIX.Common.Circ
{
    /// <summary>
    /// The transport a service host is asked to open (see ServiceHostBase.Open).
    /// </summary>
    public enum IpcBindingScheme
    {
        NET_TCP,
        NET_PIPE,
        NET_MSMQ
    }
}
