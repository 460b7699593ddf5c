/*
 * Adds stock-photo search to the host's provider framework through XML-RPC calls to the
 * iStockphoto service. The provider class reports fixed metadata. It checks availability on a
 * background thread by sending a test call and expecting the word back, and it clears that answer
 * on every internet monitor change so the next read probes again. NewSearch turns the file-type
 * filters into two flags and passes them, the result limit and the language to a search object.
 * That search runs on a worker, fetches pages of 25 images in turn and builds one web result per
 * returned image.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Cyrofen.Utilities;
using System.Windows.Media.Imaging;
using Providers;
using Providers.Helpers;
using System.Net;
using CookComputing.XmlRpc;
using System.Xml;
using System.Threading;
using System.Runtime.InteropServices;

namespace SearchiStockPhoto
{
    [SearchProvider]
    public class iStockPhoto : PropertyChangeNotifier, IProvider
    {
        #region Private Variables
        /// <summary>
        /// Null until the first Badge call builds it; after that the same frozen image is returned
        /// to every caller.
        /// </summary>
        BitmapImage m_OnlineBadge = null;
        /// <summary>
        /// Null means unknown, and the next IsAvailable read starts a probe; true or false holds
        /// the last probe's answer until a monitor change clears it.
        /// </summary>
        bool? m_IsAvailable = null;
        private string m_Language;
        #endregion
        #region Constructors
        // constructor
        public iStockPhoto()
        {
            // Any property change on the monitor clears the cached availability and raises
            // IsAvailable, so bound readers re-read it and start a fresh probe.
            InternetMonitor.GetInstance().PropertyChanged += InternetConnectionChanged;
        }

        #endregion
        #region IProvider Members
        public String Title
        {
            get { return "iStockphoto"; }
        }


        public string FeatureID
        {
            get { return Title; }
        }

        public Guid Guid
        {
            get { return new Guid("F3598760-89D1-427F-8333-3FFE509E7C4B"); }
        }

        public override string ToString()
        {
            return Title;
        }

        /// <summary>
        /// Used in the website and terms-of-use query strings and copied into each new search,
        /// which maps it to a language-specific host.
        /// </summary>
        public string Language
        {
            get
            {
                return m_Language;
            }
            set
            {
                m_Language = value;
            }
        }

        public bool IsAlwaysVisible { get { return false; } set { } }
        public bool IsRegisterable { get { return true; } }

        public bool IsLibrary { get { return true; } }


        public bool InitializeRootPath(String path) { return false; }

        public ISearchFolder RootFolder { get { return null; } }

        public ISearchFolder GetFolder(String path) { return null; }

        public Uri Icon
        {
            get { return new Uri("pack://application:,,,/SearchiStockPhoto;component/iStockPhotoIcon.png", UriKind.Absolute); }

        }

        public Uri Logo
        {
            get { return new Uri("pack://application:,,,/SearchiStockPhoto;component/iStockPhotoLogo.png", UriKind.Absolute); }
        }

        public String LandingPageTitle { get { return Title; } }

        public String LandingPageShortText { get { return SearchiStockPhoto.Resources.ShortText; } }

        public String LandingPageLongText { get { return SearchiStockPhoto.Resources.LongText; } }

        public String LandingPageUnavailableTooltip { get { return null; } }

        public String TradeMarkSymbol { get { return "\u00AE"; } }

        /// <summary>
        /// Language is appended unencoded; a null Language yields an empty lang parameter because
        /// string concatenation treats null as empty.
        /// </summary>
        public String WebSite { get { return "http://redirect.example/redirect?_redirect=command&function=istock&subfunction=splash&app=connect&lang=" + Language; } }

        public String TermsOfUse { get { return "http://redirect.example/redirect?_redirect=command&function=istock&subfunction=tou&app=connect&lang=" + Language; } }

        public String SpecialOffers { get { return null; } }

        public String[] SupportedLanguages { get { return null; } }

        public int DisplayContentIndex { get; set; }

        public bool IsCheckingAvailability { get { return false; } }

        public bool RejectDownloadRequestAndWarn(AssetType assetType, bool bAutoWarn = true) { return false; }

        /// <summary>
        /// Returns the item's TargetPath as is, whatever bQuery is.
        /// </summary>
        public string GetLocalPath(ISearchResultViewModel item, bool bQuery) { return item.TargetPath; }

        public bool GetLocalPaths(SearchList<ISearchResultViewModel> items) { return true; }

        /// <summary>
        /// badgeIndex is ignored; the check, lock and second check create the image at most once
        /// even when several threads call in together.
        /// </summary>
        public Object Badge(int badgeIndex)
        {
            if (m_OnlineBadge == null)
            {
                lock (this)
                {
                    if (m_OnlineBadge == null)
                    {
                        m_OnlineBadge = new BitmapImage(new Uri("pack://application:,,,/SearchiStockPhoto;component/iStockPhotoIcon.png", UriKind.Absolute));
                        // Freezing makes the image read-only so it can be used from threads other
                        // than the one that created it.
                        m_OnlineBadge.Freeze();
                    }
                }
            }
            return m_OnlineBadge;
        }

        /// <summary>
        /// Scope, recursion, the exclude list, folder inclusion and every other extension are
        /// ignored; includeFilterList must not be null.
        /// </summary>
        public ISearch NewSearch(ISearchFolder searchScope, bool bRecursive, List<string> includeFilterList, List<string> includeIfNotTheseFilterList, bool bIncludeFolders, int nNumResultsToGet)
        {
            // Bitmap images are searched when the list holds ".JPG" and vector illustrations when
            // it holds ".CDR"; the match is case-sensitive, so ".jpg" is not found.
            bool bInclBMP = includeFilterList.Contains(".JPG");
            bool bInclCDR = includeFilterList.Contains(".CDR");
            return new iStockPhotoSearch(this, bInclBMP, bInclCDR, nNumResultsToGet, this.m_Language);
        }


        public bool IsAvailable
        {
            get
            {
                if (!m_IsAvailable.HasValue)
                {
                    // The probe runs on a background thread so the read returns at once and the
                    // thread does not keep the process alive at exit.
                    Thread t = new Thread(CheckAvailability);
                    t.IsBackground = true;
                    // Set before the probe starts so repeated reads while it runs do not start
                    // more threads, and its answer is never overwritten.
                    m_IsAvailable = false;
                    t.Start(this);
                }
                // Returns false while a probe is running; its answer arrives later through the
                // setter, whose change notification tells bindings to read again.
                return m_IsAvailable.Value;
            }
            set
            {
                m_IsAvailable = value;
                NotifyPropertyChanged("IsAvailable");
            }
        }

        /// <summary>
        /// Runs on the probe thread started by IsAvailable; param must be the provider instance,
        /// whose setter receives the result.
        /// </summary>
        public static void CheckAvailability(object param)
        {
            iStockPhoto searchProvider = (iStockPhoto)param;
            uint connections = 0;
            // With no network connection reported, no request is sent and the provider is marked
            // unavailable straight away.
            bool isNetworkAvailable = NativeMethods.InternetGetConnectedState(ref connections, 0);
            if (isNetworkAvailable)
            {
                iStockPhotoProxy proxy = XmlRpcProxyGen.Create<iStockPhotoProxy>();
                try
                {
                    // The service is expected to echo the sent text; availability is true only if
                    // a text element in the reply contains exactly "Success".
                    string result = proxy.Test("YOUR_API_KEY", "Success");
                    XmlDocument dom = new XmlDocument();
                    dom.LoadXml(result);
                    XmlNode resp = dom.SelectSingleNode("//text");
                    if (resp != null && resp.InnerText == "Success")
                    {
                        searchProvider.IsAvailable = true;
                        return;
                    }
                }
                catch (XmlRpcFaultException) { }
                catch (XmlRpcException) { }
                catch (WebException) { }
                catch (XmlException) { }
            }
            // Reached when there is no network, the reply lacks the echoed text, or one of the
            // caught XML-RPC, web or XML exceptions was thrown.
            searchProvider.IsAvailable = false;
        }


        private void InternetConnectionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Clearing to null, not false, is what makes the next IsAvailable read start a new
            // probe.
            m_IsAvailable = null;
            NotifyPropertyChanged("IsAvailable");
        }
        #endregion
    }
    #region RPC structures
    /// <summary>
    /// Sent as an XML-RPC struct; XML-RPC.NET uses the public field names as member names, so
    /// renaming a field changes the request.
    /// </summary>
    public struct FileTypeSizePrice
    {
        public string type;
        public string size;
        public string priceOption;
        public FileTypeSizePrice(string strType, string strSize, string strPriceOption)
        {
            type = strType;
            size = strSize;
            priceOption = strPriceOption;
        }
    };
    /// <summary>
    /// Asks the service to include one image attribute in the reply; OnSearch sends name/"true"
    /// pairs for title and both thumbnail URLs.
    /// </summary>
    public struct ImagePropertyOption
    {
        public string name;
        public string value;
        public ImagePropertyOption(string strName, string strValue)
        {
            name = strName;
            value = strValue;
        }
    }
    #endregion
    /// <summary>
    /// Paged search run by ThreadedSearch's worker; each OnSearch call continues from the page
    /// after the last one fetched.
    /// </summary>
    public class iStockPhotoSearch : ThreadedSearch
    {
        public iStockPhotoSearch(IProvider provider, bool bIncludeBitmaps, bool bIncludeVectors, int nNumResultsToGet, string language)
        {
            Provider = provider;
            m_bIncludeVectors = bIncludeVectors;
            m_bIncludeBitmaps = bIncludeBitmaps;
            m_nNumResultsToGet = nNumResultsToGet;
            SupportsPaging = true;
            m_nNextPageToLoad = 1;
            Hashtable cultureInfo = new Hashtable();
            cultureInfo.Add("EN", "www.istockphoto.com");
            cultureInfo.Add("FR", "francais.istockphoto.com");
            cultureInfo.Add("DE", "deutsch.istockphoto.com");
            cultureInfo.Add("ES", "espanol.istockphoto.com");
            cultureInfo.Add("IT", "italiano.istockphoto.com");
            cultureInfo.Add("BR", "portuguesbrasileiro.istockphoto.com");
            cultureInfo.Add("JP", "nihongo.istockphoto.com");
            cultureInfo.Add("PL", "jezykpolski.istockphoto.com");
            cultureInfo.Add("RU", "russki.istockphoto.com");

            // The lookup is case-sensitive on two-letter upper-case codes, so "EN" picks the
            // English host while "en", null or an unlisted code falls back to the default host.
            m_LangWebSite = language != null && cultureInfo.ContainsKey(language) ? (string)cultureInfo[language] : "www.istockphoto.com";
        }

        ~iStockPhotoSearch()
        {}

        /// <summary>
        /// Returns without results if neither file type is enabled, cancellation is pending, no
        /// tokens are given, or the reply has no imageList or a non-positive total.
        /// </summary>
        public override void OnSearch(object sender, DoWorkEventArgs e)
        {
            if (m_bIncludeVectors == false && m_bIncludeBitmaps == false)
                return;
            if (CancellationPending)
                return;

            iStockPhotoProxy proxy;

            proxy = XmlRpcProxyGen.Create<iStockPhotoProxy>();
            try
            {                
                object[] imagePropertyOptions;

                // These three names match the attributes read from each image node below; dropping
                // one would leave that attribute missing from the reply.
                ImagePropertyOption titleOption = new ImagePropertyOption("title", "true");
                ImagePropertyOption thumbLink = new ImagePropertyOption("smallthumburl", "true");
                ImagePropertyOption largeThumbLink = new ImagePropertyOption("largethumburl", "true");

                imagePropertyOptions = new object[3];
                imagePropertyOptions[0] = titleOption;
                imagePropertyOptions[1] = thumbLink;
                imagePropertyOptions[2] = largeThumbLink;

                // One entry per enabled file type, vectors first: both flags give two entries, one
                // flag gives one.
                int nArraySize = 0;

                // add one search type to the list for each file type specified
                if (m_bIncludeVectors) 
                    nArraySize++;
                if (m_bIncludeBitmaps) 
                    nArraySize++;

                object[] fileTypeSizePriceArray = new object[nArraySize];

                int j = 0;

                if (m_bIncludeVectors)
                {
                    fileTypeSizePriceArray[j++] = new FileTypeSizePrice("Illustration [Vector]", "All", "All");
                }
                if (m_bIncludeBitmaps)
                {
                    fileTypeSizePriceArray[j++] = new FileTypeSizePrice("Image", "All", "All");
                }


                string strSearchText = "";
                // Tokens are joined with a trailing space, so "red" and "car" become "red car ".
                foreach(string strToken in Tokens)
                    strSearchText += strToken + " ";

                if (strSearchText == "")
                    return;

                int numAdded = 0;                
                int numToTryToAdd = 0;
                
                // Loops over pages until numAdded reaches numToTryToAdd; numAdded counts results
                // from every page of this call, and numToTryToAdd is recomputed from the new total
                // on each page.
                do
                {
                    // The page counter is post-incremented, so the next request, in this loop or a
                    // later OnSearch call, asks for the following page; 25 results per page.
                    string selectedImageStr = proxy.Search("YOUR_API_KEY", 
                    strSearchText, 
                    imagePropertyOptions,
                    fileTypeSizePriceArray,
                    m_nNextPageToLoad++,
                    25);

                    XmlDocument selectedImageStrDom = new XmlDocument();
                    selectedImageStrDom.LoadXml(selectedImageStr);
                    XmlNode imageList = selectedImageStrDom.SelectSingleNode("//imageList");
                    if (imageList == null)
                        return;
                    // totalitems must be present and numeric, otherwise the attribute access or
                    // conversion throws.
                    int totalItems = Convert.ToInt32(imageList.Attributes["totalitems"].Value);
                    if (totalItems <= 0)
                        return;
                    TotalNumberResultsAvail = totalItems;
                    // Caps the target by what is still available and by the requested count: total
                    // 10, none loaded, 100 requested gives 10, so one page of 10 ends the loop.
                    numToTryToAdd = Math.Min(TotalNumberResultsAvail - Results.Count, m_nNumResultsToGet);


                    // iterate through the search result list
                    foreach (XmlNode node in selectedImageStrDom.SelectNodes("//image"))
                    {
                        if (CancellationPending)
                            break;

                        string title = node.Attributes["title"].Value;
                        string imgThumb = node.Attributes["smallthumburl"].Value;
                        string imgLarge = node.Attributes["largethumburl"].Value;
                        // The close-up link uses the language host chosen in the constructor and
                        // the image's fileid attribute.
                        string link = String.Concat("http://", m_LangWebSite, "/file_closeup.php?id=", node.Attributes["fileid"].Value, "&source=corelimage");

                        
                        WebItemViewModel webResult = new WebItemViewModel(Provider, title, null,
                            link, imgLarge, imgThumb, null, badge: 0);

                        webResult.Logo = m_LogoURI;
                        Results.Add(webResult);

                        numAdded++;
                    }

                    Progress += ((double)20/numToTryToAdd)*100;

                    if (CancellationPending)
                        break;
                }
                while (numAdded < numToTryToAdd); // not enough results in this page to satisfy the search results; go to next page
            
            }
            catch (XmlRpcFaultException)
            {
            }
            catch (XmlRpcException)
            {}
            catch (WebException)
            {
            }
        }

        private IProvider m_Provider;
        /// <summary>
        /// Set as the Logo of every result this search produces.
        /// </summary>
        private Uri m_LogoURI = new Uri("pack://application:,,,/SearchiStockPhoto;component/iStockPhotoLogo.png", UriKind.Absolute);

        private bool m_bIncludeBitmaps;
        private bool m_bIncludeVectors;
        private int m_nNumResultsToGet;
        /// <summary>
        /// Starts at 1 and only increases; it is kept between calls so paging resumes instead of
        /// repeating results.
        /// </summary>
        private int m_nNextPageToLoad;
        private string m_LangWebSite;

        #region Properties
        public IProvider Provider
        {
            get
            {
                return m_Provider;
            }

            private set
            {
                m_Provider = value;
            }
        }
        /// <summary>
        /// Search text is sent as plain tokens; wildcard characters get no special handling.
        /// </summary>
        public override bool SupportsFilenameWildcards
        {
            get
            {
                return false;
            }
        }

        #endregion Properties

    }
}
