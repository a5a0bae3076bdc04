/*
 * View-model records for a subject's channel choice and for algorithm defaults. A PgSubjectChannel
 * stores a channel id, channel name, subject name and an enabled flag, and raises PropertyChanged
 * when Enabled, ChannelName or SelectedChannel is set. SelectedChannel is not stored: it is looked
 * up by matching ChannelId against the Channels list, and setting it copies that channel's name
 * and id back. PgAlgorithm holds lists of ParamSource and TimingMark choices and picks a default
 * from each by algorithm id and name prefix. PgChannel, ParamSource and TimingMark can be set only
 * through their constructors.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using Garrezo.Objects;

namespace Garrezo.UI.Variability
{
	public class PgSubjectChannel : INotifyPropertyChanged, IEquatable<PgSubjectChannel>
	{
		bool _enabled;

		public bool Enabled
		{
			get { return _enabled; }
			set
			{
				_enabled = value;
				OnPropertyChanged();
			}
		}

		public int ChannelId { get; set; }

		string _channelName;

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// The handler is copied to a local before the null check, so a subscriber removed between
		/// the check and the call cannot cause a null invocation; CallerMemberName supplies the
		/// calling property's name.
		/// </summary>
		private void OnPropertyChanged( [CallerMemberName] string propertyName = null )
		{
			var handler = PropertyChanged;
			if( handler != null ) handler( this, new PropertyChangedEventArgs( propertyName ) );
		}

		/// <summary>
		/// Equal only when id, channel name, subject name and Enabled all match; the string
		/// comparisons call Equals on this instance's names, so those names must be non-null.
		/// </summary>
		public bool Equals( PgSubjectChannel y )
		{
			if( !ChannelId.Equals( y.ChannelId )
				|| !ChannelName.Equals( y.ChannelName )
				|| !SubjectName.Equals( y.SubjectName ) )
				return false;
			else
				return Enabled.Equals( y.Enabled );
		}

		public PgSubjectChannel( int channelId, string channelName, string subjectName, bool enabled )
		{
			ChannelId = channelId;
			ChannelName = channelName;
			SubjectName = subjectName;
			LinkedDefinitionId = "";
			Enabled = enabled;
			// Channels starts empty, so SelectedChannel stays null until a channel whose Id equals
			// ChannelId is added to the collection.
			_channels = new ObservableCollection<PgChannel>();
		}

		public string SubjectName { get; private set; }

		public string ChannelName
		{
			get
			{
				return _channelName;
			}
			set
			{
				_channelName = value;
				OnPropertyChanged();
			}
		}

		public PgChannel SelectedChannel
		{
			// Yields null when no entry matches; e.g. with ChannelId 5 and channels with ids 1 and
			// 2, no channel is selected.
			get { return Channels.FirstOrDefault( c => c.Id == ChannelId ); }

			set
			{
				// A null assignment is ignored, so clearing a selection keeps the stored id and
				// name.
				if( value == null )
					return;
				// Setting ChannelName raises its own change event, and the final call then raises
				// one for SelectedChannel.
				ChannelName = value.Name;
				ChannelId = value.Id;
				OnPropertyChanged();
			}
		}

		ObservableCollection<PgChannel> _channels;
		public ObservableCollection<PgChannel> Channels
		{
			get { return _channels; }
			set { return; }
		}

		public string LinkedDefinitionId { get; set; }
	}

	public class PgAlgorithm
	{
		public PgAlgorithm( int algoId )
		{
			AlgoId = algoId;
			SourceParams = new ObservableCollection<ParamSource>();
			TimingMarks = new ObservableCollection<TimingMark>();
		}

		public string Name
		{
			get
			{
				// Reading Name requires a loaded current experiment whose algorithm list holds
				// AlgoId; otherwise it throws rather than returning null.
				var algo = Experiment.CurrExperiment.Algorithms.FirstOrDefault( algo2 => algo2.Id == AlgoId );
				if( algo != null )
					return algo.Abbreviation;
				else
					throw new Exception( "Algorithm not found" );
			}
			private set
			{
				if( value == null )
					throw new ArgumentNullException( "value" );
			}
		}

		public int AlgoId { get; private set; }

		/// <summary>
		/// Algorithm ids with a preferred parameter are matched by name prefix; other ids and
		/// failed matches fall back to the first source, and an empty SourceParams returns null.
		/// E.g. with AlgoId 2 and sources named "Amp" then "Period1", "Period1" is returned; with
		/// AlgoId 5 it is "Amp".
		/// </summary>
		public ParamSource GetDefaultParamSource()
		{
			ParamSource ps = null;
			switch( AlgoId )
			{
				case 1: //Max Slope
					ps = SourceParams.FirstOrDefault( sc => sc.Name.StartsWith( "IBIms" ) );
					break;
				case 2: //Minimum Slope
					ps = SourceParams.FirstOrDefault( sc => sc.Name.StartsWith( "Period" ) );
					break;
				case 7: //HeartRateSWF
					ps = SourceParams.FirstOrDefault( sc => sc.Name.StartsWith( "RR" ) );
					break;
				default:
					break;
			}
			if( ps == null ) //check for "Any" params && use param[0] as a last resort
				ps = SourceParams.FirstOrDefault();
			return ps;
		}

		/// <summary>
		/// Uses the same prefix-then-first scheme as GetDefaultParamSource, applied to TimingMarks;
		/// the result is null only when TimingMarks is empty.
		/// </summary>
		public TimingMark GetDefaultTimingMarks()
		{
			TimingMark tm = null;
			switch( AlgoId )
			{
				case 1: //Max Slope
					tm = TimingMarks.FirstOrDefault( tmark => tmark.Name.StartsWith( "Max Slope" ) );
					break;
				case 2: //Minimum Slope
					tm = TimingMarks.FirstOrDefault( tmark => tmark.Name.StartsWith( "Minimum Slope" ) );
					break;
				case 7: //HeartRateSWF
					tm = TimingMarks.FirstOrDefault( tmark => tmark.Name.StartsWith( "R Wave" ) );
					break;

				default:
					break;
			}
			if( tm == null ) // check for "Any" timing mark && use timing mark[0] as a last resort
				tm = TimingMarks.FirstOrDefault();
			return tm;
		}

		public ObservableCollection<ParamSource> SourceParams { get; private set; }

		public ObservableCollection<TimingMark> TimingMarks { get; private set; }
	}

	public class PgChannel
	{
		/// <summary>
		/// Id is the value that PgSubjectChannel matches against its ChannelId.
		/// </summary>
		public PgChannel( int id, string name, int algoId )
		{
			Name = name;
			Id = id;
			AlgoId = algoId;
		}

		public string Name { get; private set; }
		public int Id { get; private set; }

		public int AlgoId { get; private set; }
	}

	public class ParamSource
	{
		public ParamSource( int id, int paramIndex, string name )
		{
			Name = name;
			Id = id;
			ParamIndex = paramIndex;
		}

		public string Name { get; private set; }
		public int Id { get; private set; }
		public int ParamIndex { get; private set; }
	}

	public class TimingMark
	{
		public TimingMark( int id, int markType, string name )
		{
			Name = name;
			Id = id;
			MarkType = markType;
		}

		public string Name { get; private set; }
		public int Id { get; private set; }
		public int MarkType { get; private set; }
	}
}
