namespace Garrezo.ParameterViewer.ViewModels
{
    /// <summary>
    /// One kind of experiment event (its index gives the letter, 0 == 'a'); events are aligned on
    /// the events of the selected type.
    /// </summary>
    public class EventTypeInfo
    {
        public EventTypeInfo(int eventIndex, string eventName)
        {
            EventIndex = eventIndex;
            EventName = eventName;
        }

        public int EventIndex { get; private set; }
        public string EventName { get; private set; }
        public char EventLetter => P6DatabaseExtractor.GarrezoEvent.GetLetterFromIndex(EventIndex);

        public string DisplayName => $"{EventLetter} - {EventName}";

        public override bool Equals(object obj)
        {
            var other = obj as EventTypeInfo;
            return other != null && EventIndex == other.EventIndex && EventName == other.EventName;
        }

        public override int GetHashCode()
        {
            return EventIndex ^ (EventName ?? string.Empty).GetHashCode();
        }

        public override string ToString() => DisplayName;
    }
}
