namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
	/// <summary>
	/// Command headers add no fields to the base header.
	/// </summary>
	public class MxCommandHeader : MxMessageHeader
	{
		public MxCommandHeader() { }
	}
}
