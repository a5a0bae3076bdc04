/*
 * Holds the digital display window settings: always-on-top, font family, and a timer's condition,
 * completion action, label, duration and colours. A config section wraps them and saves them to a
 * data contract XML string. Loading a string or resetting to defaults swaps in a new settings
 * object. The static font list is built once, on first access, from the system's installed
 * families minus a fixed set of excluded names.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Xml;

namespace Garrezo.Objects
{
    [DataContract]
    public class DigitalDisplayParameters
    {
        /// <summary>
        /// Family names left out of AllFonts. The match is exact and case-sensitive, so a family is
        /// only skipped if its name equals one of these strings.
        /// </summary>
        private static readonly string[] ignoreFonts = new string[]
        {
            "Microsoft Sans Serif",
            "MS Sans Serif",
            "MS Serif",
            "Small Fonts",
            "Webdings"
        };

        // Lazily initialize AllFonts to a list of all the available Fonts on the system.
        public static Lazy<IList<string>> AllFonts = new Lazy<IList<string>>( () =>
            FontFamily.Families.Select( family => family.Name ).Where( fontName => !ignoreFonts.Contains(fontName)).ToList()
        );

        public DigitalDisplayParameters()
        {
            // Default to blanking TimerLabel field
            TimerLabel = "Blank";
            // These colours are the same 255 and 0 defaults that DerivedParameter uses. As with
            // that class, deserialization skips this constructor, so they only apply to new
            // instances and to LoadDefaults.
            TimerTextColor = 255;
            TimerBackgroundColor = 0;
        }

        [DataMember]
        public bool IsAlwaysOnTop { get; set; }

        [DataMember]
        public string SelectedFontFamily { get; set; }

        [DataMember]
        public TimerCondition TimerCondition { get; set; }

        [DataMember]
        public TimerActionOnCompletion TimerActionOnCompletion { get; set; }

        [DataMember]
        public string TimerLabel { get; set; }

        [DataMember]
        public TimeSpan TimerDuration { get; set; }

        [DataMember]
        public int TimerTextColor { get; set; }

        [DataMember]
        public int TimerBackgroundColor { get; set; }

    }

    public class DigitalDisplayParametersConfigSection : IExperimentConfigSection
    {
        public DigitalDisplayParametersConfigSection()
        {
            _digitalDisplayParameters = new DigitalDisplayParameters();
        }

        /// <summary>
        /// Both load methods replace this object rather than changing it. Code that kept a
        /// reference to the earlier instance will not see values loaded later.
        /// </summary>
        public DigitalDisplayParameters _digitalDisplayParameters { get; private set; }

        public string SectionName { get { return "DigitalDisplayParameters"; } }

        /// <summary>
        /// Serializes the current settings to an XML string through an in-memory writer.
        /// LoadConfigSection reads that format back.
        /// </summary>
        public string SaveConfigSection()
        {
            using (StringWriter sw = new StringWriter())
            using (XmlTextWriter xtw = new XmlTextWriter(sw))
            {
                new DataContractSerializer(typeof(DigitalDisplayParameters)).WriteObject(xtw, _digitalDisplayParameters);
                return sw.ToString();
            }
        }

        /// <summary>
        /// A null payload throws from the StringReader constructor. Malformed XML throws from
        /// ReadObject. The catch rethrows unchanged, so errors reach the caller. Because the
        /// assignment only happens after ReadObject succeeds, a failed load keeps the previous
        /// settings.
        /// </summary>
        public void LoadConfigSection(string payload)
        {
            try
            {
                using (StringReader sr = new StringReader(payload))
                using (XmlTextReader xtr = new XmlTextReader(sr))
                {
                    DataContractSerializer ser = new DataContractSerializer(typeof(DigitalDisplayParameters));
                    _digitalDisplayParameters = (DigitalDisplayParameters)ser.ReadObject(xtr);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Discards the current settings in favour of a fresh instance that carries the constructor
        /// defaults.
        /// </summary>
        public void LoadDefaults()
        {
            _digitalDisplayParameters = new DigitalDisplayParameters();
        }

    }
}
