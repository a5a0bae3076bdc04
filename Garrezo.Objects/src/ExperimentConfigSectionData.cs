/*
 * Holds one configuration section as three plain strings (its name, its metadata and its payload
 * text) and is visible only inside this assembly.
 */
namespace Garrezo.Objects
{
    internal class ExperimentConfigSectionData
    {
        public ExperimentConfigSectionData()
        {
        }

        public string SectionName
        {
            get;
            set;
        }

        public string Metadata
        {
            get;
            set;
        }

        public string Payload
        {
            get;
            set;
        }
    }
}
