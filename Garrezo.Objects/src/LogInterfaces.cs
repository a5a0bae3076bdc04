/*
 * Delegates for handing a log string onward and for obtaining a time string.
 */
using System;

namespace Garrezo.Objects
{
    public delegate void LogIntervalDelegate(String szLog);
    public delegate String TimeStringDelegate();
}
