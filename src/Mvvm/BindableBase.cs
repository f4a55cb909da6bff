using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Mvvm
{
    /// <summary>
    /// Base class of the view models: raises PropertyChanged for a property named by a lambda.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(((MemberExpression)property.Body).Member.Name));
        }
    }
}
