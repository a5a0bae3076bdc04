/*
 * Supplies the fusion signal types and a fixed, ascending list of sample rates, each captured once
 * when the object is built.
 */
using System.Collections.Generic;
using EVRALIX.Common.Zalsavio;

namespace EVRALIX.ZalsavioEngine
{
    public class FusionImplementor : IFusion
    {
        private readonly IList<IZalsavioSignalType> _signalTypes;
        private readonly IList<long> _sampleRates;

        public FusionImplementor()
        {
            // Takes a snapshot list from the shared signal-type instance, so later changes to that
            // collection do not reach this object; it depends on that instance having loaded its
            // embedded XML.
            _signalTypes = Vx300SignalTypes.GetInstance.ZalsavioSignalTypes;

            // The rates are fixed here, from 1 to 4000, and no other values are added.
            _sampleRates = new List<long>
            {
                1,
                10,
                50,
                100,
                500,
                1000,
                2000,
                4000
            };
        }

        public IList<IZalsavioSignalType> SignalTypes
        {
            get { return _signalTypes; }
        }

        public IList<long> SampleRates
        {
            get { return _sampleRates; }
        }
    }
}
