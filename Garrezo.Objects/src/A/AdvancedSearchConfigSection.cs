/*
 * Holds one experiment configuration section as a single opaque string. Saving returns the stored
 * text unchanged and loading replaces it with the payload as given. Loading defaults resets it to
 * null, so a save right after defaults yields null.
 */
using Garrezo.Objects;
using A;

namespace Garrezo.Objects
{
    internal class AdvancedSearchConfigSection : IExperimentConfigSection
    {
        private string advancedSearchConfig;
        public AdvancedSearchConfigSection()
        {
        }
        public string SectionName
        {
            get
            {
                return c602a2f547e7f1128d43dfa8045bffb19.c3cd3e3fe5c40cc577233490f2d76ac76(66);
            }
        }
        public string AdvancedSearchConfig
        {
            get
            {
                return this.advancedSearchConfig;
            }
            set
            {
                this.advancedSearchConfig = value;
            }
        }
        public string SaveConfigSection()
        {
            return this.AdvancedSearchConfig;
        }
        public void LoadConfigSection(string payload)
        {
            this.AdvancedSearchConfig = payload;
        }
        /// <summary>
        /// Defaults reset to null rather than an empty string, so callers of SaveConfigSection must
        /// handle a null result.
        /// </summary>
        public void LoadDefaults()
        {
            this.AdvancedSearchConfig = null;
        }
    }
}
