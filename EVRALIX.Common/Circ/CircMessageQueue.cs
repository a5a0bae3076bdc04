using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace EVRALIX.Common.Circ
{
    /// <summary>
    /// A named circular queue of ICircDeflateInflate objects. The global form lives in a named
    /// shared memory block guarded by a named mutex, so another process opening the same name
    /// reads what this one writes; where that is not available (other platforms), a queue local
    /// to the process is shared by everything in it that opens the name.
    /// Each entry is: length, object id, type name, the object's deflated bytes.
    /// </summary>
    public sealed class CircMessageQueue : IDisposable
    {
        private const uint DefaultCapacity = 1024 * 1024;

        private static readonly Dictionary<string, LocalRegion> LocalRegions = new Dictionary<string, LocalRegion>();

        private readonly string _name;
        private readonly CircObjectFactory _factory;
        private readonly CircResizeModes _resizeMode;
        private Region _region;

        private CircMessageQueue(string name, Region region, CircObjectFactory factory, CircResizeModes resizeMode)
        {
            _name = name;
            _region = region;
            _factory = factory;
            _resizeMode = resizeMode;
        }

        public static CircMessageQueue FactoryGlobalWithLocalFallback(string name, CircObjectFactory factory)
        {
            return FactoryGlobalWithLocalFallback(name, 0u, factory, CircResizeModes.Fixed);
        }

        /// <summary>
        /// Opens or creates the queue; capacity in bytes (0: that of an existing queue, else 1 MiB).
        /// </summary>
        public static CircMessageQueue FactoryGlobalWithLocalFallback(string name, uint capacity, CircObjectFactory factory = null, CircResizeModes resizeMode = CircResizeModes.Fixed)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            Region region = null;
            try
            {
                region = GlobalRegion.Open(name, capacity == 0 ? DefaultCapacity : capacity);
            }
            catch (Exception e)
            {
                Trace.TraceInformation("CircMessageQueue {0}: no global queue ({1}), using a local one", name, e.Message);
            }
            if (region == null)
            {
                lock (LocalRegions)
                {
                    LocalRegion local;
                    if (!LocalRegions.TryGetValue(name, out local))
                    {
                        local = new LocalRegion(name, capacity == 0 ? DefaultCapacity : capacity);
                        LocalRegions.Add(name, local);
                    }
                    local.References++;
                    region = local;
                }
            }
            return new CircMessageQueue(name, region, factory, resizeMode);
        }

        public string Name
        {
            get { return _name; }
        }

        public uint CircCapacity
        {
            get { return (uint)Open().Capacity; }
        }

        public int Count
        {
            get
            {
                Region region = Open();
                region.Lock();
                try { return region.GetHeader(HeaderCount); }
                finally { region.Unlock(); }
            }
        }

        /// <summary>
        /// Adds the object; false when it can never fit.
        /// </summary>
        public bool Enqueue(ICircDeflateInflate item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            byte[] entry;
            using (var stream = new MemoryStream())
            {
                var writer = new CircWriter(stream);
                writer.Write(item.DeflateInflateObjectId);
                writer.Write(item.GetType().AssemblyQualifiedName);
                item.Deflate(writer);
                writer.Flush();
                entry = stream.ToArray();
            }

            Region region = Open();
            region.Lock();
            try
            {
                int need = entry.Length + 4;
                if (need > region.Capacity && !region.TryGrow(_resizeMode, need))
                {
                    return false;
                }
                while (region.Capacity - region.GetHeader(HeaderUsed) < need)
                {
                    if (!region.TryGrow(_resizeMode, need))
                    {
                        DropOldest(region);
                    }
                }
                int tail = region.GetHeader(HeaderTail);
                tail = WriteWrapped(region, tail, BitConverter.GetBytes(entry.Length));
                tail = WriteWrapped(region, tail, entry);
                region.SetHeader(HeaderTail, tail);
                region.SetHeader(HeaderUsed, region.GetHeader(HeaderUsed) + need);
                region.SetHeader(HeaderCount, region.GetHeader(HeaderCount) + 1);
                return true;
            }
            finally
            {
                region.Unlock();
            }
        }

        /// <summary>
        /// Takes the oldest object; null when the queue is empty.
        /// </summary>
        public object Dequeue()
        {
            byte[] entry;
            Region region = Open();
            region.Lock();
            try
            {
                if (region.GetHeader(HeaderCount) == 0)
                {
                    return null;
                }
                entry = TakeOldest(region);
            }
            finally
            {
                region.Unlock();
            }

            using (var stream = new MemoryStream(entry))
            {
                var reader = new CircReader(stream);
                int objectId = reader.ReadInt32();
                string typeName = reader.ReadString();
                ICircDeflateInflate item = null;
                if (_factory != null)
                {
                    item = _factory(objectId);
                }
                if (item == null)
                {
                    Type type = Type.GetType(typeName, true);
                    item = (ICircDeflateInflate)Activator.CreateInstance(type, true);
                }
                item.Inflate(reader);
                return item;
            }
        }

        public void Clear()
        {
            Region region = Open();
            region.Lock();
            try
            {
                region.SetHeader(HeaderHead, 0);
                region.SetHeader(HeaderTail, 0);
                region.SetHeader(HeaderUsed, 0);
                region.SetHeader(HeaderCount, 0);
            }
            finally
            {
                region.Unlock();
            }
        }

        public void Dispose()
        {
            Region region = _region;
            _region = null;
            if (region == null)
            {
                return;
            }
            var local = region as LocalRegion;
            if (local != null)
            {
                lock (LocalRegions)
                {
                    if (--local.References == 0)
                    {
                        LocalRegions.Remove(local.Name);
                    }
                }
                return;
            }
            ((GlobalRegion)region).Dispose();
        }

        private Region Open()
        {
            Region region = _region;
            if (region == null)
            {
                throw new ObjectDisposedException(_name);
            }
            return region;
        }

        #region Ring

        private const int HeaderHead = 0;
        private const int HeaderTail = 1;
        private const int HeaderUsed = 2;
        private const int HeaderCount = 3;

        private static int WriteWrapped(Region region, int pos, byte[] data)
        {
            int first = Math.Min(data.Length, region.Capacity - pos);
            region.Write(pos, data, 0, first);
            if (first < data.Length)
            {
                region.Write(0, data, first, data.Length - first);
            }
            return (pos + data.Length) % region.Capacity;
        }

        private static int ReadWrapped(Region region, int pos, byte[] data)
        {
            int first = Math.Min(data.Length, region.Capacity - pos);
            region.Read(pos, data, 0, first);
            if (first < data.Length)
            {
                region.Read(0, data, first, data.Length - first);
            }
            return (pos + data.Length) % region.Capacity;
        }

        private static byte[] TakeOldest(Region region)
        {
            int head = region.GetHeader(HeaderHead);
            byte[] lengthBytes = new byte[4];
            head = ReadWrapped(region, head, lengthBytes);
            byte[] entry = new byte[BitConverter.ToInt32(lengthBytes, 0)];
            head = ReadWrapped(region, head, entry);
            region.SetHeader(HeaderHead, head);
            region.SetHeader(HeaderUsed, region.GetHeader(HeaderUsed) - entry.Length - 4);
            region.SetHeader(HeaderCount, region.GetHeader(HeaderCount) - 1);
            return entry;
        }

        private static void DropOldest(Region region)
        {
            TakeOldest(region);
        }

        #endregion

        #region Storage

        private abstract class Region
        {
            public abstract int Capacity { get; }

            public abstract int GetHeader(int index);

            public abstract void SetHeader(int index, int value);

            public abstract void Read(int pos, byte[] data, int offset, int count);

            public abstract void Write(int pos, byte[] data, int offset, int count);

            public abstract void Lock();

            public abstract void Unlock();

            public virtual bool TryGrow(CircResizeModes mode, int need)
            {
                return false;
            }
        }

        private sealed class LocalRegion : Region
        {
            private readonly int[] _header = new int[4];
            private byte[] _data;

            public LocalRegion(string name, uint capacity)
            {
                Name = name;
                _data = new byte[capacity];
            }

            public string Name { get; private set; }

            public int References { get; set; }

            public override int Capacity { get { return _data.Length; } }

            public override int GetHeader(int index) { return _header[index]; }

            public override void SetHeader(int index, int value) { _header[index] = value; }

            public override void Read(int pos, byte[] data, int offset, int count) { System.Buffer.BlockCopy(_data, pos, data, offset, count); }

            public override void Write(int pos, byte[] data, int offset, int count) { System.Buffer.BlockCopy(data, offset, _data, pos, count); }

            public override void Lock() { Monitor.Enter(this); }

            public override void Unlock() { Monitor.Exit(this); }

            /// <summary>
            /// Grows to fit need more bytes, keeping the entries in order from the start.
            /// </summary>
            public override bool TryGrow(CircResizeModes mode, int need)
            {
                if (mode != CircResizeModes.Resize)
                {
                    return false;
                }
                int used = _header[HeaderUsed];
                var grown = new byte[Math.Max(_data.Length * 2, used + need)];
                int first = Math.Min(used, _data.Length - _header[HeaderHead]);
                System.Buffer.BlockCopy(_data, _header[HeaderHead], grown, 0, first);
                System.Buffer.BlockCopy(_data, 0, grown, first, used - first);
                _data = grown;
                _header[HeaderHead] = 0;
                _header[HeaderTail] = used % grown.Length;
                return true;
            }
        }

        private sealed class GlobalRegion : Region, IDisposable
        {
            private const int HeaderBytes = 5 * sizeof(int);

            private readonly MemoryMappedFile _file;
            private readonly MemoryMappedViewAccessor _view;
            private readonly Mutex _mutex;
            private readonly int _capacity;

            private GlobalRegion(MemoryMappedFile file, MemoryMappedViewAccessor view, Mutex mutex, int capacity)
            {
                _file = file;
                _view = view;
                _mutex = mutex;
                _capacity = capacity;
            }

            public static GlobalRegion Open(string name, uint capacity)
            {
                var mutex = new Mutex(false, name + ".CircLock");
                MemoryMappedFile file = null;
                try
                {
                    file = MemoryMappedFile.CreateOrOpen(name, capacity + HeaderBytes);
                    var view = file.CreateViewAccessor();
                    // The first word holds the capacity the creator chose.
                    mutex.WaitOne();
                    try
                    {
                        int existing = view.ReadInt32(0);
                        if (existing <= 0 || existing + HeaderBytes > view.Capacity)
                        {
                            existing = (int)capacity;
                            view.Write(0, existing);
                            for (int i = 0; i < 4; i++)
                            {
                                view.Write(sizeof(int) * (i + 1), 0);
                            }
                        }
                        return new GlobalRegion(file, view, mutex, existing);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
                catch
                {
                    if (file != null)
                    {
                        file.Dispose();
                    }
                    mutex.Dispose();
                    throw;
                }
            }

            public override int Capacity { get { return _capacity; } }

            public override int GetHeader(int index) { return _view.ReadInt32(sizeof(int) * (index + 1)); }

            public override void SetHeader(int index, int value) { _view.Write(sizeof(int) * (index + 1), value); }

            public override void Read(int pos, byte[] data, int offset, int count) { _view.ReadArray(HeaderBytes + pos, data, offset, count); }

            public override void Write(int pos, byte[] data, int offset, int count) { _view.WriteArray(HeaderBytes + pos, data, offset, count); }

            public override void Lock() { _mutex.WaitOne(); }

            public override void Unlock() { _mutex.ReleaseMutex(); }

            public void Dispose()
            {
                _view.Dispose();
                _file.Dispose();
                _mutex.Dispose();
            }
        }

        #endregion
    }
}
