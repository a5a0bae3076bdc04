/*
 * Adapters called with native pointers (CDataxferApp*, CSettingsHelper*) that do their work in
 * managed code; the pointers themselves are never dereferenced here. The date, time-span and
 * number helpers parse and format text with the current culture's separators. Settings entry
 * points forward to CLR_ helpers, which turn null-terminated sbyte* names and values into strings
 * and call SettingsHelper. Convenience overloads fill default arguments and discard outputs the
 * caller does not need.
 */
using System;
using System.Globalization;

using Garrezo.Objects;

internal partial class Module1
{
    /// <summary>
    /// Forwards to the six-argument overload, passing zero for the two trailing arguments.
    /// </summary>
    internal static unsafe void ProcessGroupData(CDataxferApp* p, GROUP_DATA* GroupDataPtr, int iStartLine, int iGroup)
    {
        ProcessGroupData(p, GroupDataPtr, iStartLine, iGroup, 0, 0);
    }

    /// <summary>
    /// Keeps only the converted date in dtRDT and discards the zone name and offset.
    /// </summary>
    internal static unsafe void ConvertSystemTime(CDataxferApp* p, SYSTEM_TIME* pST, ref DateTime dtRDT)
    {
        string timeZone = string.Empty;
        TimeSpan offset = TimeSpan.Zero;
        ConvertSystemTimeWithZone(p, pST, ref dtRDT, ref offset, ref timeZone);
    }

    /// <summary>
    /// Returns the zone name but discards the offset.
    /// </summary>
    internal static unsafe void ConvertSystemTimeWithZone(CDataxferApp* p, SYSTEM_TIME* pST, ref DateTime dtRDT, ref string timeZone)
    {
        TimeSpan offset = TimeSpan.Zero;
        ConvertSystemTimeWithZone(p, pST, ref dtRDT, ref offset, ref timeZone);
    }

    internal static unsafe DateTime ParseDateTime(CDataxferApp* p, string strDateTime)
    {
        string timeZone = string.Empty;
        return ParseDateTimeWithZone(p, strDateTime, ref timeZone);
    }

    /// <summary>
    /// Splits a trailing "(zone)" off before parsing: for "10:00 (UTC)" timeZone becomes "UTC" and
    /// "10:00" is parsed. A "(" at index 0 is not treated as a zone marker, and timeZone is left
    /// unchanged when no marker is found.
    /// </summary>
    internal static unsafe DateTime ParseDateTimeWithZone(CDataxferApp* p, string strDateTime, ref string timeZone)
    {
        int zoneStart = strDateTime.IndexOf("(");
        if (zoneStart > 0)
        {
            string zone = strDateTime.Substring(zoneStart + 1);
            timeZone = zone;
            if (zone.IndexOf(")") > 0)
            {
                timeZone = timeZone.Substring(0, timeZone.IndexOf(")"));
            }
            // Cutting at zoneStart - 1 also drops the character just before "(", which is the
            // space in the example.
            strDateTime = strDateTime.Substring(0, zoneStart - 1);
        }

        DateTime result;
        // Parses with the current culture; unparseable text yields DateTime.MinValue rather than
        // an exception.
        if (DateTime.TryParse(strDateTime, out result))
        {
            return result;
        }
        return DateTime.MinValue;
    }

    /// <summary>
    /// Empty fields are dropped. Any field count other than 2, 3 or 4, or a failed TryParse,
    /// returns TimeSpan.Zero.
    /// </summary>
    internal static unsafe TimeSpan ParseTimeSpan(CDataxferApp* p, string strTimeSpan)
    {
        string separator = CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator;
        string[] parts = strTimeSpan.Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries);
        TimeSpan result = default(TimeSpan);

