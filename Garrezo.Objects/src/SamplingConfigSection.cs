/*
 * Holds the experiment's list of sampling settings and converts it to and from XML with
 * DataContractSerializer, under the section name "SAMPLING". Saving fills in defaults when the
 * list is empty, then forces the first entry's interval and duration to zero before serializing.
 * Loading replaces the whole list with the payload's contents. LoadDefaults either builds three
 * fresh entries or resets the values of the entries at the PCP, First and Second indexes of an
 * existing list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

namespace Garrezo.Objects
{
    /// <summary>
    /// Defines the sampling experiment configuration section.
    /// </summary>
    public class SamplingConfigSection : IExperimentConfigSection
    {
        /// <summary>
        /// Default values: the First sampling gets duration 10 and interval 30, and the Second gets
        /// duration 20 and interval 60.
        /// </summary>
        private const int c_MaxContinuousSamplingDuration = 30;
        private const int c_MinContinuousSamplingDuration = 10;
        private const int c_MaxScheduleSamplingDuration1 = 60;
        private const int c_MinScheduleSamplingDuration1 = 20;

        private List<Sampling> m_samplings;

        /// <summary>
        /// Initializes a new instance of the <see cref="SamplingConfigSection"/> class.
        /// </summary>
        public SamplingConfigSection()
        {
            Samplings = new List<Sampling>();
        }

        /// <summary>
        /// Gets or sets the configuration samplings for the experiment.
        /// </summary>
        public List<Sampling> Samplings
        {
            get { return m_samplings; }
            private set
            {
                m_samplings = value;
            }
        }

        /// <summary>
        /// Gets the unique name of the configuration section.
        /// </summary>
        public string SectionName
        {
            get { return "SAMPLING"; }
        }

        /// <summary>
        /// Serializes the experiment sampling configuration and saves it to a string.
        /// </summary>
        /// <returns>
        /// The serialized sampling configuration.
        /// </returns>
        public string SaveConfigSection()
        {
            // Ensures index 0 exists before it is read below; an empty list gets the three default
            // entries.
            if (Samplings.Count == 0) LoadDefaults();

            //protect pcp from tampering
            if (Samplings[0].Interval != 0 ||
                Samplings[0].Duration != 0)
            {
                // The first entry is always saved with zero interval and duration, whatever the
                // caller set.
                Samplings[0].Interval = 0L;
                Samplings[0].Duration = 0L;
            }

            using (var stringWriter = new StringWriter())
            using (var xmlWriter = new XmlTextWriter(stringWriter))
            {
                var serializer = new DataContractSerializer(typeof(List<Sampling>));
                serializer.WriteObject(xmlWriter, Samplings);

                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Loads a serialized sampling configuration.
        /// </summary>
        /// <param name="payload">
        /// The serialized sampling configuration.
        /// </param>
        public void LoadConfigSection(string payload)
        {
            using (var stringReader = new StringReader(payload))
            using (var xmlReader = new XmlTextReader(stringReader))
            {
                // DTDs in the payload are rejected and no external resources are resolved while
                // reading.
                xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                xmlReader.XmlResolver = null;
                var serializer = new DataContractSerializer(typeof(List<Sampling>));
                // The deserialized list replaces the old one outright, with no checks on its
                // length or values.
                Samplings = (List<Sampling>)serializer.ReadObject(xmlReader);
            }
        }

        /// <summary>
        /// Loads the default sampling configuration into the experiment.
        /// </summary>
        public void LoadDefaults()
        {
            // With an empty list, three new entries are created. Otherwise the existing entries
            // keep their SamplingId and have only their values reset.
            if (Samplings.Count <= 0)
            {
                Samplings = new List<Sampling>();

                var pcp = new Sampling { SamplingId = SamplingTypeID.Continuous, Duration = 0, Interval = 0, MaxNumSubjects = 0 };
                var first = new Sampling { SamplingId = SamplingTypeID.Schedule1, Duration = c_MinContinuousSamplingDuration, Interval = c_MaxContinuousSamplingDuration, MaxNumSubjects = 0 };
                var second = new Sampling { SamplingId = SamplingTypeID.Schedule2, Duration = c_MinScheduleSamplingDuration1, Interval = c_MaxScheduleSamplingDuration1, MaxNumSubjects = 0 };

                // List.Insert throws if the index is past the current count, so these inserts run
                // in index order on the new list.
                Samplings.Insert((int)SamplingIndex.PCP, pcp);
                Samplings.Insert((int)SamplingIndex.First, first);
                Samplings.Insert((int)SamplingIndex.Second, second);
            }
            else
            {
                // This branch indexes the existing list directly and throws if it has fewer
                // entries than these indexes require.
                Samplings[(int)SamplingIndex.PCP].Duration = 0;
                Samplings[(int)SamplingIndex.PCP].Interval = 0;
                Samplings[(int)SamplingIndex.PCP].MaxNumSubjects = 0;
                Samplings[(int)SamplingIndex.First].Duration = c_MinContinuousSamplingDuration;
                Samplings[(int)SamplingIndex.First].Interval = c_MaxContinuousSamplingDuration;
                Samplings[(int)SamplingIndex.First].MaxNumSubjects = 0;
                Samplings[(int)SamplingIndex.Second].Duration = c_MinScheduleSamplingDuration1;
                Samplings[(int)SamplingIndex.Second].Interval = c_MaxScheduleSamplingDuration1;
                Samplings[(int)SamplingIndex.Second].MaxNumSubjects = 0;
            }
        }
    }
}
