/*
 * Exposes the observable subject view models, the experiment and the current mode.
 */
using System.Collections.ObjectModel;
using Garrezo.Objects;

namespace Garrezo.UI.SubjectConfig
{
    public interface IParentSubjectConfigViewModel
    {
        ObservableCollection<SubjectViewModel> SubjectViewModels { get; }
        Experiment Experiment { get; }
        Mode CurrentMode { get; }
    }
}
