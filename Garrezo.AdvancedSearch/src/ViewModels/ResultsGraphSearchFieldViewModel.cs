/*
 * Backs one selectable entry in a results graph's field list for a single search. IsSelected is
 * stored in the graph's SearchFields map, keyed by the search's primary channel id, as a list of
 * search definition ids. FieldName joins the subject name, channel label and definition name with
 * colons.
 */
using System;
using System.Collections.Generic;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Garrezo.AdvancedSearch.Infrastructure;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.AdvancedSearch.Models.Service;

namespace Garrezo.AdvancedSearch.ViewModels
{
    public class ResultsGraphSearchFieldViewModel : NotifyPropertyChanged
    {
        private readonly Search _search;
        private readonly IReviewConfig _reviewConfig;
        private readonly ResultsGraph _graph;

        public bool IsSelected
        {
            get
            {
                // Selected only when the channel has a list and that list holds this definition's
                // id; a missing list reads as false.
                return (
                    _graph.SearchFields.TryGetValue(_search.PrimaryChannel.Id, out var selectedFields)
                    && selectedFields.Contains(_search.SearchDefinition.Id)
                );
            }
            set
            {
                // Creates the channel's list on first use, so the add or remove below always has a
                // list to work on.
                if (!_graph.SearchFields.TryGetValue(_search.PrimaryChannel.Id, out var selectedFields))
                {
                    _graph.SearchFields[_search.PrimaryChannel.Id] = new List<Guid>();
                }

                if (value)
                {
                    // Checked before adding so the same id is never stored twice.
                    if (!_graph.SearchFields[_search.PrimaryChannel.Id].Contains(_search.SearchDefinition.Id))
                        _graph.SearchFields[_search.PrimaryChannel.Id].Add(_search.SearchDefinition.Id);
                }
                else
                {
                    // An empty list stays in the map after the last field is deselected.
                    _graph.SearchFields[_search.PrimaryChannel.Id].Remove(_search.SearchDefinition.Id);
                }

                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// For example, subject A, channel C1 and definition D give "A:C1:D".
        /// </summary>
        public string FieldName { get => String.Format("{0}:{1}:{2}", _reviewConfig.GetChannelsSubject(_search.PrimaryChannel.Id).Name, _search.PrimaryChannel.Label, _search.SearchDefinition.Name); }

        public ResultsGraphSearchFieldViewModel(Search search, ResultsGraph graph, IReviewConfig reviewConfig)
        {
            _search = search;
            _graph = graph;
            _reviewConfig = reviewConfig;
        }
    }
}
