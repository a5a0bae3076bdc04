using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EVRALIX.Common
{
    /// <summary>
    /// Base of objects whose property setters announce their changes through INotifyPropertyChanged.
    /// </summary>
    [Serializable]
    public abstract class NotifiableFields : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged when it differs from the field; returns true on a change.
        /// </summary>
        protected bool SetNotifiableField<TField>(ref TField field, TField value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<TField>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raises PropertyChanged for each of the names.
        /// </summary>
        protected void OnPropertyChanged(string[] propertyNames)
        {
            foreach (string propertyName in propertyNames)
            {
                OnPropertyChanged(propertyName);
            }
        }

        /// <summary>
        /// A copy starts with no listeners of its own.
        /// </summary>
        protected void ClearPropertyChangedListeners()
        {
            PropertyChanged = null;
        }
    }
}
