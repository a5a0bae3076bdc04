/*
 * Holds one averaged value for a time span from StartTime to EndTime, with the ids of its averaged
 * interval, subject channel, parameter and subject, each exposed through a plain get/set property.
 */
using System;

namespace Garrezo.Objects
{
    public class AverageData
    {
        /// <summary>
        /// Typed as object, so readers must know the stored type and cast it themselves.
        /// </summary>
        private object value;
        private DateTime endTime;
        private DateTime startTime;
        private long averagedIntervalId;
        private long subjectChannelId;
        private long parameterId;
        private long subjectId;

        public AverageData() { }
        public object Value { get { return value; } set { this.value = value; } }
        public DateTime EndTime { get { return endTime; } set { endTime = value; } }
        public DateTime StartTime { get { return startTime; } set { startTime = value; } }
        public long AveragedIntervalID { get { return averagedIntervalId; } set { averagedIntervalId = value; } }
        public long SubjectChannelID { get { return subjectChannelId; } set { subjectChannelId = value; } }
        public long ParameterID { get { return parameterId; } set { parameterId = value; } }
        public long SubjectID { get { return subjectId; } set { subjectId = value; } }
    }
}
