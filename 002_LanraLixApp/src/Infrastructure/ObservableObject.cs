/*
 * Base class for view-models that raise PropertyChanged. SetProperty stores a new value and
 * notifies only when it differs from the current one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace LanraLix.App.Infrastructure
{
    //MVVM 通知基类。
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The null-conditional call makes raising safe when nothing has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value,
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // 比较到相等则返回 false，不赋值也不通知
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
