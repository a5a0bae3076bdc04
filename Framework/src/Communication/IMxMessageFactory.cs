using EVRALIX.Common;

namespace EVRALIX.ZALSAVIO.Common.Framework.Communication
{
    /// <summary>
    /// This interface provided by dynamic assemblies (e.g. Framework/MxMessageFactortyComb-*.cs).
    /// </summary>
    public interface IMxMessageFactory
    {
        /// <summary>
        /// Return a MxMessage by type of MxMessage being responded to.
        /// </summary>
        /// <param name="mxMsg"></param>
        /// <returns></returns>
        MxMessage ResponseOf(MxMessage mxMsg);

        /// <summary>
        /// Return a MxMessage respone to binary data.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        MxMessage ResponseOf(ByteVector data);

        /// <summary>
        /// Return appropriate MxMessage/> based upon messageId passed in.
        /// </summary>
        /// <param name="messageId"></param>
        /// <returns></returns>
        MxMessage MessageOf(uint messageId);
    }
}
