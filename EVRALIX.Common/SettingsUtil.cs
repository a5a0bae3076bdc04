using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace EVRALIX.Common
{
    /// <summary>
    /// Gives the user's settings store.
    /// </summary>
    public static class SettingsUtil
    {
        private static readonly Object Sync = new Object();
        private static SettingsBase _settings;

        public static SettingsBase Factory()
        {
            lock (Sync)
            {
                if (_settings == null)
                {
                    _settings = new SettingsBase(SystemUtil.GetSystemDataFilespec("UserSettings.xml"));
                }
                return _settings;
            }
        }
    }

    /// <summary>
    /// Named values kept in an XML file in the system data folder; a value not stored there comes from the
    /// application's appSettings, else the default given.
    /// </summary>
    public class SettingsBase
    {
        private readonly Object _sync = new Object();
        private readonly String _filespec;
        private readonly Dictionary<String, String> _values = new Dictionary<String, String>();

        public SettingsBase(String filespec)
        {
            _filespec = filespec;
            if (File.Exists(filespec))
            {
                try
                {
                    foreach (XElement e in XDocument.Load(filespec).Root.Elements("Setting"))
                    {
                        _values[(String)e.Attribute("Name")] = (String)e.Attribute("Value");
                    }
                }
                catch (Exception ex)
                {
                    Logging.SystemLogger.Instance.LogWarning("Settings file {0} could not be read: {1}", filespec, ex.Message);
                }
            }
        }

        public String Get(String name, String defaultValue)
        {
            lock (_sync)
            {
                String value;
                if (_values.TryGetValue(name, out value) || DacssConfigurationManager.GetString(name, out value))
                {
                    return value;
                }
                return defaultValue;
            }
        }

        public Int32 Get(String name, Int32 defaultValue)
        {
            Int32 value;
            String text = Get(name, (String)null);
            return text != null && Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public void Set(String name, String value)
        {
            lock (_sync)
            {
                _values[name] = value;
                Save();
            }
        }

        /// <summary>
        /// Gives a window (WinForms Form) the bounds saved for its type, when there are any.
        /// </summary>
        public void RestoreFormBounds(Object form)
        {
            PropertyInfo bounds = BoundsProperty(form);
            String text = Get(BoundsKey(form), (String)null);
            if (bounds == null || text == null)
            {
                return;
            }
            String[] parts = text.Split(',');
            Int32 x, y, w, h;
            if (parts.Length == 4
                && Int32.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
                && Int32.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out y)
                && Int32.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out w)
                && Int32.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out h)
                && w > 0 && h > 0)
            {
                bounds.SetValue(form, new Rectangle(x, y, w, h), null);
            }
        }

        /// <summary>
        /// Saves the bounds of a window (WinForms Form) under its type's name.
        /// </summary>
        public void SaveFormBounds(Object form)
        {
            PropertyInfo bounds = BoundsProperty(form);
            if (bounds == null)
            {
                return;
            }
            Rectangle r = (Rectangle)bounds.GetValue(form, null);
            Set(BoundsKey(form), String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", r.X, r.Y, r.Width, r.Height));
        }

        private static PropertyInfo BoundsProperty(Object form)
        {
            if (form == null)
            {
                return null;
            }
            PropertyInfo p = form.GetType().GetProperty("Bounds", typeof(Rectangle));
            return p != null && p.CanRead && p.CanWrite ? p : null;
        }

        private static String BoundsKey(Object form)
        {
            return form.GetType().FullName + ".Bounds";
        }

        private void Save()
        {
            XElement root = new XElement("Settings");
            foreach (KeyValuePair<String, String> pair in _values)
            {
                root.Add(new XElement("Setting", new XAttribute("Name", pair.Key), new XAttribute("Value", pair.Value ?? String.Empty)));
            }
            new XDocument(root).Save(_filespec);
        }
    }
}
