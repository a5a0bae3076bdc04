namespace Sampling
{
    /// <summary>
    /// Log and event texts of the sampling helpers.
    /// </summary>
    internal static class Resources
    {
        internal const string NoExperiment = "No experiment is loaded.";
        internal const string NoSubjectList = "No subject list was given.";
        internal const string SubjectNotFound = "The subject is not in the experiment.";
        internal const string FailedZalsavioSourceStart = "The sources of Zalsavio {0} could not be started.";
        internal const string EmptySourcesZalsavioSource = "Zalsavio {0} has no sources to sample.";
    }
}
