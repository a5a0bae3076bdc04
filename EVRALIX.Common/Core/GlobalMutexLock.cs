using System;
using System.Collections.Generic;
using System.Threading;

namespace EVRALIX.Common
{
    /// <summary>
    /// A named lock shared by every process on the machine (a named semaphore of one, so any
    /// thread may release it). Where named semaphores are not available, the lock is shared
    /// within the process.
    /// </summary>
    public sealed class GlobalMutexLock
    {
        private static readonly Dictionary<string, Semaphore> LocalSemaphores = new Dictionary<string, Semaphore>();

        private readonly Semaphore _semaphore;
        private bool _held;

        private GlobalMutexLock(string name, Semaphore semaphore)
        {
            Name = name;
            _semaphore = semaphore;
            _held = true;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Takes the lock; null when someone else holds it.
        /// </summary>
        public static GlobalMutexLock GetLock(string name, int millisecondsTimeout = 0)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            Semaphore semaphore = OpenSemaphore(name);
            if (!semaphore.WaitOne(millisecondsTimeout))
            {
                return null;
            }
            return new GlobalMutexLock(name, semaphore);
        }

        /// <summary>
        /// Releases a lock GetLock took; false when there was none to release.
        /// </summary>
        public static bool ReleaseLock(GlobalMutexLock mutexLock)
        {
            if (mutexLock == null)
            {
                return false;
            }
            lock (mutexLock)
            {
                if (!mutexLock._held)
                {
                    return false;
                }
                mutexLock._held = false;
            }
            try
            {
                mutexLock._semaphore.Release();
                return true;
            }
            catch (SemaphoreFullException)
            {
                return false;
            }
        }

        private static Semaphore OpenSemaphore(string name)
        {
            string semaphoreName = name.Replace('\\', '_').Replace('/', '_');
            lock (LocalSemaphores)
            {
                Semaphore semaphore;
                if (LocalSemaphores.TryGetValue(semaphoreName, out semaphore))
                {
                    return semaphore;
                }
                try
                {
                    semaphore = new Semaphore(1, 1, "Global\\" + semaphoreName);
                }
                catch (Exception e) when (e is NotSupportedException || e is PlatformNotSupportedException || e is UnauthorizedAccessException || e is System.IO.IOException || e is ArgumentException)
                {
                    semaphore = new Semaphore(1, 1);
                }
                LocalSemaphores.Add(semaphoreName, semaphore);
                return semaphore;
            }
        }
    }
}
