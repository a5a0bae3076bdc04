using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Garrezo.AdvancedSearch.Infrastructure
{
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {

        #region Implemented interfaces

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region methods

        // Executed when a property is changed
        protected void OnPropertyChanged(string propertyName)
        {
            // The null-conditional reads the delegate once, so an unsubscribe between check and
            // call cannot throw.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Executed when a property is changed (using lambda expression for strongly typed)
        protected void OnPropertyChanged<TProperty>(Expression<Func<TProperty>> propertySelector)
        {

            // Skips inspecting the expression when nobody is listening.
            if (PropertyChanged == null)
                return;

            var memberExpression = propertySelector.Body as MemberExpression;

            // Only a plain member access such as () => Name raises the event; any other body, such
            // as a method call, is silently ignored.
            if (memberExpression == null)
                return;

            // Raise propertychanged event
            OnPropertyChanged(memberExpression.Member.Name);
        }

        #endregion

    }

}
