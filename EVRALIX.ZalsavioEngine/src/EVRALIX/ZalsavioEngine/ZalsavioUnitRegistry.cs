using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using EVRALIX.Common.Zalsavio;
using log4net;

namespace EVRALIX.ZalsavioEngine
{
    /// <summary>
    /// The Zalsavio units of the engine: one per device plug-in assembly found beside the engine
    /// (assemblies named like EVRALIX.*.dll that hold a class implementing IZalsavioCfg and one
    /// implementing IZalsavioAcq). Each unit is created with the plug-in's active configuration.
    /// </summary>
    public sealed class ZalsavioUnitRegistry : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string PlugInFilePattern = @"^EVRALIX\..*\.dll$";

        private static readonly object SyncRoot = new object();

        private static ZalsavioUnitRegistry _instance;

        private readonly List<ZalsavioUnit> _units = new List<ZalsavioUnit>();

        private ZalsavioUnitRegistry()
        {
            string dir = Path.GetDirectoryName(typeof(ZalsavioUnitRegistry).Assembly.Location);
            foreach (string file in Directory.GetFiles(dir, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                if (!Regex.IsMatch(Path.GetFileName(file), PlugInFilePattern, RegexOptions.IgnoreCase))
                    continue;

                object cfg = null, acq = null;
                ZalsavioUnit unit = null;
                try
                {
                    Type[] types = GetPlugInTypes(file);
                    Type cfgType = types.FirstOrDefault(t => IsPlugInType(t, typeof(IZalsavioCfg)));
                    Type acqType = types.FirstOrDefault(t => IsPlugInType(t, typeof(IZalsavioAcq)));
                    if (cfgType == null || acqType == null)
                        continue;

                    cfg = Activator.CreateInstance(cfgType);
                    acq = Activator.CreateInstance(acqType);
                    unit = new ZalsavioUnit((IZalsavioCfg)cfg, (IZalsavioAcq)acq);
                    if (_units.Any(u => u.ZalsavioId == unit.ZalsavioId))
                    {
                        unit.Dispose();
                        continue;
                    }

                    // A null configuration makes the drivers apply their active (saved) configuration.
                    unit.SetConfiguration(null, true);
                    _units.Add(unit);
                    Log.InfoFormat("Zalsavio unit '{0}' loaded from {1}", unit.ZalsavioName, Path.GetFileName(file));
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("The Zalsavio plug-in {0} could not be loaded: {1}", Path.GetFileName(file), e);
                    // A driver that failed half way may already hold hardware control or have
                    // started the transform controller: dispose what was made.
                    foreach (object part in unit != null ? new object[] { unit } : new[] { acq, cfg })
                    {
                        try
                        {
                            (part as IDisposable)?.Dispose();
                        }
                        catch (Exception de)
                        {
                            Log.Error(de);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The registry; created with its units on first use and again after Dispose.
        /// </summary>
        public static ZalsavioUnitRegistry Instance
        {
            get
            {
                lock (SyncRoot)
                {
                    if (_instance == null)
                        _instance = new ZalsavioUnitRegistry();
                    return _instance;
                }
            }
        }

        public int Count
        {
            get { return _units.Count; }
        }

        public ZalsavioUnit GetUnitAt(int index)
        {
            return _units[index];
        }

        public IList<ZalsavioUnit> GetUnits()
        {
            return _units.ToList();
        }

        /// <summary>Null when no unit has the id.</summary>
        public ZalsavioUnit FindById(Guid zalsavioId)
        {
            return _units.FirstOrDefault(u => u.ZalsavioId == zalsavioId);
        }

        public void DrainAllQueues()
        {
            foreach (var unit in _units)
                unit.DrainDataQueue();
        }

        public void RegainAllHardware()
        {
            foreach (var unit in _units)
                unit.RegainHwControl(false);
        }

        public void Dispose()
        {
            lock (SyncRoot)
            {
                foreach (var unit in _units)
                {
                    try
                    {
                        unit.Dispose();
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                }
                _units.Clear();
                if (ReferenceEquals(_instance, this))
                    _instance = null;
            }
        }

        private static Type[] GetPlugInTypes(string file)
        {
            Assembly assembly = Assembly.LoadFrom(file);
            if (!assembly.GetReferencedAssemblies().Any(a => a.Name == typeof(IZalsavioCfg).Assembly.GetName().Name))
                return Type.EmptyTypes;
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
        }

        private static bool IsPlugInType(Type type, Type contract)
        {
            return type.IsClass && !type.IsAbstract && type.IsPublic && contract.IsAssignableFrom(type)
                   && type.GetConstructor(Type.EmptyTypes) != null;
        }
    }
}
