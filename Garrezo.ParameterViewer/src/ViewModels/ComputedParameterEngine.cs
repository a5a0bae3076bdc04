/*
 * Defines a base for objects that turn a list of parameter values into a derived list, with
 * subclasses supplying the computation through ComputeResult.
 */
using System.Collections.Generic;
using static Garrezo.ParameterViewer.P6DatabaseExtractor;

namespace Garrezo.ParameterViewer.ViewModels
{
    public abstract class ComputedParameterEngine
    {
        protected ComputedParameterEngine()
        {

        }

        /// <summary>
        /// Computes the result.
        /// </summary>
        /// <param name="values">The values.</param>
        public abstract List<GarrezoParameterValue> ComputeResult(List<GarrezoParameterValue> values);
    }
}
