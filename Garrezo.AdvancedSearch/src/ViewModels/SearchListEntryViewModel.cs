/*
 * Presents one search definition as a row in a search list, reading the name, id, species, colour
 * setting and algorithm codes directly from the definition. The status text and match count depend
 * on the aggregate status the search configuration reports for the definition's id, so they change
 * as searches run. Dispose drops the definition reference.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.ViewModels
{
    public class SearchListEntryViewModel : NotifyPropertyChanged, IDisposable
    {
        #region public members

        #region properties

        public SearchDefinition SearchDefinition { get; private set; }
        public Guid Id { get { return SearchDefinition.Id; } }
        public string Search { get { return SearchDefinition.Name; } }
        private long _matches;
        public long Matches
        {
            get
            {
                // Until the aggregate status is Completed, the count reads as -1 whatever value
                // was stored.
                if (_searchConfig.GetAggregateStatusForSearchDefinition(Id) != SearchStatus.Completed)
                {
                    return (-1L);
                }
                return (_matches);
            }
            set
            {
                _matches = value;
                // Setting the count notifies Match, the text shown for display, and not Matches.
                OnPropertyChanged(() => this.Match);
            }
        }

        public string Match
        {
            get
            {
                string myReturnValue = string.Empty;

                // Idle shows nothing, Waiting and InProgress show text, and Completed shows the
                // count; any other status returns the empty string.
                switch (_searchConfig.GetAggregateStatusForSearchDefinition(Id))
                {
                    case SearchStatus.Idle:
                        myReturnValue = string.Empty;
                        break;
                    case SearchStatus.Waiting:
                        myReturnValue = "Waiting";
                        break;
                    case SearchStatus.InProgress:
                        myReturnValue = "In Progress";
                        break;
                    case SearchStatus.Completed:
                        myReturnValue = string.Format("{0}", Matches);
                        break;
                }

                return (myReturnValue);
            }
        }

        /// <summary>
        /// Gets or set a value to evaluate whether the loaded search is valid or not.
        /// </summary>
        public bool Valid { get; private set; }

        /// <summary>
        /// Gets String containing the different information, used as ToolTopText.
        /// </summary>
        public string ToolTipString
        {
            get
            {
                return "Species: " + Species;
            }
        }

        /// <summary>
        /// Recomputed from the definition on every read.
        /// </summary>
        public List<Tuple<int, int>> AlgoIds { get { return SearchDefinition.GetAlgoCodes( _searchConfig); } }

        public ESpecies Species { get { return SearchDefinition.Species; } }

        public bool IsBackgroundColorDisplayed { get { return SearchDefinition.IsBackgroundColorDisplayed; } }

        public SolidColorBrush BackgroundColor
        {
            get
            {
                // 1. Grab each component of the RGB value.
                var redComponent = (byte)(SearchDefinition.BackgroundColor & 0x000000ff);
                var greenComponent = (byte)((SearchDefinition.BackgroundColor & 0x0000ff00) >> 8);
                var blueComponent = (byte)((SearchDefinition.BackgroundColor & 0x00ff0000) >> 16);

                return new SolidColorBrush(Color.FromRgb(redComponent, greenComponent, blueComponent));
            }
        }

        #endregion

        #endregion public members
        #region private members

        private readonly ISearchConfig _searchConfig;

        #endregion
        #region constructors

        /// <summary>
        /// Entries created through this constructor are marked valid.
        /// </summary>
        public SearchListEntryViewModel(SearchDefinition searchDefinition, ISearchConfig searchConfig)
            : this(searchDefinition, searchConfig, true)
        {

        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="searchDefinition">Search Definition</param>
        /// <param name="searchConfig">Advanced Search Configuration</param>
        /// <param name="valid">If the Information from the file(*.pan.ASF) and file its self is valid(proper information) 
        /// valid is true else valid is false.</param>
        public SearchListEntryViewModel(SearchDefinition searchDefinition, ISearchConfig searchConfig, bool valid)
        {
            SearchDefinition = searchDefinition;
            _searchConfig =searchConfig;
            Valid = valid;
        }

        #endregion constructors
        #region Implementation of IDisposable

        public void Dispose()
        {
            // After this, members that read SearchDefinition, such as Id and Search, throw a
            // NullReferenceException.
            SearchDefinition = null;
        }

        #endregion
    }
}
