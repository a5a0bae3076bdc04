using EVRALIX.Common.Logging;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
	public class MxResponseHeader : MxMessageHeader
	{
		/// <summary>
		/// The device error code is 16-bit, unlike the int code used by AsyncResponse.
		/// </summary>
		private short errorCode;
		public MxResponseHeader() { }
		public MxResponseHeader( short errorCode ) : this()
		{
			this.errorCode = errorCode;
		}
        public short ErrorCode       { get => errorCode; set => errorCode = value; }
    }
}
