/*
 * A named configuration section that saves to a string payload, loads from one, or loads defaults.
 */
namespace Garrezo.Objects
{
    public interface IExperimentConfigSection
    {
            string SectionName { get; }
            string SaveConfigSection();
            void LoadConfigSection(string payload);
            void LoadDefaults();
    }
}
