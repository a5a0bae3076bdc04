/*
 * Holds one experiment log record: a timestamp, where and by whom it was made, a description, and
 * optional before and after values of a change. The two shorter constructors stamp the current UTC
 * time. The full constructor keeps the time it is given.
 */
using System;
using System.Data.SqlTypes;

namespace Garrezo.Log
{
    public class ExperimentLogEntry
    {
        #region Constructor
        public ExperimentLogEntry()
        {
            Time = DateTime.UtcNow;
        }

        public ExperimentLogEntry(String description)
        {
            Time = DateTime.UtcNow;
            Description = description;
        }

        public ExperimentLogEntry(DateTime time, String origin, String user, String computerName, String description, String changeFrom, String changeTo)
        {
            // The time is stored as given, with no conversion; FetchRange passes local times here,
            // unlike the UTC stamp of the other constructors.
            Time = time;
            Origin = origin;
            User = user;
            ComputerName = computerName;
            Description = description;
            ChangeFrom = changeFrom;
            ChangeTo = changeTo;
        }
        #endregion

        #region Instance Data
        public DateTime    Time         { get; set; }
        public String      Origin       { get; set; }
        public String      ComputerName { get; set; }
        public String      User         { get; set; }
        public String      Description  { get; set; }
        public String      ChangeFrom   { get; set; }
        public String      ChangeTo     { get; set; }
        #endregion
    }
}
