/*
 * Carries the selected event type and the before and after times that aligned-segment extraction
 * uses.
 */
using Garrezo.ParameterViewer.ViewModels;

namespace Garrezo.ParameterViewer
{
    public class EventAlignmentInfo
    {
        public EventTypeInfo SelectedEventType { get; set; }

        public int TimeBeforeEvent { get; set; }

        public int TimeAfterEvent { get; set; }
    }
}
