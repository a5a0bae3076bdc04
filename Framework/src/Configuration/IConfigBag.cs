using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    /// <summary>
    /// Provides facilities for loading and saving configuration information to and from an XML file.
    /// </summary>
    public interface IConfigBag
    {
        /// <summary>
        /// Serialized as an XML attribute rather than an element.
        /// </summary>
        [XmlAttribute] uint Version { get; set; }

        /// <summary>
        /// Reflects the outcome of the most recent ConfigValidate call.
        /// </summary>
        bool HasErrors { get; }

        bool HasWarnings { get; }

        /// <summary>
        /// Returns a new bag read from the file and leaves this instance unchanged.
        /// </summary>
        IConfigBag LoadNew(string filespec);
        object Clone();

        // Validate configuration.
        bool ConfigValidate();
        /// <summary>
        /// Return collection of error messages related to CongigValidate().
        /// </summary>
        /// <returns></returns>
        IEnumerable<string> Errors();
        /// <summary>
        /// Return errors as a human readable string.
        /// </summary>
        /// <returns></returns>
        string ErrorListText();
        /// <summary>
        /// Return collection of warning messages.
        /// </summary>
        /// <returns></returns>
        IEnumerable<string> Warnings();
        /// <summary>
        /// Return warnings as a human reable string.
        /// </summary>
        /// <returns></returns>
        string WarningListText();
        /// <summary>
        /// Return errors and warnings as a human readable string.
        /// </summary>
        /// <returns></returns>
        string ErrorsAndWarningsListText();
        /// <summary>
        /// Save version with fileSpec extended with time-stamp to directory that the application was started from.
        /// </summary>
        void SaveTimestampted();

        // Save back to file.
        void Save();
        // Save to alternate file.
        void Save(string filespec);
        // Save to stream.
        void Save(Stream stream);

        /// <summary>
        /// Back-reference excluded from XML so saving does not recurse into the owner.
        /// </summary>
        [System.ComponentModel.Browsable(false)] // keeps it out of the property grid
        [XmlIgnore] // won't serialize
        object Parent { get; set; }
    }
}
