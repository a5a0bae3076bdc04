using System;
using System.Collections.Generic;
using System.Linq;

namespace Garrezo.Objects
{
    /// <summary>
    /// One value of a subject's signal (an averaged parameter of one of its channels) at a time.
    /// </summary>
    public class SignalValue
    {
        public DateTime AbsoluteTime { get; set; }
        public string ValueString { get; set; }
        public string SignalName { get; set; }
    }

    public partial class ResultsDatabase
    {
        /// <summary>
        /// The averaged values of the subject's parameters between two offsets (minutes) from the
        /// experiment's time zero, each named "parameter channel".
        /// </summary>
        public IEnumerable<SignalValue> GetSignalsForSubjectId(string experimentFolder, long subjectId, double startMinutes, double endMinutes)
        {
            var subject = experiment.Subjects.Find(s => s.SubjectId == subjectId);
            if (subject == null)
                return Enumerable.Empty<SignalValue>();
            var timeZero = experiment.TimeZero.ToUniversalTime();
            var labels = subject.Channels.SelectMany(ReadIndividualChannelParameterLabelsForExport).ToList();
            return ReadEnumerableAverageData(subject, timeZero.AddMinutes(startMinutes), timeZero.AddMinutes(endMinutes))
                .Select(a => new SignalValue
                {
                    AbsoluteTime = a.EndTime,
                    ValueString = Convert.ToString(a.Value),
                    SignalName = labels.Where(l => l.SubjectChannelId == a.SubjectChannelID && l.ParameterId == a.ParameterID)
                                       .Select(l => l.ParameterName + " " + l.ChannelLabel).FirstOrDefault()
                });
        }
    }
}
