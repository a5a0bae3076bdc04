namespace Garrezo.Objects
{
    /// <summary>
    /// Names of the experiment config sections that hold the subjects and their UI state.
    /// </summary>
    public static class FluentSubject
    {
        public const string SubjectConfigurationPath = "Subjects";
        public const string SubjectUIConfigurationPath = "SubjectsUI";
    }
}
