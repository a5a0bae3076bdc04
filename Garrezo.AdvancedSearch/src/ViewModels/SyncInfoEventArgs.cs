/*
 * Event argument types that carry a search, or a channel id, along with its data: a match result,
 * a list of log times, or a list of segment times. Every property is set once in the constructor
 * and is read-only from outside.
 */
using System;
using Garrezo.AdvancedSearch.Models.DomainModel;

namespace Garrezo.AdvancedSearch.ViewModels
{
	public class SyncInfoEventArgs : EventArgs
	{
		public SyncInfoEventArgs(long channelId, MatchResult matchResult)
		{
			ChannelId= channelId;
			MatchResult = matchResult;
		}

		 public long ChannelId { get; private set; }
		public MatchResult MatchResult { get; private set; }
	}

	public class RejectedResultsEventArgs : EventArgs
	{
		public RejectedResultsEventArgs(Search search, System.Collections.Generic.IList<long> logTimes)
		{
			this.Search = search;
		    // The list is stored as passed, not copied here, so later changes by the sender are
		    // visible to handlers.
		    LogTimes = logTimes;
		}

		public Search Search { get; private set; }
        public System.Collections.Generic.IList<long> LogTimes { get; private set; }
	}

	public class AddBdmsEventArgs : EventArgs
	{
        public AddBdmsEventArgs( Search search, System.Collections.Generic.IList<Garrezo.AdvancedSearch.Interfaces.SegmentTime> segments )
		{
		    this.Search = search;
            // The segments go to a handler by reference, like the lists in the other argument
            // types.
            Segments = segments;
		}

        public Search Search { get; private set; }
        public System.Collections.Generic.IList<Garrezo.AdvancedSearch.Interfaces.SegmentTime> Segments { get; private set; }
	}

	public class DeleteCyclesEventArgs : EventArgs
	{
		public DeleteCyclesEventArgs(Search search, System.Collections.Generic.IList<Garrezo.AdvancedSearch.Interfaces.SegmentTime> segments)
		{
			Search = search;
			Segments = segments;
		}

        public Search Search { get; private set; }
        public System.Collections.Generic.IList<Garrezo.AdvancedSearch.Interfaces.SegmentTime> Segments { get; private set; }
	}
}
