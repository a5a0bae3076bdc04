namespace EVRALIX.ZALSAVIO.Common.Framework.Configuration
{
    using EVRALIX.ZALSAVIO.Common.Framework.Communication;
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;

    /// <summary>
    /// This is a class implement to manager the information from NTP status of Matrix.
    /// </summary>
    public class NtpqStatus
    {
        /// <summary>
        /// This is the original ntp status raw string.
        /// </summary>
        private readonly string _originalStatus;

        /// <summary>
        /// This is the "remote" field of ntpq output
        /// </summary>
        private readonly string _remote;

        /// <summary>
        /// This is the "refid" field of ntpq output
        /// </summary>
        private readonly string _refId;

        /// <summary>
        /// This is the "st" field of ntpq output
        /// </summary>
        private readonly uint _st;

        /// <summary>
        /// This is the "t" field of ntpq output
        /// </summary>
        private readonly string _t;

        /// <summary>
        /// This is the "when" field of ntpq output
        /// </summary>
        private readonly uint _when;

        /// <summary>
        /// This is the "poll" field of ntpq output
        /// </summary>
        private readonly uint _poll;

        /// <summary>
        /// This is the "reach" field of ntpq output
        /// </summary>
        private readonly uint _reach;

        /// <summary>
        /// This is the "delay" field of ntpq output
        /// </summary>
        private readonly float _delay;

        /// <summary>
        /// This is the "offset" field of ntpq output
        /// </summary>
        private readonly float _offset;

        /// <summary>
        /// This is the "jitter" field of ntpq output
        /// </summary>
        private readonly float _jitter;

        /// <summary>
        /// This flag indicates whether the last status was valid
        /// </summary>
        private readonly bool _isValid = false;

        /// <summary>
        /// This is the default polling value of 64 seconds
        /// </summary>
        public const uint DefaultPollingValueInMs = 64000;

        /// <summary>
        /// Threshold value of delay
        /// </summary>
        public const float DelayThreshold = 10;

        /// <summary>
        /// Threshold value of jitter
        /// </summary>
        public const float JitterThreshold = 100;

        #region constructor

        /// <summary>
        /// Implement constructor to create a status object from raw ntp string.
        /// </summary>
        /// <param name="statusString">
        /// Raw ntp string.
        /// </param>
        public NtpqStatus(string statusString)
        {
            this._isValid = false;
            if(null == statusString)
            {
                return;
            }

            this._originalStatus = statusString;
            // A leading plus, minus or asterisk tally mark becomes a space so it splits from the
            // remote name; signs of the numbers and a "-" when field stay.
            var strSets = Regex.Replace(statusString, @"^\s*(\+|\-|\*)", " ")
                .Split(_splitString, StringSplitOptions.RemoveEmptyEntries);

            // Exactly ten fields are needed: remote, refid, st, t, when, poll, reach, delay,
            // offset, jitter; a header line or several peer lines fail here.
            if (10 != strSets.Length)
            {
                return;
            }

            this._remote = strSets[0];
            this._refId = strSets[1];

            // Any failed number leaves the object invalid with the fields parsed so far filled in.
            if (!uint.TryParse(strSets[2], out this._st))
            {
                return;
            }

            this._t = strSets[3];

            if (!uint.TryParse(strSets[5], out this._poll))
            {
                return;
            }

            if (!uint.TryParse(strSets[6], out this._reach))
            {
                return;
            }
            
            if (!float.TryParse(strSets[7], NumberStyles.Float, CultureInfo.InvariantCulture, out this._delay))
            {
                return;
            }

            if (!float.TryParse(strSets[8], NumberStyles.Float, CultureInfo.InvariantCulture, out this._offset))
            {
                return;
            }

            if (!float.TryParse(strSets[9], NumberStyles.Float, CultureInfo.InvariantCulture, out this._jitter))
            {
                return;
            }


            // The when field is parsed last and is the only one allowed to fail; "-" means not yet
            // polled and is treated silently as 0, other text is logged.
            if (!uint.TryParse(strSets[4], out this._when))
            {
                if(strSets[4] != "-")
                    EVRALIX.Common.Logging.SystemLogger.Instance.LogInfo("NTP status, the [when] field is [{0}], ignore it.", strSets[4]);

                this._when = 0;
            }

            this._isValid = true;
        }

        #endregion

        #region public field

        /// <summary>
        /// This is the original ntp status raw string.
        /// </summary>
        public string OriginalStatus { get { return this._originalStatus; } }

        /// <summary>
        /// This is the "remote" field of ntpq output
        /// </summary>
        public string Remote { get { return this._remote; } }

        /// <summary>
        /// This is the "refid" field of ntpq output
        /// </summary>
        public string Refid { get { return this._refId; } }

        /// <summary>
        /// This is the "st" field of ntpq output
        /// </summary>
        public uint St { get { return this._st; } }


        /// <summary>
        /// This is the "t" field of ntpq output
        /// </summary>
        public string T { get { return this._t; } }

        /// <summary>
        /// This is the "when" field of ntpq output
        /// </summary>
        public uint When { get { return this._when; } }

        /// <summary>
        /// This is the "poll" field of ntpq output
        /// </summary>
        public uint Poll { get { return this._poll; } }

        /// <summary>
        /// This is the "reach" field of ntpq output
        /// </summary>
        public uint Reach { get { return this._reach; } }

        /// <summary>
        /// This is the "delay" field of ntpq output
        /// </summary>
        public float Delay { get { return this._delay; } }

        /// <summary>
        /// This is the "offset" field of ntpq output
        /// </summary>
        public float Offset { get { return this._offset; } }

        /// <summary>
        /// This is the "jitter" field of ntpq output
        /// </summary>
        public float Jitter { get { return this._jitter; } }

        /// <summary>
        /// This flag indicates whether the last status was valid
        /// </summary>
        public bool IsValid { get { return this._isValid; } }

        /// <summary>
        /// This field will return the estimated time (in millisecond) for NTP next synchronize
        /// </summary>
        public uint EstimatedMillisecToNextSync
        {
            get
            {
                var estimatedTimeToNextSync = NtpqStatus.DefaultPollingValueInMs;
                if (this.IsValid)
                {
                    // Seconds left until the next poll, e.g. poll 64 and when 20 give 44000 ms; if
                    // when exceeds poll or the status is invalid, the 64000 ms default is used.
                    if (this.Poll >= this.When) { estimatedTimeToNextSync = (this.Poll - this.When) * 1000; }
                }
    
                return estimatedTimeToNextSync;
            }
        }
        #endregion

        #region public function

        /// <summary>
        /// Ovveride function to output a string indicate ntpq status.
        /// </summary>
        /// <returns>
        /// A string indicate ntpq status.
        /// </returns>
        public override string ToString()
        {
            if (!this._isValid)
            {
                // An empty original string means the status was never filled in, as for the
                // watchdog's initial status.
                return string.Format("Not a valid NTP status string, original get status:{0}.", this._originalStatus);
            }
            return string.Format("remote[{0}], refid[{1}], when[{2}], poll[{3}], delay[{4}], offset[{5}], jitter[{6}]",
                this._remote, this._refId, this._when, this._poll, this._delay, this._offset, this._jitter);
        }
        #endregion

        /// <summary>
        /// This is a local variable which stores how we should split the status string.
        /// </summary>
        readonly char[] _splitString = new char[] { ' ', ',', '\t' };
    }
}
