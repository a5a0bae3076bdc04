namespace Garrezo.UI.SamplingControl
{
    /// <summary>
    /// Interface for handling double clicking of a SubjectControl.
    /// </summary>
    public interface ISubjectSetupLauncher
    {
        /// <summary>
        /// The subject is identified by its long id rather than by a view model.
        /// </summary>
        void LaunchSubjectSetup(long selectedSubjectId);
    }
}