        switch (parts.Length)
        {
            // Hours are parsed separately so they can exceed 23, and int.Parse throws if they are
            // not an integer. Minutes and seconds go behind a zero hours field, are negated when
            // the hours text starts with "-", and the already negative hours are then added. For
            // example, "-25:30:00" gives -30 minutes plus -25 hours.
            case 3:
                int hours = int.Parse(parts[0]);
                TimeSpan.TryParse(string.Format("00{0}{1}{0}{2}", separator, parts[1], parts[2]), out result);
                if (parts[0].StartsWith("-")) result = result.Negate();
                result = result.Add(TimeSpan.FromHours(hours));
                break;
            case 4:
                TimeSpan.TryParse(strTimeSpan, out result);
                break;
            case 2:
                // Two leading zero fields are prepended so the given pair fills the last two of
                // four fields.
                TimeSpan.TryParse(string.Format("00{0}00{0}", separator) + strTimeSpan, out result);
                break;
        }
        return result;
    }

    /// <summary>
    /// Total hours are not wrapped at 24 and are padded to at least four digits. For example, minus
    /// 1 day 2 h 3 min 4.005 s gives "-0026:03:04.005" with ":" and "." as separators, which is the
    /// three-field shape ParseTimeSpan reads.
    /// </summary>
    internal static unsafe string FormatTimeSpan(CDataxferApp* p, TimeSpan ts)
    {
        string timeSeparator = CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator;
        string decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        string sign = ts.TotalSeconds < 0d ? "-" : string.Empty;
        TimeSpan duration = ts.Duration();

        return string.Format("{6}{1:0000}{0}{2:00}{0}{3:00}{5}{4:000}",
            timeSeparator,
            (int)duration.TotalHours,
            duration.Minutes,
            duration.Seconds,
            duration.Milliseconds,
            decimalSeparator,
            sign);
    }

    /// <summary>
    /// With "." as the separator, "3.5" gives a double, "3" gives a long, and "abc" comes back as
    /// the string, so callers must check the boxed type.
    /// </summary>
    internal static unsafe object ParseNumber(CDataxferApp* p, string val)
    {
        string decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        double doubleValue;
        if (val.IndexOf(decimalSeparator) >= 0 && double.TryParse(val, out doubleValue))
        {
            return doubleValue;
        }

        long longValue;
        if (long.TryParse(val, out longValue))
        {
            return longValue;
        }
        return val;
    }

    internal static unsafe int SaveLastExperiment(CDataxferApp* p, int iExperiment, sbyte* szFile)
    {
        // Each experiment number gets its own key, so saving again replaces only that experiment's
        // last file; SettingsHelper.GetExperimentLast reads the same key.
        string key = "GarrezoLast" + iExperiment;
        SettingsHelper.AddSetting(key, new string(szFile));
        return 1;
    }

    internal static unsafe int GetPrivateKeyData(CDataxferApp* p, int iIndex, byte* pbKeyData, sbyte* szName)
    {
        return 0;
    }

    /// <summary>
    /// The settings entry points ignore the CSettingsHelper pointer.
    /// </summary>
    internal static unsafe void SetIntSetting(CSettingsHelper* p, sbyte* szName, int iVal)
    {
        CLR_AddIntVar(szName, iVal);
    }

    internal static unsafe void SetStringSetting(CSettingsHelper* p, sbyte* szName, sbyte* szVal)
    {
        CLR_AddStringVar(szName, szVal);
    }

    internal static unsafe int GetIntSetting(CSettingsHelper* p, sbyte* szName, int iDefault)
    {
        return CLR_GetIntVar(szName, iDefault);
    }

    internal static unsafe void SetBinarySetting(CSettingsHelper* p, sbyte* szName, byte* ucVal, int iSize)
    {
        CLR_AddBinaryVar(szName, ucVal, iSize);
    }

    internal static unsafe int GetBinarySetting(CSettingsHelper* p, sbyte* szName, byte* ucVal, int iSize)
    {
        CLR_GetBinaryVar(szName, ucVal, iSize);
        return 0;
    }

    internal static unsafe void GetSettingsList(CSettingsHelper* p, CStringArray* pNameList)
    {
        CLR_GetSettingsList(pNameList);
    }

    internal static unsafe uint GetSettingKind(CSettingsHelper* p, sbyte* szName)
    {
        uint settingType = CLR_GetSettingType(szName);
        // Only code 4 maps to 1 and code 8 to 2. All other codes map to 0, including negative
        // ones, which CLR_GetSettingType clamps to 0.
        if (settingType == 4u)
        {
            return 1u;
        }
        if (settingType == 8u)
        {
            return 2u;
        }
        return 0u;
    }

    internal static unsafe int IsSettingsReady(CSettingsHelper* p)
    {
        return 1;
    }

    /// <summary>
    /// new string(sbyte*) reads up to the terminating zero byte, so every pointer must point to a
    /// null-terminated string.
    /// </summary>
    internal static unsafe void CLR_AddIntVar(sbyte* szName, int iVal)
    {
        SettingsHelper.AddSetting(new string(szName), iVal);
    }

    internal static unsafe void CLR_AddStringVar(sbyte* szName, sbyte* szVal)
    {
        SettingsHelper.AddSetting(new string(szName), new string(szVal));
    }

    internal static unsafe int CLR_GetIntVar(sbyte* szName, int iDefault)
    {
        return SettingsHelper.GetInt(new string(szName), iDefault);
    }

    internal static unsafe uint CLR_GetSettingType(sbyte* szName)
    {
        int settingType = SettingsHelper.GetSettingType(new string(szName));
        // Negative codes are clamped to 0 before the unsigned cast so they cannot wrap to large
        // values.
        return (uint)(settingType < 0 ? 0 : settingType);
    }
}
