using System;
using System.Globalization;

namespace EVRALIX.Common
{
    /// <summary>
    /// Error raised by the system's own code; the message is a String.Format of the format and args.
    /// </summary>
    [Serializable]
    public class DacssException : Exception
    {
        public DacssException()
        {
        }

        public DacssException(String format, params Object[] args)
            : base(Format(format, args))
        {
        }

        public DacssException(Exception innerException)
            : base(innerException == null ? null : innerException.Message, innerException)
        {
        }

        public DacssException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected static String Format(String format, Object[] args)
        {
            if (format == null || args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                return String.Format(CultureInfo.CurrentCulture, format, args);
            }
            catch (FormatException)
            {
                return format + " " + String.Join(", ", Array.ConvertAll(args, a => Convert.ToString(a, CultureInfo.CurrentCulture)));
            }
        }
    }

    [Serializable]
    public class DacssExceptionFail : DacssException
    {
        public DacssExceptionFail(String format, params Object[] args) : base(format, args) { }
    }

    [Serializable]
    public class DacssExceptionInvalidCondition : DacssException
    {
        public DacssExceptionInvalidCondition(String format, params Object[] args) : base(format, args) { }
    }

    /// <summary>
    /// A parameter has a value the code can't take: the parameter's name and the reason.
    /// </summary>
    [Serializable]
    public class DacssExceptionInvalidParameter : DacssException
    {
        public DacssExceptionInvalidParameter(String parameterName, String format, params Object[] args)
            : base("{0}: {1}", parameterName, Format(format, args))
        {
            ParameterName = parameterName;
        }

        public String ParameterName { get; private set; }

        public static void ThrowIf(Boolean condition, String parameterName, String format, params Object[] args)
        {
            if (condition)
            {
                throw new DacssExceptionInvalidParameter(parameterName, format, args);
            }
        }
    }

    /// <summary>
    /// A value is not one the code can take: the value's name and the reason.
    /// </summary>
    [Serializable]
    public class DacssExceptionInvalidValue : DacssException
    {
        public DacssExceptionInvalidValue(String valueName, String format, params Object[] args)
            : base("{0}: {1}", valueName, Format(format, args))
        {
            ValueName = valueName;
        }

        public String ValueName { get; private set; }

        public static void ThrowIf(Boolean condition, String valueName, String format, params Object[] args)
        {
            if (condition)
            {
                throw new DacssExceptionInvalidValue(valueName, format, args);
            }
        }
    }

    [Serializable]
    public class DacssExceptionNotImplemented : DacssException
    {
        public DacssExceptionNotImplemented() : base("Not implemented") { }
        public DacssExceptionNotImplemented(String format, params Object[] args) : base(format, args) { }
    }

    /// <summary>
    /// A value was null where one is needed.
    /// </summary>
    [Serializable]
    public class DacssExceptionNullValue : DacssException
    {
        public DacssExceptionNullValue(String format, params Object[] args) : base(format, args) { }

        public static void ThrowIfNull(Object value, String format, params Object[] args)
        {
            if (value == null)
            {
                throw new DacssExceptionNullValue(format, args);
            }
        }
    }

    [Serializable]
    public class DacssExceptionOverflow : DacssException
    {
        public DacssExceptionOverflow(String format, params Object[] args) : base(format, args) { }
    }

    /// <summary>
    /// A looked-up item is not there.
    /// </summary>
    [Serializable]
    public class DacssExceptionRequestedItemNotFound : DacssException
    {
        public DacssExceptionRequestedItemNotFound(String format, params Object[] args) : base(format, args) { }

        public DacssExceptionRequestedItemNotFound(String itemKind, String item)
            : base("{0} not found: {1}", itemKind, item)
        {
        }
    }

    [Serializable]
    public class DacssExceptionResourceNotFound : DacssException
    {
        public DacssExceptionResourceNotFound(String resourceName)
            : base("Resource not found: {0}", resourceName)
        {
            ResourceName = resourceName;
        }

        public String ResourceName { get; private set; }
    }

    [Serializable]
    public class DacssExceptionUnhandledCase : DacssException
    {
        public DacssExceptionUnhandledCase(String format, params Object[] args) : base(format, args) { }
    }

    [Serializable]
    public class DacssExceptionUnknownIpConnection : DacssException
    {
        public DacssExceptionUnknownIpConnection(Object connectionId)
            : base("Unknown IP connection {0}", connectionId)
        {
            ConnectionId = connectionId;
        }

        public Object ConnectionId { get; private set; }
    }

    [Serializable]
    public class DacssExceptionUpgradeError : DacssException
    {
        public DacssExceptionUpgradeError(String format, params Object[] args) : base(format, args) { }
    }
}
