/*
 * Provides the Fotolia stock-image search provider. It exposes fixed metadata (title, GUID, packed
 * icon and logo resources, landing-page text, and redirect links that carry the current language),
 * and it creates a FotoliaSearch for each query. Online availability is cached in a nullable flag,
 * where null means unknown. The first read of IsAvailable after construction, or after any
 * internet-connection change, starts a background thread that calls the XML-RPC test method and
 * writes the answer back through the setter, which raises a change notification. The provider has
 * no browsable folder tree, so its folder members return null or false.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using Providers;
using Cyrofen.Utilities;

namespace SearchFotolia
{
    [ SearchProviderAttribute]
    public class Fotolia : PropertyChangeNotifier, IProvider
    {
        string m_strLanguage;

        /// <summary>
        /// The subscription lets every connection change reset the cached availability, so the next
        /// read of IsAvailable runs a fresh check.
        /// </summary>
        public Fotolia()
        {
            InternetMonitor.GetInstance().PropertyChanged += new PropertyChangedEventHandler(InternetConnectionChanged);
        }

        #region IProvider members

        public string Title { get { return "Fotolia"; } }

        public string FeatureID { get { return Title; } }

        /// <summary>
        /// The same GUID value is built on every read, so the provider keeps one stable identity.
        /// </summary>
        public Guid Guid { get { return new Guid("f0c6c664-a977-4a7e-85d4-7cca646970bc"); } }

        public override string ToString() { return Title; }

        /// <summary>
        /// The value is copied into each new search and appended to the redirect links;
        /// FotoliaSearch maps it to a numeric id and a regional host.
        /// </summary>
        public string Language
        {
            get { return m_strLanguage; }
            set { m_strLanguage = value; }
        }

        public bool IsAlwaysVisible { get { return false; } set { } }
        public bool IsRegisterable { get { return true; } }
        public bool IsLibrary { get { return true; } }

        public bool InitializeRootPath(string path) { return false; }

        public ISearchFolder RootFolder { get { return null; } }

        public ISearchFolder GetFolder(string path) { return null; }

        public Uri Icon { get { return new Uri("pack://application:,,,/SearchFotolia;component/FotoliaIcon.png", UriKind.Absolute); } }

        public Uri Logo { get { return new Uri("pack://application:,,,/SearchFotolia;component/FotoliaLogo.png", UriKind.Absolute); } }

        public string LandingPageTitle { get { return Title; } }

        public string LandingPageShortText
        { get { return SearchFotolia.Resources.ShortText; } }

        public string LandingPageLongText
        { get { return SearchFotolia.Resources.LongText; } }

        public string LandingPageUnavailableTooltip { get { return null; } }

        public string TradeMarkSymbol { get { return ""; } }

        /// <summary>
        /// A null Language concatenates as nothing, which leaves the lang parameter empty.
        /// </summary>
        public string WebSite
        { get { return "http://apps.cyrofen.example/redirect?_redirect=command&function=fotolia&subfunction=splash&app=corelconnect&lang=" + Language; } }

        public string TermsOfUse
        { get { return "http://apps.cyrofen.example/redirect?_redirect=command&function=fotolia&subfunction=tou&app=corelconnect&lang=" + Language; } }

        public string SpecialOffers { get { return null; } }

        public string[] SupportedLanguages { get { return null; } }

        public int DisplayContentIndex { get; set; }

        public bool IsCheckingAvailability { get { return false; } }

        public bool RejectDownloadRequestAndWarn(AssetType assetType, bool bAutoWarn = true) { return false; }

        /// <summary>
        /// The path is returned unchanged from the item, with nothing downloaded here.
        /// </summary>
        public string GetLocalPath(ISearchResultViewModel item, bool bQuery) { return item.TargetPath; }

        public bool GetLocalPaths(SearchList<ISearchResultViewModel> items) { return true; }

        /// <summary>
        /// One frozen image is created lazily under a double-checked lock and returned for every
        /// badgeIndex. Freezing makes the WPF image usable from threads other than the one that
        /// created it.
        /// </summary>
        public object Badge(int badgeIndex)
        {
            if (m_OnlineBadge == null)
                lock (this)
                    if (m_OnlineBadge == null)
                    {
                        m_OnlineBadge = new BitmapImage(new Uri("pack://application:,,,/SearchFotolia;component/FotoliaIcon.png", UriKind.Absolute));
                        m_OnlineBadge.Freeze();
                    }
            return m_OnlineBadge;
        }

        /// <summary>
        /// Content types are chosen only by exact, case-sensitive entries in includeFilterList:
        /// ".JPG" enables bitmaps and ".CDR" enables vectors. Scope, recursion, folder flags and
        /// the exclude list are not used. If neither entry is present, the search returns without
        /// querying.
        /// </summary>
        public ISearch NewSearch(ISearchFolder searchScope, bool bRecursive, System.Collections.Generic.List<string> includeFilterList, System.Collections.Generic.List<string> includeIfNotTheseFilterList, bool bIncludeFolders, int nNumResultsToGet)
        {
            bool bIncludeBitmaps = includeFilterList.Contains(".JPG");
            bool bIncludeVectors = includeFilterList.Contains(".CDR");
            return new FotoliaSearch(this, bIncludeBitmaps, bIncludeVectors, nNumResultsToGet, Language);
        }

        #endregion

        #region Availability

        private BitmapImage m_OnlineBadge = null;

        private bool? m_IsAvailable = null;
        /// <summary>
        /// A read while the state is unknown returns false at once. The true answer arrives later
        /// through the setter from the worker thread, and the setter's notification tells bound
        /// readers to read again.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                if (m_IsAvailable == null)
                {
                    // As a background thread, the check does not keep the process alive at
                    // shutdown.
                    Thread thread = new Thread(new ParameterizedThreadStart(CheckAvailability));
                    thread.IsBackground = true;
                    // Set before the check starts, so its answer is never overwritten.
                    m_IsAvailable = false;
                    thread.Start(this);
                }
                return (bool)m_IsAvailable;
            }

            set
            {
                m_IsAvailable = value;
                NotifyPropertyChanged("IsAvailable");
            }
        }

        /// <summary>
        /// The method runs on the worker thread with the provider passed as the parameter. The
        /// answer is true only when the machine reports a connection and the test call returns
        /// exactly "Success". No connection, any other reply, or an XML-RPC fault, XML-RPC error or
        /// web exception all end at false.
        /// </summary>
        public static void CheckAvailability(object param)
        {
            Fotolia fotolia = (Fotolia)param;
            uint flags = 0;
            // WinINet's connection check avoids a network call when the machine is offline; the
            // returned flags are not used.
            bool bConnected = NativeMethods.InternetGetConnectedState(ref flags, 0);
            if (bConnected)
            {
                FotoliaProxy proxy = CookComputing.XmlRpc.XmlRpcProxyGen.Create<FotoliaProxy>();
                try
                {
                    if (proxy.Test("YOUR_API_KEY").value == "Success")
                    {
                        fotolia.IsAvailable = true;
                        return;
                    }
                }
                catch (CookComputing.XmlRpc.XmlRpcFaultException)
                {
                }
                catch (CookComputing.XmlRpc.XmlRpcException)
                {
                }
                catch (WebException)
                {
                }
            }
            fotolia.IsAvailable = false;
        }

        /// <summary>
        /// The handler reacts to any property of the monitor, whatever its name. Clearing the cache
        /// to null, rather than setting false, is what makes the next getter call start a new
        /// check.
        /// </summary>
        private void InternetConnectionChanged(object sender, PropertyChangedEventArgs e)
        {
            m_IsAvailable = null;
            NotifyPropertyChanged("IsAvailable");
        }

        #endregion
    }
}
