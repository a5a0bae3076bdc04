/*
 * Holds one note placed at a time on a subject channel, with its text, two flags, the user name
 * and the creation time. Unlike Time, CreatedTime is kept as a string, so this class does no date
 * parsing or formatting.
 */
using System;

namespace Garrezo.Objects
{
    public class MarksNote
    {
        public MarksNote(long subjectChannelId, DateTime time, string text, bool isNewNote, bool isChangeNote, string userName, string createdTime)
        {
            SubjectChannelId = subjectChannelId;
            Time = time;
            Text = text;
            IsNewNote = isNewNote;
            IsChangeNote = isChangeNote;
            UserName = userName;
            CreatedTime = createdTime;
        }

        public long SubjectChannelId { get; set; }
        public DateTime Time { get; set; }
        public string Text { get; set; }
        public bool IsNewNote { get; set; }
        public bool IsChangeNote { get; set; }
        public string UserName { get; set; }
        public string CreatedTime { get; set; }
    }
}
