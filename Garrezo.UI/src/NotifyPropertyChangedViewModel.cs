using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Garrezo.UI
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged by name, by caller name or by a
    /// member-access lambda such as () =&gt; Name.
    /// </summary>
    public abstract class NotifyPropertyChangedViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged<TProperty>(Expression<Func<TProperty>> propertySelector)
        {
            var expression = propertySelector.Body as MemberExpression;
            if (expression == null)
            {
                return;
            }
            OnPropertyChanged(expression.Member.Name);
        }
    }
}
