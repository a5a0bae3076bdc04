/*
 * A row view model for a channel list that joins a subject, channel, algorithm, search definition
 * and search, and turns them into display values. Match turns the search status into text: empty
 * when idle, "Waiting", "In Progress", or the match count once the search has completed. Matches
 * reads -1 until then. Dispose only drops the references, so ChannelNumber, ChannelName,
 * SubjectName and Algorithm should be read only before it is called.
 */
using System;
using System.Linq.Expressions;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Models.DomainModel;


namespace Garrezo.AdvancedSearch.ViewModels
{
    public class ChannelListEntryViewModel : NotifyPropertyChanged, IDisposable
    {
        public AlgorithmInfo AlgorithmInfo { get; private set; }
        public Channel Channel { get; private set; }
        public Subject Subject { get; private set; }
        public SearchDefinition SearchDefinition { get; set; }
        public Search Search { get; set; }
        public long ChannelNumber { get { return this.Channel.Id; } }
        /// <summary>
        /// The label depends on the version captured at construction, not on any later state.
        /// </summary>
        public string ChannelName { get { return this.Channel.GetDisplayLabel(_garrezoVersion); } }
        public string SubjectName { get { return Subject.Name; } }
        public string Algorithm
        {
            get { return AlgorithmInfo.AbbreviatedName; }
        }
        public string SearchName
        {
            get 
            { 
                if ( SearchDefinition != null )
                    return SearchDefinition.Name;
                return string.Empty;
            }
        }
        /// <summary>
        /// Stored as given even while the search is still running; the Matches getter decides when
        /// it is visible.
        /// </summary>
        private long _matches;
        public long Matches
        {
            // -1 is the "not available" value; for example, a search that is InProgress with a
            // stored count of 12 still reads -1.
            get { if (Search == null || Search.Status != SearchStatus.Completed) return -1; return this._matches; }
            // Raises the change for Match, which is the property that shows the count as text.
            set { _matches = value; OnPropertyChanged(() => this.Match); }
        }

        private readonly GarrezoVersion _garrezoVersion;

        public string Match
        {
            get
            {
                string ret = string.Empty;

                // A null search, or a status not listed below, leaves the text empty.
                if (Search != null)
                {
                    switch (this.Search.Status)
                    {
                        case SearchStatus.Idle:
                            ret = string.Empty;
                            break;
                        case SearchStatus.Waiting:
                            ret = "Waiting";
                            break;
                        case SearchStatus.InProgress:
                            ret = "In Progress";
                            break;
                        case SearchStatus.Completed:
                            // Status is Completed here, so Matches returns the stored count; for
                            // example, 12 becomes "12".
                            ret = string.Format("{0}", this.Matches);
                            break;
                    }
                }

                return ret;
            }

        }

        public bool Enabled { get; set; }

        public ChannelListEntryViewModel( Subject subject, Channel channel, AlgorithmInfo algorithmInfo, SearchDefinition searchDefinition, Search search, GarrezoVersion garrezoVersion )
        {
            this.Subject = subject;
            this.Channel = channel;
            this.AlgorithmInfo = algorithmInfo;
            this.SearchDefinition = searchDefinition;
            this.Search = search;
            Enabled = true;
            _garrezoVersion = garrezoVersion;
        }

        public ESpecies GetSpecies()
        {
            return Subject.SpeciesType;
        }

        public void Dispose()
        {
            // After this, Matches reads -1 and Match and SearchName read as empty strings.
            this.Search = null;
            this.AlgorithmInfo = null;
            this.Channel = null;
            this.Subject = null;
            this.SearchDefinition = null;
        }
    }
}
