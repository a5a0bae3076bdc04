/*
 * Internal counterpart that asks to close with a nullable result.
 */
namespace Garrezo.UI
{
    interface IFireRequestCloseWithResult
    {
        void DoRequestCloseWithResult(bool? result);
    }
}
