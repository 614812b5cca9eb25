/*
 * Base for data entities that tells bound views about property changes. Derived setters call
 * SetProperty, which stores the new value and raises PropertyChanged with the caller's member name
 * only when the value differs. Disposing detaches every PropertyChanged handler and marks the
 * object disposed, and any later call to Dispose does nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// Base of the data entities: property-change notification and disposal.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged, IDisposable
    {
        protected bool isDisposed;

        public event PropertyChangedEventHandler PropertyChanged;

        protected BindableBase()
        {
        }

        /// <summary>
        /// Sets the field and raises PropertyChanged when the value changes; returns whether it changed.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // The default equality is used, so setting the same value again, or null over null,
            // raises no event.
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }
            storage = value;
            NotifyPropertyChange(propertyName);
            return true;
        }

        protected void NotifyPropertyChange(string propertyName)
        {
            // The delegate is copied to a local so that a handler removed between the null check
            // and the call cannot leave it null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }
            if (disposing)
            {
                PropertyChanged = null;
            }
            isDisposed = true;
        }
    }
}
