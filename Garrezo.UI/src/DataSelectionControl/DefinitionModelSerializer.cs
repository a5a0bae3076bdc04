/*
 * Loads and saves the list of definitions as a single DataContract XML file in the folder of the
 * current experiment. If the file is missing or cannot be read, loading returns an empty list, and
 * an unreadable file is also deleted. Saving writes a temporary file first and then moves it into
 * place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Garrezo.Objects;

namespace Garrezo.UI.DataSelectionControl
{
    internal class DefinitionModelSerializer
    {
        private const string DefinitionsFileName = @"StartReviewDefinitions.lst";

        /// <summary>
        /// Resolved on each use, so it follows whichever experiment is current at the time of the
        /// call.
        /// </summary>
        private static string DefinitionsFileForCurrentExperiment
        {
            get
            {
                return Path.Combine(Experiment.CurrExperiment.ExperimentFolder, DefinitionsFileName);
            }
        }

        public static List<DefinitionModel> GetDefinitionsForExperiment()
        {
            var filePath = DefinitionsFileForCurrentExperiment;
            if (!File.Exists(filePath))
            {
                return new List<DefinitionModel>();
            }
            try
            {
                using (FileStream stream = File.OpenRead(filePath))
                {
                    var dataContractSerializer = new DataContractSerializer(typeof(List<DefinitionModel>));
                    return (List<DefinitionModel>) dataContractSerializer.ReadObject(stream);
                }
            }
            catch (Exception)
            {
                // Any read or parse failure discards the file, so the next save starts from an
                // empty list.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                return new List<DefinitionModel>();
            }
        }

        /// <summary>
        /// Every passed definition is marked as no longer new before anything is written, so the
        /// caller's objects are changed even if the write then fails.
        /// </summary>
        public static void SaveDefinitionsForExperiment(List<DefinitionModel> definitions)
        {
            var filePath = DefinitionsFileForCurrentExperiment;
            // File.Create overwrites a temporary file left behind by an earlier failed save.
            var tempFilePath = filePath + ".tmp";
            try
            {
                foreach (var definitionModel in definitions)
                {
                    definitionModel.IsNew = false;
                }
                using (FileStream stream = File.Create(tempFilePath))
                {
                    var dataContractSerializer = new DataContractSerializer(typeof(List<DefinitionModel>));
                    dataContractSerializer.WriteObject(stream, definitions);
                }
                // The old file is replaced only after the new content has been fully written.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                File.Move(tempFilePath, filePath);
            }
            catch (Exception)
            {
                // On any failure the partly written file is removed, unless the old file is already
                // gone and it is the only copy left, and the error is passed on to the caller.
                if (File.Exists(tempFilePath) && File.Exists(filePath))
                {
                    File.Delete(tempFilePath);
                }
                throw;
            }
        }
    }
}
