using System;
using System.ComponentModel;

namespace Cyrofen.Utilities
{
    /// <summary>
    /// Base of the models, view models, providers and searches: raises PropertyChanged by name and
    /// runs OnDispose once, on the first Dispose.
    /// </summary>
    public abstract class PropertyChangeNotifier : INotifyPropertyChanged, IDisposable
    {
        private string m_DisplayName;
        private bool m_bDisposed = false;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The text a view shows for this object.
        /// </summary>
        public string DisplayName
        {
            get { return m_DisplayName; }
            set { m_DisplayName = value; }
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void Dispose()
        {
            if (m_bDisposed)
                return;

            m_bDisposed = true;
            OnDispose();
        }

        /// <summary>
        /// Releases what the object holds; called once, by the first Dispose.
        /// </summary>
        protected virtual void OnDispose()
        {
        }
    }
}
