/*
 * Adds a clipped parameter to every subject that has the source parameter. One new
 * ParameterTypeInfo, with a fresh Guid and AlgorithmId -1, is shared by all the computed view
 * models. Each view model wraps that subject's source parameter with its own ClipEngine, and
 * subjects without the source parameter are skipped.
 */
using Garrezo.ParameterViewer.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Garrezo.ParameterViewer
{
    public class Clip
    {
        public static ParameterTypeInfo CreateClip(ParameterTypeInfo typeToClip, ObservableCollection<SubjectViewModel> subjects, double upperLimit, double lowerLimit)
        {
            // A bound equal to double.MinValue or double.MaxValue shows as "*" in the name, so a
            // lower limit of -5 with no upper limit gives "<name>.Clip (-5,*)".
            var clippedParameter = new ParameterTypeInfo(new P6DatabaseExtractor.ParameterInfo { AlgorithmLabel = typeToClip.AlgorithmLabel, AlgorithmId = -1, ParameterName = $"{typeToClip.Name}.Clip ({(lowerLimit == double.MinValue ? "*" : lowerLimit.ToString())},{(upperLimit == double.MaxValue ? "*" : upperLimit.ToString())})" }, Guid.NewGuid());
            foreach(var s in subjects)
            {
                var p = s.Parameters.FirstOrDefault(param => param.TypeInfo.Equals(typeToClip));
                if(p != null)
                {
                    var clip = new ClipEngine(upperLimit, lowerLimit);
                    var clipped = new ComputedParameterViewModel(p, clippedParameter, clip);
                    s.Parameters.Add(clipped);
                }
            }
            return clippedParameter;
        }
    }
}
