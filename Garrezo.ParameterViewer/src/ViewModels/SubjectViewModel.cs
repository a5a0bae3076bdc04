using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using static Garrezo.ParameterViewer.P6DatabaseExtractor;

namespace Garrezo.ParameterViewer.ViewModels
{
    /// <summary>
    /// One subject of the experiment: its parameters from the subject's results database and its
    /// events and notes from the subject's marks database, both found beside the experiment file.
    /// </summary>
    public class SubjectViewModel : INotifyPropertyChanged
    {
        private readonly GarrezoSubject _subject;
        private readonly TimeZoneInfo _timeZoneInfo;
        private readonly string _marksPath;
        private bool _isSelected;

        public SubjectViewModel(string experimentFileName, GarrezoSubject subject, TimeZoneInfo timeZoneInfo)
        {
            _subject = subject;
            _timeZoneInfo = timeZoneInfo;
            Parameters = new ObservableCollection<ParameterViewModel>();

            var experimentFolder = Path.GetDirectoryName(Path.GetFullPath(experimentFileName));
            var resultsPath = GetResultsDatabasePath(experimentFolder, subject);
            _marksPath = GetMarksDatabasePath(experimentFolder, subject);

            if (resultsPath != null)
            {
                // Types of one experiment share its guid, so the same parameter of two subjects is
                // one type.
                var experimentGuid = GetGarrezoExperimentGuid(experimentFileName);
                var channelIds = subject.Channels.Select(c => c.SubjectChannelId).ToList();
                foreach (var parameterInfo in GetAlgorithmParametersDictionary(resultsPath).SelectMany(kvp => kvp.Value))
                {
                    if (channelIds.Any() && !channelIds.Contains(parameterInfo.SubjectChannelId))
                    {
                        continue;
                    }
                    Parameters.Add(new ParameterViewModel(resultsPath, new ParameterTypeInfo(parameterInfo, experimentGuid),
                        parameterInfo.ChannelParameterId, timeZoneInfo));
                }
            }

            ReadMarks();
        }

        public string Name => _subject.Name;

        public long SubjectId => _subject.SubjectId;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (value == _isSelected)
                    return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<ParameterViewModel> Parameters { get; private set; }

        public List<GarrezoEvent> Events { get; private set; }

        public List<GarrezoNote> Notes { get; private set; }

        private void ReadMarks()
        {
            Events = _marksPath != null ? ReadEvents(_marksPath, _timeZoneInfo) : new List<GarrezoEvent>();
            Notes = _marksPath != null ? ReadNotes(_marksPath, _timeZoneInfo) : new List<GarrezoNote>();
        }

        /// <summary>
        /// Reads the events and notes again and lets every parameter drop its values.
        /// </summary>
        public void Sync(bool syncAll)
        {
            ReadMarks();
            foreach (var parameter in Parameters)
            {
                parameter.Sync(syncAll);
            }
        }

        /// <summary>
        /// The distinct event types among this subject's events, in order of first occurrence.
        /// </summary>
        public IEnumerable<EventTypeInfo> GetEventTypes()
        {
            return Events.Select(e => new EventTypeInfo(e.EventIndex, e.EventName)).Distinct().ToList();
        }

        /// <summary>
        /// Vertical lines at the events, labelled with the event letter.
        /// </summary>
        public IEnumerable<Annotation> GetEvents()
        {
            return Events.Select(e => new LineAnnotation
            {
                Type = LineAnnotationType.Vertical,
                LineStyle = LineStyle.LongDash,
                X = DateTimeAxis.ToDouble(e.EventTime),
                Text = string.Format("{0} ", e.EventLetter),
                TextOrientation = AnnotationTextOrientation.Horizontal,
                Color = OxyColors.Gray,
                ToolTip = e.EventName
            }).ToList();
        }

        /// <summary>
        /// Vertical lines at the notes, with the note text and its author as tool tip.
        /// </summary>
        public IEnumerable<Annotation> GetNotes()
        {
            return Notes.Select(n => new LineAnnotation
            {
                Type = LineAnnotationType.Vertical,
                LineStyle = LineStyle.Dot,
                X = DateTimeAxis.ToDouble(n.NoteTime),
                Text = "N",
                TextOrientation = AnnotationTextOrientation.Horizontal,
                Color = OxyColors.SteelBlue,
                ToolTip = $"{n.NoteText} ({n.UserName})"
            }).ToList();
        }

        public override string ToString() => Name;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
