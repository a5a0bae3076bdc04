namespace Garrezo.UI.Controls
{
    /// <summary>
    /// Represents the part of a DateTime value.
    /// </summary>
    public enum DateTimePart
    {
        /// <summary>
        /// The day of the month field ([1 - 31] depending on month).
        /// </summary>
        Day,

        /// <summary>
        /// The name of the day of the month field (dependent on culture).
        /// </summary>
        DayName,

        /// <summary>
        /// The AM/PM designator (also known as the meridiem) field (dependent on culture).
        /// </summary>
        AmPm,

        /// <summary>
        /// The millisecond field ([0 - 999]).
        /// </summary>
        Millisecond,

        /// <summary>
        /// The 12 hour field of a day ([0 - 11]).
        /// </summary>
        Hour12,

        /// <summary>
        /// The 24 hour field of a day ([0 - 23]).
        /// </summary>
        Hour24,

        /// <summary>
        /// The minute field of an hour ([0 - 59]).
        /// </summary>
        Minute,

        /// <summary>
        /// The month field of a year ([1 - 12]).
        /// </summary>
        Month,

        /// <summary>
        /// The name of the month field (dependent on culture).
        /// </summary>
        MonthName,

        /// <summary>
        /// Other fields not considered a date/time part.
        /// </summary>
        Other,

        /// <summary>
        /// Same as <see cref="AmPm"/>.
        /// </summary>
        Period,

        /// <summary>
        /// the time zone (dependent on culture).
        /// </summary>
        TimeZone,

        /// <summary>
        /// The second field of a minute ([0 - 59]).
        /// </summary>
        Second,

        /// <summary>
        /// The year field.
        /// </summary>
        Year
    }
}
