/*
 * Holds one alarm's settings (a sound file, a list of AlarmValue entries, and timer, silence and
 * character flags), each behind a plain get/set property.
 */
using System.Collections.Generic;

namespace Garrezo.Objects
{
    public class BindableAlarmInfo
    {
        private string soundFile;
        private List<AlarmValue> alarmValues;
        private bool timerAlarm;
        private bool silenceAlarm;
        private char alarmChar;

        public BindableAlarmInfo()
        {
            // AlarmValues starts as an empty list rather than null; 32 is only its starting
            // capacity, not a limit.
            AlarmValues = new List<AlarmValue>(32);
        }

        public string SoundFile { get { return soundFile; } set { soundFile = value; } }
        public List<AlarmValue> AlarmValues { get { return alarmValues; } set { alarmValues = value; } }
        public bool TimerAlarm { get { return timerAlarm; } set { timerAlarm = value; } }
        public bool SilenceAlarm { get { return silenceAlarm; } set { silenceAlarm = value; } }
        public char AlarmChar { get { return alarmChar; } set { alarmChar = value; } }
    }

}
