using System;
using System.Net.NetworkInformation;

namespace Cyrofen.Utilities
{
    /// <summary>
    /// Raises PropertyChanged whenever the machine's network availability changes, so providers can
    /// check their services again.
    /// </summary>
    public class InternetMonitor : PropertyChangeNotifier
    {
        private static readonly InternetMonitor m_Instance = new InternetMonitor();

        private InternetMonitor()
        {
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(OnNetworkAvailabilityChanged);
        }

        public static InternetMonitor GetInstance()
        {
            return m_Instance;
        }

        void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // An empty name tells listeners that everything about the connection may have changed.
            NotifyPropertyChanged(String.Empty);
        }
    }
}
