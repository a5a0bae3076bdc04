/*
 * Stores two experiment configuration sections as XML text: the list of subjects, and a UI state
 * object that the UI layer fills. Each section takes its name from FluentSubject, turns its value
 * into a string with DataContractSerializer in SaveConfigSection, and rebuilds the value from such
 * a string in LoadConfigSection, so a payload must come from the matching Save. LoadDefaults
 * resets the value without reading anything.
 */
namespace Garrezo.Objects
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Xml;

    /// <summary>
    /// Define the configState and IExperimentConfigSection implemenatation for subject
    /// </summary>
    public class SubjectConfigSection : IExperimentConfigSection
    {
        public List<Subject> Subjects { get; private set; }

        public SubjectConfigSection()
        {
            Subjects = new List<Subject>();
        }

        #region IExperimentConfigSection Implementation
        public string SectionName
        {
            get { return FluentSubject.SubjectConfigurationPath; }
        }

        public string SaveConfigSection()
        {
            using (var stringWriter = new StringWriter())
            {
                using (var xmlTextWriter = new XmlTextWriter(stringWriter))
                {
                    // Subject and SubjectChannel are written through their DataMember attributes;
                    // members without one, such as SubjectChannel.IsHidden, are not saved and come
                    // back as false after loading.
                    new DataContractSerializer(typeof(List<Subject>)).WriteObject(xmlTextWriter, Subjects);
                    return stringWriter.ToString();
                }
            }
        }

        public void LoadConfigSection(string payload)
        {
            using (var stringReader = new StringReader(payload))
            {
                using (var reader = new XmlTextReader(stringReader))
                {
                    // DTD processing is prohibited and the resolver is cleared, so parsing the
                    // payload cannot pull in external entities or documents.
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    reader.XmlResolver = null;
                    var serializer = new DataContractSerializer(typeof(List<Subject>));
                    // Assigns a new list, so any reference a caller kept to the previous Subjects
                    // list no longer reflects this section.
                    Subjects = (List<Subject>)serializer.ReadObject(reader);
                }
            }
        }

        public void LoadDefaults()
        {
            Subjects = new List<Subject>();
        }
        #endregion IExperimentConfigSection Implementation
    }

    /// <summary>
    /// Define the configState and IExperimentConfigSection implemenatation for Ui
    /// </summary>
    public class SubjectUIConfigSection : IExperimentConfigSection
    {
        /// <summary>
        /// Object that can be used by the UI layer to persist state as it sees fit. the Ui Factory returns a dictionary for it, but can be simple stuff as we need.
        /// </summary>
        public object UiState { get; set; }

        #region IExperimentConfigSection Implementation
        public string SectionName
        {
            get { return FluentSubject.SubjectUIConfigurationPath; }
        }

        public SubjectUIConfigSection()
        { }

        public string SaveConfigSection()
        {
            using (var stringWriter = new StringWriter())
            {
                using (var xmlTextWriter = new XmlTextWriter(stringWriter))
                {
                    // The serializer is built for Dictionary<string, bool>, so UiState is expected
                    // to hold that type when saving, even though the property is typed as object.
                    new DataContractSerializer(typeof(Dictionary<string, bool>)).WriteObject(xmlTextWriter, UiState);
                    return stringWriter.ToString();
                }
            }
        }

        public void LoadConfigSection(string payload)
        {
            using (var stringReader = new StringReader(payload))
            {
                using (var reader = new XmlTextReader(stringReader))
                {
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    reader.XmlResolver = null;
                    var serializer = new DataContractSerializer(typeof(Dictionary<string, bool>));
                    // ReadObject returns the dictionary typed as object, so readers of UiState
                    // must cast it back to Dictionary<string, bool>.
                    UiState = serializer.ReadObject(reader);
                }
            }
        }

        public void LoadDefaults()
        {
            UiState = null;
        }
        #endregion IExperimentConfigSection Implementation
    }
}
