using System;
using System.Collections.Generic;
using System.Linq;

namespace Garrezo.Objects
{
    /// <summary>
    /// Limits which event fields are read with the events; an empty list reads none.
    /// </summary>
    public class FieldIdFilter
    {
        public FieldIdFilter(List<string> fieldIds)
        {
            FieldIds = fieldIds;
        }

        public List<string> FieldIds { get; private set; }
    }

    /// <summary>
    /// The event reads of the results export.
    /// </summary>
    public partial class MarksDatabase
    {
        /// <summary>
        /// The label of a subject's events: the subject's name, or its id where the experiment has
        /// no such subject.
        /// </summary>
        public string GetEventLabelForSubjectId(long subjectId)
        {
            var subject = CurrentExperiment.Subjects.Find(s => s.SubjectId == subjectId);
            return subject != null ? subject.Name : subjectId.ToString();
        }

        /// <summary>
        /// The subject's events between two offsets from the experiment's time zero.
        /// </summary>
        public List<MarksEvent> GetMarksInRange(long subjectId, TimeSpan start, TimeSpan end)
        {
            var timeZero = CurrentExperiment.TimeZero.ToUniversalTime();
            return ReadEvents(subjectId, timeZero + start, timeZero + end).ToList();
        }

        public IEnumerable<MarksEvent> GetMarksEvents(long subjectId, List<ulong> eventIds, FieldIdFilter fieldIdFilter)
        {
            return GetMarksEvents(new List<long> { subjectId }, eventIds, fieldIdFilter);
        }

        /// <summary>
        /// The events of the subjects whose ids are listed, with their subject's name.
        /// </summary>
        public IEnumerable<MarksEvent> GetMarksEvents(List<long> subjectIds, List<ulong> eventIds, FieldIdFilter fieldIdFilter)
        {
            var ids = new HashSet<ulong>(eventIds);
            foreach (var ev in ReadEvents(subjectIds, DateTime.MinValue, DateTime.MaxValue).Where(e => ids.Contains(e.EventId)))
            {
                ev.SubjectName = GetEventLabelForSubjectId(ev.SubjectId);
                yield return ev;
            }
        }
    }
}
