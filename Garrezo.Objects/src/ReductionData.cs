/*
 * Carries one computed statistic value together with the identifiers and time span it belongs to,
 * as a mutable record with no validation or links between its fields.
 */
using System;

namespace Garrezo.Objects
{
    public class ReductionData
    {
        /// <summary>
        /// Typed as object so a value of any type can be held; callers must cast it back, and null
        /// means no value was set.
        /// </summary>
        object _Value = null;
        long _ReductionIntervalID;
        string _StatName;
        /// <summary>
        /// DateTime.MinValue marks a start or end time that has not been assigned, since DateTime
        /// itself cannot be null.
        /// </summary>
        DateTime _StartTime = System.DateTime.MinValue;
        DateTime _EndTime = System.DateTime.MinValue;
        string _IntervalLabel;
        long _SubjectChannelID;
        long _ParameterID;
        long _StatisticID;
        long _SubjectID;

        public ReductionData()
        {
        }

        public object Value { get => _Value; set => _Value = value; }
        public long ReductionIntervalID { get => _ReductionIntervalID; set => _ReductionIntervalID = value; }
        public string StatName { get => _StatName; set => _StatName = value; }
        public DateTime StartTime { get => _StartTime; set => _StartTime = value; }
        public DateTime EndTime { get => _EndTime; set => _EndTime = value; }
        public string IntervalLabel { get => _IntervalLabel; set => _IntervalLabel = value; }
        public long SubjectChannelID { get => _SubjectChannelID; set => _SubjectChannelID = value; }
        public long ParameterID { get => _ParameterID; set => _ParameterID = value; }
        public long StatisticID { get => _StatisticID; set => _StatisticID = value; }
        public long SubjectID { get => _SubjectID; set => _SubjectID = value; }
    }
}
