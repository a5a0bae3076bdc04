/*
 * Holds a channel's id, label, algorithm id and sample rate, and derives the spacing between
 * samples and a label whose form depends on the Garrezo version.
 */
using Garrezo.AdvancedSearch.Models.Configuration;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    public class Channel
    {
        public long Id { get; private set; }
        public string Label { get; private set; }
        public int AlgorithmId { get; private set; }
        public long SampleRate { get; private set; }

        public Channel(long id, string label, int algorithmId, long sampleRate)
        {
            Id = id;
            Label = label;
            AlgorithmId = algorithmId;
            SampleRate = sampleRate;
        }

        /// <summary>
        /// Integer division truncates, so 250 gives 4000000 and 3 gives 333333333; a SampleRate of
        /// 0 throws DivideByZeroException.
        /// </summary>
        public long GetNsPerSample()
        {
            return 1000000000L / SampleRate;
        }

        /// <summary>
        /// Garrezo5X prefixes the zero-based Id shown one-based, so Id 0 with label "A" becomes
        /// "1:A"; Garrezo6X and any other value return the label unchanged.
        /// </summary>
        public string GetDisplayLabel(GarrezoVersion p3Version)
        {
            switch (p3Version)
            {
                case GarrezoVersion.Garrezo5X:
                    return string.Format("{0}:{1}", this.Id + 1, this.Label);
                case GarrezoVersion.Garrezo6X:
                default:
                    return this.Label;
            }
        }
    }
}
