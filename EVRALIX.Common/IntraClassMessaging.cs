using System;
using System.Collections.Generic;
using System.Linq;

namespace EVRALIX.Common
{
    /// <summary>
    /// Tells which shared value changed.
    /// </summary>
    public class IntraVmMessageOnPropertyChangedEventArgs : EventArgs
    {
        public IntraVmMessageOnPropertyChangedEventArgs(String propertyName, Object value)
        {
            PropertyName = propertyName;
            Value = value;
        }

        public String PropertyName { get; private set; }
        public Object Value { get; private set; }
    }

    public delegate void IntraVmMessageOnPropertyChangedEvent(Object sender, IntraVmMessageOnPropertyChangedEventArgs e);

    /// <summary>
    /// Values shared by name between the classes of one process, with change notification.
    /// </summary>
    public interface IIntraClassMessaging : IDisposable
    {
        Object GetValue(String name);
        void SetValue(String name, Object value);
        void RegisterEventHandler(IntraVmMessageOnPropertyChangedEvent handler, String propertyName);
        void UnRegisterEventHandlers(Object owner);
    }

    /// <summary>
    /// Values shared by name; a handler hears every change, or only those of the property it registered for.
    /// </summary>
    public class IntraClassMessaging : IIntraClassMessaging
    {
        private readonly Object _sync = new Object();
        private readonly Dictionary<String, Object> _values = new Dictionary<String, Object>();
        private readonly List<KeyValuePair<IntraVmMessageOnPropertyChangedEvent, String>> _handlers = new List<KeyValuePair<IntraVmMessageOnPropertyChangedEvent, String>>();

        public Object GetValue(String name)
        {
            lock (_sync)
            {
                Object value;
                return _values.TryGetValue(name, out value) ? value : null;
            }
        }

        /// <summary>
        /// Stores the value; the handlers are told when it differs from the one stored.
        /// </summary>
        public void SetValue(String name, Object value)
        {
            List<IntraVmMessageOnPropertyChangedEvent> toCall;
            lock (_sync)
            {
                Object old;
                if (_values.TryGetValue(name, out old) && Equals(old, value))
                {
                    return;
                }
                _values[name] = value;
                toCall = _handlers.Where(h => h.Value == null || h.Value == name).Select(h => h.Key).ToList();
            }
            var args = new IntraVmMessageOnPropertyChangedEventArgs(name, value);
            foreach (IntraVmMessageOnPropertyChangedEvent handler in toCall)
            {
                handler(this, args);
            }
        }

        /// <param name="propertyName">Null to hear every property.</param>
        public void RegisterEventHandler(IntraVmMessageOnPropertyChangedEvent handler, String propertyName)
        {
            if (handler == null)
            {
                return;
            }
            lock (_sync)
            {
                _handlers.Add(new KeyValuePair<IntraVmMessageOnPropertyChangedEvent, String>(handler, propertyName));
            }
        }

        /// <summary>
        /// Removes every handler that is a method of the owner.
        /// </summary>
        public void UnRegisterEventHandlers(Object owner)
        {
            lock (_sync)
            {
                _handlers.RemoveAll(h => ReferenceEquals(h.Key.Target, owner));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                lock (_sync)
                {
                    _handlers.Clear();
                    _values.Clear();
                }
            }
        }
    }

    /// <summary>
    /// The process-wide shared values: browse-only mode and whether this is a P3P system (setting IsP3PSystem).
    /// </summary>
    public class SystemIntraClassMessaging : IntraClassMessaging
    {
        private static readonly SystemIntraClassMessaging _instance = new SystemIntraClassMessaging();

        protected SystemIntraClassMessaging()
        {
            Boolean isP3P;
            IsP3PSystem = DacssConfigurationManager.GetIsP3PSystem(out isP3P) && isP3P;
        }

        public static SystemIntraClassMessaging Instance
        {
            get { return _instance; }
        }

        public Boolean IsBrowseModeOnly
        {
            get { return (GetValue(nameof(IsBrowseModeOnly)) as Boolean?) ?? false; }
            set { SetValue(nameof(IsBrowseModeOnly), value); }
        }

        public Boolean IsP3PSystem
        {
            get { return (GetValue(nameof(IsP3PSystem)) as Boolean?) ?? false; }
            set { SetValue(nameof(IsP3PSystem), value); }
        }
    }
}
