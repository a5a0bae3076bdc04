/*
 * Outcome chosen at experiment start; Unknown is the zero default.
 */
namespace Garrezo.UI.ExperimentStart
{
    public enum ExperimentGatewayResult
    {
        Unknown,
        Create,
        Load,
        ImportProtocol,
        Exit
    }
}
