using System;
using System.Linq;
using System.Windows.Media;

namespace Garrezo.Objects.Variability
{
    public static class VariabilityConstants
    {
        public static readonly Color DefaultBinColor = Color.FromRgb(255, 0, 0);

        #region Species

        public const string SPEC_COW = "Cow";
        public const string SPEC_DOG = "Dog";
        public const string SPEC_LARGEPRIMATE = "Large Primate";
        public const string SPEC_MOUSE = "Mouse";
        public const string SPEC_NA = "NA";
        public const string SPEC_RABBIT = "Rabbit";
        public const string SPEC_RAT = "Rat";
        public const string SPEC_SHEEP = "Sheep";
        public const string SPEC_SMALLPRIMATE = "Small Primate";
        public const string SPEC_SWINE = "Swine";
        public const string SPEC_MONKEY = "Monkey";

        #endregion

        public static readonly string[] FeqComponentNames =
        {
            "ULF", "VLF", "LF", "HF", "MF"
        };

        public const int NameLength = 20;
        private const int MaxElementSize = 5;

        /// <summary>
        /// Returns the enum value whose number equals the name's index in FeqComponentNames, so
        /// that array's order must match EFreqComponent. For example, "lf" gives (EFreqComponent)2,
        /// and "MF", which has no member of its own, stands at Unspecified's number and gives it.
        /// The match ignores case, and no match, including null, gives Unspecified.
        /// </summary>
        public static EFreqComponent GetDefaultFreqComponent(string binName)
        {
            var i = 0;
            foreach (var comp in FeqComponentNames)
            {
                if (string.Equals(comp, binName, StringComparison.OrdinalIgnoreCase)) return (EFreqComponent) i;
                i++;
            }

            return EFreqComponent.Unspecified;
        }

        // A method which validates the name of the spike or bin or epoch
        // Returns true is the name is valid, false otherwise. 'error' contains a short message explaining 
        // (in english) the problem with the string

        public static bool ValidateName(string name, out string error)
        {
            // name must not be null, because ToCharArray would throw. A name made only of spaces
            // passes all three checks.
            if (name == "")
            {
                error = "Name cannot be empty.";
                return false;
            }

            if (!name.ToCharArray().All(c => char.IsLetter(c) || char.IsNumber(c) || c == ' ' || c == '.' || c == '_'))
            {
                error =
                    "Invalid characters used. Do not use special characters other than \'.\' and \'_\' for naming.";
                return false;
            }

            // The limit is strict: at most 19 characters, so a 20-character name is rejected.
            // Character errors are reported before length errors.
            if (name.Length >= NameLength)
            {
                error = "Name is too long. Keep the name less than " + NameLength + " characters";
                return false;
            }

            error = null;
            return true;
        }
    }
}
