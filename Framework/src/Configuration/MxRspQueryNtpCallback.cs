/*
 * Delegate that turns an NTP query response into a general message.
 */
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    public delegate DacssEvtGeneralMessage MxRspQueryNtpCallback(MxRspQueryNtp mxRspQueryNtp);
}
