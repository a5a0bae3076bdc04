/*
 * Holds one set of unsigned counters for an implant at one time value: good and bad counts for
 * sensor headers, net slot counts and net non-slot items, plus retries requested, good and bad.
 * Every counter starts at zero. It can be filled property by property after the parameterless
 * constructor, or all at once through the full constructor.
 */
namespace EVRALIX.ZALSAVIO.TruSense.AssessmentTransformer
{
    public class DspImplantStat
    {
        public uint Time { get; set; } = 0;
        public uint ImplantId { get; set; } = 0;
        public uint SensorHeaderGood { get; set; } = 0;
        public uint SensorHeaderBad { get; set; } = 0;
        public uint NetSlotCountGood { get; set; } = 0;
        public uint NetSlotCountBad { get; set; } = 0;
        public uint NetNonSlotGood { get; set; } = 0;
        public uint NetNonSlotBad { get; set; } = 0;
        public uint RetriesRequested { get; set; } = 0;
        public uint RetriesGood { get; set; } = 0;
        public uint RetriesBad { get; set; } = 0;

        public DspImplantStat() { }

        /// <summary>
        /// Arguments map one-to-one onto the properties in declaration order. Because all eleven
        /// are uint, swapping two arguments still compiles, so check the order at each call site.
        /// </summary>
        public DspImplantStat(uint time, uint implantId, uint sensorHeaderGood, uint sensorHeaderBad,
            uint netSlotCountGood, uint netSlotCountBad, uint netNonSlotGood, uint netNonSlotBad,
            uint retriesRequested, uint retriesGood, uint retriesBad)
        {
            Time = time;
            ImplantId = implantId;
            SensorHeaderGood = sensorHeaderGood;
            SensorHeaderBad = sensorHeaderBad;
            NetSlotCountGood = netSlotCountGood;
            NetSlotCountBad = netSlotCountBad;
            NetNonSlotGood = netNonSlotGood;
            NetNonSlotBad = netNonSlotBad;
            RetriesRequested = retriesRequested;
            RetriesGood = retriesGood;
            RetriesBad = retriesBad;
        }
    }

}
