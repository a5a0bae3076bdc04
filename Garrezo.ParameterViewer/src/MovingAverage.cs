using System;
using System.Collections.ObjectModel;
using System.Linq;

using static Garrezo.ParameterViewer.P6DatabaseExtractor;

using Garrezo.ParameterViewer.ViewModels;


namespace Garrezo.ParameterViewer
{
    /// <summary>
    /// The class is just a set of static utility methods for performing
    /// moving averages. It doesn't directly handle any state. It adds a
    /// computed parameter to each subject that has the averaged parameter.
    /// </summary>
    public class MovingAverage
    {
        /// <summary>
        /// Creates a new ParameterTypeInfo that represents the Moving Average
        /// of another ParameterTypeInfo over the given collection of subjects.
        /// </summary>
        public static ParameterTypeInfo CreateMovingAverage(ParameterTypeInfo typeToAverage, 
                                                            ObservableCollection<SubjectViewModel> subjects,
                                                            TimeSpan averagingInterval,
                                                            bool alignIntervals,
                                                            TimeSpan alignmentInterval)
        {
            var newTypeInfo = new ParameterInfo();
            newTypeInfo.AlgorithmLabel = typeToAverage.AlgorithmLabel;
            newTypeInfo.AlgorithmId = -1;
            // Without alignment the offset is forced to zero, so the name takes the starred form
            // and the engine gets a zero offset.
            if (!alignIntervals)
            {
                alignmentInterval = TimeSpan.Zero;
            }
            // Names come out as "X.Average* 00:15:00" unaligned, "X.Average 00:15:00" aligned at
            // midnight and "X.Average 00:15:00 06:00:00" aligned at 06:00.
            if (TimeSpan.Zero == alignmentInterval)
            {
                newTypeInfo.ParameterName = String.Format(alignIntervals ? "{0}.Average {1}" : "{0}.Average* {1}", 
                                                          typeToAverage.Name, averagingInterval, alignmentInterval);
            }
            else
            {
                newTypeInfo.ParameterName = String.Format("{0}.Average {1} {2}",
                                                          typeToAverage.Name, averagingInterval, alignmentInterval);
            }

            // One type with a fresh Guid is shared by every subject's new parameter, so the
            // averages show as a single parameter type.
            var parameterInfo = new ParameterTypeInfo(newTypeInfo, Guid.NewGuid());

            foreach (var subject in subjects)
            {
                // Subjects lacking the averaged type are skipped, and each matching subject gets
                // its own engine.
                var oldParameter = subject.Parameters.FirstOrDefault(p => p.TypeInfo.Equals(typeToAverage));
                if (oldParameter != null)
                {
                    var movingAverageEngine = new MovingAverageEngine(averagingInterval, alignIntervals, alignmentInterval);
                    var newParameter = new ComputedParameterViewModel(oldParameter, parameterInfo, movingAverageEngine);
                    subject.Parameters.Add(newParameter);
                }
            }

            return parameterInfo;
        }
    }
}
