using System;
using System.Collections.Generic;

namespace Garrezo.ParameterViewer
{
    /// <summary>
    /// A parameter's values around one event: each value's offset from the event time and its
    /// value. ReferenceTime is the event time.
    /// </summary>
    public class AlignedParameterSegment
    {
        public AlignedParameterSegment(P6DatabaseExtractor.GarrezoEvent alignedEvent)
        {
            Event = alignedEvent;
            ReferenceTime = alignedEvent.EventTime;
            Values = new List<AlignedValue>();
        }

        public P6DatabaseExtractor.GarrezoEvent Event { get; private set; }

        public DateTime ReferenceTime { get; private set; }

        public List<AlignedValue> Values { get; private set; }

        public class AlignedValue
        {
            public AlignedValue(TimeSpan offset, float value)
            {
                Offset = offset;
                Value = value;
            }

            public TimeSpan Offset { get; private set; }
            public float Value { get; private set; }
        }
    }
}
