/*
 * Applies import settings to an experiment from a list of subject channels.
 */
using System.Collections.Generic;

namespace Garrezo.Objects
{
    public interface IExperimentImportSettingsMapper
    {
        void MapImportSettingsToExperiment(List<SubjectChannel> chanMap);
    }
}
