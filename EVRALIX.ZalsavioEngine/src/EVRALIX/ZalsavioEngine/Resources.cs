namespace EVRALIX.ZalsavioEngine
{
    /// <summary>
    /// Log texts of the configuration operations.
    /// </summary>
    internal static class Resources
    {
        internal const string UnknownCurrentZalsavioError = "The Zalsavio id is not known.";
        internal const string OpenUIConfigurationForZalsavio = "Opening the configuration window of the Zalsavio.";
        internal const string OpenDiagnoseWindowForYourZalsavio = "Opening the diagnostics window of the Zalsavio.";
        internal const string LoadingConfigurationTemplateFromZalsavio = "Loading the configuration of {0}.";
        internal const string ApplyConfigurationNotValidated = "The configuration was applied but did not validate.";
        internal const string SavingConfigurationTemplateOfZalsavio = "Saving the configuration of {0}.";
        internal const string CheckingConfigurationOfYourZalsavio = "Checking the configuration of {0}.";
        internal const string UnableToCreateConfigurationSummaryReport = "Unable to create the configuration report.";
        internal const string ErrorDuringConfiguration = "An error occurred during configuration.";
    }
}
