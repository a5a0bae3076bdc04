/*
 * Wraps another parameter view model and exposes values computed from its Values by an engine,
 * caching the result until Sync clears it.
 */
using System.Collections.Generic;
using static Garrezo.ParameterViewer.P6DatabaseExtractor;

namespace Garrezo.ParameterViewer.ViewModels
{
    internal class ComputedParameterViewModel : ParameterViewModel
    {
        private ParameterViewModel _dataSource;

        private ComputedParameterEngine _computedParameterEngine;

        private List<GarrezoParameterValue> _computedValues;

        public ComputedParameterViewModel(ParameterViewModel modelToCopy, ParameterTypeInfo parameterInfo, ComputedParameterEngine computedParameterEngine)
            : base(modelToCopy, parameterInfo)
        {
            // The same object also goes to the base constructor, and its Values feed the engine.
            _dataSource = modelToCopy;
            _computedParameterEngine = computedParameterEngine;
        }

        public override List<GarrezoParameterValue> Values
        {
            get
            {
                if(_computedValues != null)
                {
                    return _computedValues;
                }

                // This runs on first read only; if the engine returns null, the next read runs it
                // again.
                _computedValues = _computedParameterEngine.ComputeResult(_dataSource.Values);
                return _computedValues;
            }
        }

        public override void Sync(bool syncAll = false)
        {
            // Clearing first makes the next Values read recompute from the source's current
            // values.
            _computedValues = null;
            base.Sync(syncAll);
        }
    }
}
