/*
 * Lists the ways a data segment can be defined for selection.
 */
namespace Garrezo.UI.DataSelectionControl
{
    public enum SegmentDefinitionType
    {
        EntireExperiment,
        ParserSegments,
        RealTime,
        RealDuration
    }
}
