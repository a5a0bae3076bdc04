namespace Garrezo.ProcessUtilities
{
	/// <summary>
	/// The IP protocol of a firewall port; stored by name in the firewall port list.
	/// </summary>
	public enum IpProtocolTypeEnum { IpProtocolTypeUdp, IpProtocolTypeTcp }
}
