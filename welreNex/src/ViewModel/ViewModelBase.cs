/*
 * Base for view models that raises PropertyChanged, with the property name filled in by
 * CallerMemberName when it is omitted.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace welreNex.ViewModel
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] String propertyName = null)
        {
            // object.Equals compares values, so setting 5 over 5 returns false and raises nothing.
            if (object.Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
