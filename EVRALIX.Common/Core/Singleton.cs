namespace EVRALIX.Common
{
    /// <summary>
    /// One lazily created instance per type; InitInstance runs once when it is created.
    /// </summary>
    public abstract class Singleton<T> where T : Singleton<T>, new()
    {
        private static readonly object InstanceLock = new object();
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (InstanceLock)
                    {
                        if (_instance == null)
                        {
                            var instance = new T();
                            instance.InitInstance();
                            _instance = instance;
                        }
                    }
                }
                return _instance;
            }
        }

        public static T Resource
        {
            get { return Instance; }
        }

        protected virtual void InitInstance()
        {
        }

        /// <summary>
        /// Drops the current instance, so the next Instance access creates a new one.
        /// </summary>
        public void DisposeOfSingleton()
        {
            lock (InstanceLock)
            {
                if (ReferenceEquals(_instance, this))
                {
                    _instance = null;
                }
            }
        }
    }
}
