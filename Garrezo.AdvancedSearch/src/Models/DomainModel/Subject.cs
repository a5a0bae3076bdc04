using System.Collections.Generic;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    /// <summary>
    /// A recorded subject along with the channels recorded for it.
    /// </summary>
    public class Subject
    {
        #region Properties

        public long Id { get; private set; }
        public string Name { get; private set; }
        public ESpecies SpeciesType { get; private set; }

        /// <summary>
        /// There will be only one primary channel object.
        /// There will be atleast one associated channel along with primary channel
        /// </summary>
        public List<Channel> Channels { get; private set; }

        #endregion

        #region Contructor

        public Subject(long id, string name, ESpecies speciesType)
        {
            Id = id;
            Name = name;
            SpeciesType = speciesType;
            Channels = new List<Channel>();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Algo ids are listed once per channel, so duplicates stay when several channels share an
        /// algorithm.
        /// </summary>
        public List<int> GetAssociatedAlgoList()
        {
            var algoList = new List<int>();
            foreach (var channel in Channels)
            {
                algoList.Add(channel.AlgorithmId);
            }

            return algoList;
        }

        #endregion

    }
}
