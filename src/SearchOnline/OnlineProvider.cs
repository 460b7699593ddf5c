/*
 * Supplies an online template library to the host's search framework: it reports whether the
 * library can be reached, builds a root folder from the asset manager's category tree, pages all
 * template metadata into in-memory caches on a background thread, and turns result XML into item
 * view models. Availability starts unknown. The first IsAvailable read returns false and starts a
 * thread that loads the root folder and checks the connection, and a new asset manager or a
 * connection change clears the value to force another check. Requests for template types,
 * industries or the category dictionary start one metadata read, and ClearCachedData either
 * restarts a finished read or flags a running one to begin again. Local copies come first from a
 * result's tray package, then from an existing non-empty file, then from the asset manager, after
 * which the downloaded file is renamed into place. Thumbnails are cached on disk and fetched by
 * short-lived background threads.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Windows;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Providers;
using Cyrofen.Utilities;

namespace SearchOnline
{
    public class OnlineProvider : PropertyChangeNotifier, ITemplateProvider, IProvider, ICyrofenContentProvider
    {
        /// <summary>
        /// Built into the per-language label attribute name in CreateWebItem, so it must be set
        /// before any item is created; a null value makes that step throw and the item comes back
        /// null.
        /// </summary>
        private string m_strLanguage;
        private bool m_bIsCheckingAvailability;
        /// <summary>
        /// Set in the constructor to All, Premium and Standard, in the order that
        /// FetchTemplateMetaDataForCategory maps DisplayContentIndex 0, 1 and 2 to its search
        /// filter.
        /// </summary>
        private string[] m_strSupportedDisplayOptions;
        /// <summary>
        /// Index into the display options. It is read on every metadata page, so changing it in the
        /// middle of a read mixes filters unless a refresh follows.
        /// </summary>
        private int m_nDisplayContentIndex;
        private ISearchFolder m_RootFolder;
        private string m_ThumbnailCacheFolder;
        private int m_FileFormatVersionSupported;
        /// <summary>
        /// Percentage from 0 to 100 of the metadata read. ClearCachedData compares it with 100 to
        /// tell a finished read from a running one.
        /// </summary>
        private double m_fCategoryCacheProgress;
        /// <summary>
        /// Built once on first use in Badge and then only read.
        /// </summary>
        private List<BitmapImage> m_OnlineBadges = null;
        private IDigitalAssetManager m_DigitalAssetManager = null;
        /// <summary>
        /// Null means unknown and makes the next IsAvailable read start a check. False is also the
        /// value shown while that check runs.
        /// </summary>
        private bool? m_IsAvailable = null;
        private List<string> m_TemplateTypes = new List<string>();
        private List<string> m_TemplateIndustries = new List<string>();
        /// <summary>
        /// Template metadata keyed by each item's URI, filled by CreateWebItem. Locked on itself
        /// wherever it is read or changed.
        /// </summary>
        private Dictionary<string, CachedMetaData> m_FileToMetadata = new Dictionary<string, CachedMetaData>();
        /// <summary>
        /// One list of items per category name. Industry names and template type names share this
        /// dictionary, so a name used as both points at a single list.
        /// </summary>
        private Dictionary<string, SearchList<ISearchResultViewModel>> m_CategoryDictionary = new Dictionary<string, SearchList<ISearchResultViewModel>>();
        /// <summary>
        /// True once a metadata read has been started, or was asked for while there was no asset
        /// manager. It blocks further starts until ClearCachedData resets it.
        /// </summary>
        private bool m_bStartReadAllTemplatesOnBackground = false;
        /// <summary>
        /// Set by ClearCachedData during a running read; the reader clears the caches and starts
        /// again from the first item, and CategoryDictionary returns null while it is set.
        /// </summary>
        private bool m_bRestartCurrentFetch = false;

        public OnlineProvider()
        {
            // Every property change on the connection monitor singleton clears the cached
            // availability.
            InternetMonitor.GetInstance().PropertyChanged += new PropertyChangedEventHandler(InternetConnectionChanged);

            // Our thumbnail cache is in the user's Application Data folder  
            string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            
            // Cache sits under the application data folder, inside the application's user path
            // directory, in a "Connect.ThumbnailCache" subfolder. GetPathInsideThumbnailCache
            // keeps every cached file below it.
            ThumbnailCacheFolder = Path.Combine(Path.Combine(folder, Cyrofen.Utilities.AppBoxInfo.GetInstance().AppUserPathDir), "Connect.ThumbnailCache");

            // Placeholder root that CheckAvailability replaces once the category tree has at least
            // one node; until then IsAvailable reports false even when online.
            m_RootFolder = new UnloadedRootOnlineFolder();
            CategoryCacheProgress = 0;
            SupportedDisplayOptions = new string[] { Resources.DisplayAllContent, Resources.DisplayPremiumContent, Resources.DisplayStandardContent };
            IsCheckingAvailability = false;
        }

        public bool InitializeRootPath(string path)
        {
            // This provider has no local root path, so the call is always refused.
            return false;
        }

        public string FeatureID
        {
            get
            {
                return "CyrofenContent";
            }
        }

        public Guid Guid
        {
            get
            {
                return new Guid("964C5ADF-6062-4225-AB93-0B883A5543E2");
            }
        }

        public string Title
        {
            get
            {
                // The display name is passed into a format resource, so the resource decides where
                // it appears.
                return String.Format(Resources.RootFolderName, "Cyrofen");                
            }
        }

        public override string ToString()
        {
            return Title;
        }

        public string Language
        {
            get
            {
                return m_strLanguage;
            }
            set
            {
                m_strLanguage = value;
            }
        }
        
        public bool IsCheckingAvailability
        {
            get
            {
                return m_bIsCheckingAvailability;
            }
            set
            {
                m_bIsCheckingAvailability = value;
            }
        }

        /// <summary>
        /// Visibility is fixed: the getter always returns true and the setter drops the value.
        /// </summary>
        public bool IsAlwaysVisible
        {
            get
            {
                // Cyrofen online will always show because it's the local cache
                return true;
            }
            set
            {
                // Cyrofen online will always show because it's the local cache
            }
        }

        public bool IsRegisterable
        {
            get
            {
                // Cyrofen online can be registered as an ItemAvailabilityHandler
                return true;
            }
        }

        public bool IsLibrary
        {
            get
            {
                return true;
            }
        }

        public Uri Icon
        {
            get
            {
                return new Uri("pack://application:,,,/SearchOnline;component/CyrofenIcon.png", UriKind.Absolute);
            }
        }

        public Uri Logo
        {
            get
            {
                return new Uri("pack://application:,,,/SearchOnline;component/cyrofen.png", UriKind.Absolute);
            }
        }

        public string LandingPageTitle
        {
            get
            {
                // Reads the current root, so it shows the placeholder's title until
                // CheckAvailability replaces the root folder.
                return RootFolder.Title;
            }
        }

        public string LandingPageShortText
        {
            get
            {
                return System.String.Format(Resources.LandingPageShortText, LandingPageTitle);
            }
        }

        public string LandingPageLongText
        {
            get
            {
                return System.String.Format(Resources.CyrofenOnlineLandingPageLongText, "Cyrofen");
            }
        }

        public string LandingPageUnavailableTooltip
        {
            get
            {
                return System.String.Format(Resources.LandingPageUnavailableTooltip, LandingPageTitle);
            }
        }

        public string TradeMarkSymbol
        {
            get
            {
                return "";
            }
        }

        public string WebSite
        {
            get
            {
                return "www.cyrofen.example";
            }
        }

        public string TermsOfUse
        {
            get
            {
                return "www.cyrofen.example/tos";
            }
        }

        public string SpecialOffers
        {
            get
            {
                // No special offers and no language list are supplied; callers receive null.
                return null;
            }
        }

        public string[] SupportedLanguages
        {
            get
            {
                return null;
            }
        }

        public string[] SupportedDisplayOptions
        {
            get
            {
                return m_strSupportedDisplayOptions;
            }
            set
            {
                m_strSupportedDisplayOptions = value;
            }
        }

        public int DisplayContentIndex
        {
            get
            {
                return m_nDisplayContentIndex;
            }
            set
            {
                m_nDisplayContentIndex = value;
            }
        }

        public bool SupportsSignIn
        {
            get
            {
                return true;
            }
        }

        public ISearchFolder RootFolder
        {
            get
            {
                return m_RootFolder;
            }
            set
            {
                m_RootFolder = value;
            }
        }

        private string ThumbnailCacheFolder
        {
            get
            {
                return m_ThumbnailCacheFolder;
            }
            set
            {
                m_ThumbnailCacheFolder = value;
            }
        }

        public int FileFormatVersionSupported
        {
            get
            {
                return m_FileFormatVersionSupported;
            }
            set
            {
                m_FileFormatVersionSupported = value;
            }
        }

        /// <summary>
        /// The two frozen images are built once under a double-checked lock and can then be shared
        /// across threads. Index 0 is the standard badge and index 1 the premium one.
        /// </summary>
        public object Badge(int badgeIndex)
        {
            if (m_OnlineBadges == null)
            {
                lock (this)
                {
                    if (m_OnlineBadges == null)
                    {
                        List<BitmapImage> onlineBadges = new List<BitmapImage>();
                        BitmapImage badge = new BitmapImage(new Uri("pack://application:,,,/SearchOnline;component/cyrofen-content-badge.png", UriKind.Absolute));
                        badge.Freeze();
                        onlineBadges.Add(badge);

                        badge = new BitmapImage(new Uri("pack://application:,,,/SearchOnline;component/cyrofen-premium-content-badge.png", UriKind.Absolute));
                        badge.Freeze();
                        onlineBadges.Add(badge);

                        m_OnlineBadges = onlineBadges;
                    }
                }
            }
            // Any index outside 0 to 1 falls back to the standard badge, so a call with 5 or -1
            // returns the image at index 0.
            if (badgeIndex < 0 || badgeIndex > 1) badgeIndex = 0;
            return m_OnlineBadges[badgeIndex];
        }

        /// <summary>
        /// Returns false, meaning the request is accepted, for image lists, templates, fonts, comps
        /// and source-and-comp assets; every other asset type returns true.
        /// </summary>
        public bool RejectDownloadRequestAndWarn(AssetType assetType, bool bAutoWarn = true)
        {
            switch (assetType)
            {
                case AssetType.ImageList:
                case AssetType.Template:
                case AssetType.Font:
                case AssetType.Comp:
                case AssetType.SourceAndComp:
                    return false;
                default:
                    break;
            }
            return true;
        }

        /// <summary>
        /// With bQuery set, only the expected local path is worked out, with no check that the file
        /// exists. Otherwise the file is looked for in the tray package, then on disk, and only
        /// then downloaded.
        /// </summary>
        public string GetLocalPath(ISearchResultViewModel item, bool bQuery)
        {
            string strDownloadFolder, strDownloadFileName, strDownloadFilePath;
            GetDownloadInfo(item, out strDownloadFolder, out strDownloadFileName, out strDownloadFilePath);
            if (bQuery)
            {
                return strDownloadFilePath;
            }
            else
            {
                if (ExtractItemIfInTray(item))
                {
                    return strDownloadFilePath;
                }
                // With no asset manager, a file not found in the tray is not looked for on disk
                // either, and null is returned.
                if (DigitalAssetManager != null)
                {
                    if (ValidateDownload(strDownloadFilePath))
                    {
                        return strDownloadFilePath;
                    }

                    // The asset manager saves the file under the name taken from the URL. The
                    // rename step then moves it to the name GetDownloadInfo expects.
                    DigitalAssetManager.DownloadAsset(item.TargetPath, false, strDownloadFolder);

                    if (RelocateFileAfterDownloadFromIPM(item))
                    {
                        return strDownloadFilePath;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Fetches several items in one asset manager call. It returns true only when every item
        /// not in a tray was downloaded and renamed into place.
        /// </summary>
        public bool GetLocalPaths(SearchList<ISearchResultViewModel> items)
        {
            // An empty list is a failure, and a single item uses the one-file path.
            if (items.Count <= 0)
            {
                return false;
            }
            if (items.Count == 1)
            {
                return (GetLocalPath(items[0], false) != null);
            }

            // The first item's folder is the target for the whole batch; an item in the tray skips
            // the folder check, so it does not fail the batch.
            string strDownloadFolderFoundIn = DownloadFolder(items[0].Model.UniqueName);
            string strTargetURIs = "";
            SearchList<ISearchResultViewModel> itemsNotInTray = new SearchList<ISearchResultViewModel>();
            foreach (ISearchResultViewModel item in items)
            {
                if (ExtractItemIfInTray(item))
                {
                    continue;
                }

                string strDownloadFolder = DownloadFolder(item.Model.UniqueName);
                if (strDownloadFolder != strDownloadFolderFoundIn)
                {
                    // all items must be in the same download folder in order for the multiple download to work
                    return false;
                }

                itemsNotInTray.Add(item);
                // Target paths are joined with '|', so paths A, B and C become "A|B|C" for the
                // batch call.
                strTargetURIs += (strTargetURIs == "") ? item.TargetPath : "|" + item.TargetPath;
            }

            // If every item came from the tray, there is nothing left to download, and the result
            // is true. Without an asset manager the other items can't be had.
            if (DigitalAssetManager != null && strTargetURIs != "")
            {
                if (DigitalAssetManager.DownloadAssets(strTargetURIs, false, strDownloadFolderFoundIn))
                {
                    foreach (ISearchResultViewModel item in itemsNotInTray)
                    {
                        if (!RelocateFileAfterDownloadFromIPM(item))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            // Reached when the batch call and every rename succeeded, or when nothing needed
            // downloading. Example: three items all extracted from their trays leave strTargetURIs
            // empty and return true even without an asset manager.
            return DigitalAssetManager != null || strTargetURIs == "";
        }

        /// <summary>
        /// A file counts as downloaded only if it exists and is not empty. Length is read only
        /// after File.Exists, since FileInfo.Length throws for a missing file.
        /// </summary>
        private bool ValidateDownload(String downloadFilePath)
        {
            FileInfo fileInfo = new FileInfo(downloadFilePath);
            if (File.Exists(downloadFilePath) && fileInfo.Length > 0)
            {
                // Files that land in the temp folder are put on the delete-on-shutdown list.
                // Backslashes are trimmed from both sides so a trailing separator does not stop
                // the match.
                if (Path.GetDirectoryName(downloadFilePath).Trim(new char[] { '\\' }) == Path.GetTempPath().Trim(new char[] { '\\' }))
                {
                    Cyrofen.Utilities.FileUtils.AddToDeleteOnShutdownList(downloadFilePath);
                }
                return true;
            }

            return false;
        }

        private bool RelocateFileAfterDownloadFromIPM(ISearchResultViewModel item)
        {
            try
            {
                // Due to ipm strangeness, we go to the Downloads folder and find our file.  Then we rename it to the file name 
                // from CVP with the GUID prefix and move it to the online cache folder.  Yes, it's ugly.
                int nHasURLParam = item.TargetPath.IndexOf('?');
                // The query is stripped before the file name is taken. A target path ending in
                // "/t/flyer.cdt?v=2" gives "flyer.cdt", the name the downloaded file is expected
                // to have in the download folder.
                string targetURLPath = (nHasURLParam > -1) ? item.TargetPath.Remove(nHasURLParam) : item.TargetPath;
                targetURLPath = Path.GetFileName(targetURLPath);

                string downloadFolder; 
                string downloadFileName;
                string downloadFilePath;
                GetDownloadInfo(item, out downloadFolder, out downloadFileName, out downloadFilePath);

                // Only differing names need a move, as for a comp whose expected name carries the
                // ".Watermark.jpg" suffix. The old file is deleted first because File.Move fails
                // if the destination exists.
                if (targetURLPath != downloadFileName)
                {
                    File.Delete(downloadFilePath);
                    File.Move(Path.Combine(downloadFolder, targetURLPath), downloadFilePath);
                }

                return ValidateDownload(downloadFilePath);
            }
            catch (Exception)
            {
            }
            // Any failure while renaming or moving, such as the downloaded file not being where
            // expected, reports the item as not fetched.
            return false;
        }
        
        /// <summary>
        /// If item is still contained in the tray package of the last search, then extract it out 
        /// of the package in the desired download location.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private bool ExtractItemIfInTray(ISearchResultViewModel item)
        {
            try
            {
                string downloadFolder;             
                string downloadFileName;
                string downloadFilePath;
                GetDownloadInfo(item, out downloadFolder, out downloadFileName, out downloadFilePath);

                bool bFileCopied = false;
                // Path of the tray package recorded with the result's cached thumbnail. Without
                // one, nothing can be extracted.
                string tray = item.Model.CachedThumbnailTray;
                if (tray != null && File.Exists(tray))
                {
                    // Inside the package, files are stored under "Files/" by their download file
                    // name.
                    string trayFilename = "Files/" + downloadFileName;
                    if (FileUtils.PackageTrayIO.Exists(tray, trayFilename))
                    {
                        string accessFile = FileUtils.PackageTrayIO.GetAccessFilename(tray, trayFilename);
                        try
                        {
                            if (accessFile != null)
                            {
                                // The package path uses forward slashes, which are turned into
                                // backslashes for the file system. Any earlier copy at the
                                // destination is overwritten.
                                File.Copy(accessFile.Replace('/', '\\'), downloadFilePath, true);                           
                                if (ValidateDownload(downloadFilePath))
                                {
                                    bFileCopied = true;
                                }
                            }
                        }
                        finally
                        {
                            // The access file is closed in every case, including after a failed
                            // copy.
                            FileUtils.PackageTrayIO.CloseAccessFile(accessFile);
                        }
                    }
                }
                return bFileCopied;
            }
            catch (Exception)
            {
            }
            // Any error while opening or copying from the package counts as not extracted, and
            // GetLocalPath goes on to the disk check and the download.
            return false;
        }

        /// <summary>
        /// Works out where an item's local copy belongs; GetLocalPath, ExtractItemIfInTray and
        /// RelocateFileAfterDownloadFromIPM all use it, so they agree on folder and name.
        /// </summary>
        private void GetDownloadInfo(ISearchResultViewModel item, out string downloadFolder, out string downloadFileName, out string downloadFilePath)
        {
            downloadFolder = DownloadFolder(item.Model.UniqueName);
            // A comp is saved as a watermarked preview, so "flyer.cdt" becomes
            // "flyer.cdt.Watermark.jpg".
            downloadFileName = !item.Model.IsComp ? item.Model.UniqueName : item.Model.UniqueName + ".Watermark.jpg";
            downloadFilePath = Path.Combine(downloadFolder, downloadFileName);
        }

        private string DownloadFolder(string fileName)
        {
            string downloadFolder = null;

            // Upper-cased so the template test matches any case; "Flyer.cdt" and "FLYER.CDT" both
            // give ".CDT".
            string extension = Path.GetExtension(fileName).ToUpper();
            // The font test comes first, so a font file goes to the Fonts folder whatever its
            // extension.
            if (FontUtils.IsFontFile(fileName))
            {
                downloadFolder = Path.Combine(AppBoxInfo.GetInstance().AppUserContentDir, "Fonts");
            }
            else if (extension == ".CDT")
            {
                downloadFolder = Path.Combine(AppBoxInfo.GetInstance().AppUserContentDir, "Templates");
            }
            else
            {
                // Everything else goes to the temp folder, where ValidateDownload marks it for
                // deletion at shutdown.
                downloadFolder = System.IO.Path.GetTempPath();
            }

            return downloadFolder;
        }

        public IDigitalAssetManager DigitalAssetManager
        {
            get
            {
                return m_DigitalAssetManager;
            }
            set
            {
                // A new asset manager can change what is reachable, so availability is reset and
                // listeners are told; their next read starts a fresh check.
                m_DigitalAssetManager = value;
                m_IsAvailable = null;
                NotifyPropertyChanged("IsAvailable");
            }
        }

        public bool IsAvailable
        {
            get
            {
                // Double-checked under the provider lock, so concurrent readers start only one
                // checking thread.
                if (m_IsAvailable == null)
                {
                    lock (this)
                    {
                        if (m_IsAvailable == null)
                        {
                            // Someone has requested our availability, so now we need to check.
                            // We can't do it synchrously because it will cause a Taskbar deadlock.
                            // So we spin up another thread to determine it.
                            IsCheckingAvailability = true;
                            // False is stored before the thread starts, so this read and any read
                            // during the check return false instead of starting another thread.
                            m_IsAvailable = false;
                            new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(CheckAvailability)) { IsBackground = true }.Start(this);
                        }
                    }
                }
                // A connection change may clear the value again once the lock is released; that
                // reads as not available until the next check.
                return m_IsAvailable.GetValueOrDefault();
            }
            set
            {
                m_IsAvailable = value;
                NotifyPropertyChanged("IsAvailable");
            }
        }
        
        /// <summary>
        /// Runs on its own thread with the provider passed as the parameter. It loads the root
        /// folder first, because the availability result depends on whether the placeholder root
        /// has been replaced.
        /// </summary>
        public static void CheckAvailability(object param)
        {
            OnlineProvider pThis = (OnlineProvider)param;

            if (pThis.m_DigitalAssetManager != null)
            {
                // Only the first top-level node of the category tree becomes the root; with no
                // nodes the placeholder stays and availability ends up false.
                XmlNodeList nodes = pThis.m_DigitalAssetManager.CategoryTree.SelectNodes("nodes/node");
                if (nodes.Count > 0)
                {
                    pThis.RootFolder = new OnlineFolder(pThis, null, nodes[0]);
                }
            }
            uint flags = 0;
            // Win32 connectivity check; the flags it fills in are not used.
            bool bAvailable = NativeMethods.InternetGetConnectedState(ref flags, 0);
            // Available only when connected and a real root folder was loaded. The setter raises
            // the IsAvailable change itself.
            pThis.IsAvailable = bAvailable ? !(pThis.m_RootFolder is UnloadedRootOnlineFolder) : false;
            pThis.IsCheckingAvailability = false;
            
            // The title and icon can change along with the root, so listeners are told to read
            // them again.
            pThis.NotifyPropertyChanged("Title");
            pThis.NotifyPropertyChanged("Icon");
        }

        void InternetConnectionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Force a recheck of availability
            m_IsAvailable = null;
            NotifyPropertyChanged("IsAvailable");
        }

        /// <summary>
        /// Does nothing before the first read has started. A finished read is cleared and started
        /// again at once; a running read is flagged, and its thread restarts it on the next page.
        /// </summary>
        public void ClearCachedData()
        {
            // user pressed refresh - restart the whole template category cache
            lock (this)
            {
                if (m_bStartReadAllTemplatesOnBackground)
                {
                    // The template category cache fully populated, then dump it so we can re-fetch all
                    if (CategoryCacheProgress == 100)
                    {
                        // Emptied before the new read starts, so the new thread does not add pages
                        // on top of the old entries.
                        ClearCategoryCache();
                        m_bStartReadAllTemplatesOnBackground = false;

                        CategoryCacheProgress = 0;
                        StartReadTemplatesOnBackground();
                    }
                    else if (CategoryCacheProgress < 100)
                    {
                        // If the cache was in the middle of populating, then reset the state so we can fetch again.
                        m_bRestartCurrentFetch = true;
                    }
                }
            }
        }
                
        /// <summary>
        /// Makes a general search object on the same provider, without the template-specific
        /// parameters.
        /// </summary>
        public ISearch NewSearch(ISearchFolder searchScope, bool bRecursive, List<string> includeFilterList, List<string> includeIfNotTheseFilterList, bool bIncludeFolders, int nNumResultsToGet)
        {
            // You should never do a regular quicksearch for Cyrofen Content.  You should be doing a
            // template-specific search which will provide additional parameters (search type, industry, and template type)
            return new OnlineSearch(this, searchScope, bRecursive, includeFilterList, includeIfNotTheseFilterList, bIncludeFolders, nNumResultsToGet);
        }

        /// <summary>
        /// Template searches carry only the scope here; the template-specific parameters are added
        /// later through the returned search.
        /// </summary>
        public ITemplateSearch NewTemplateSearch(ISearchFolder searchScope)
        {
            return new OnlineSearch(this, searchScope);
        }

        /// <summary>
        /// Returns the live list that the reading thread keeps adding to. Callers see names appear
        /// as pages arrive and should lock the list while reading it, as CacheCategory locks it
        /// while adding.
        /// </summary>
        public List<string> GetTemplateTypes()
        {
            // If we're not yet filled, then create our background query to build all of our template cache
            lock (this)
            {
                // StartReadTemplatesOnBackground expects the provider lock held, so two first
                // calls cannot both start a read.
                StartReadTemplatesOnBackground();
            }
            return m_TemplateTypes;
        }

        /// <summary>
        /// Same pattern as GetTemplateTypes: the read starts on first request and the returned live
        /// list fills in as pages arrive.
        /// </summary>
        public List<string> GetTemplateIndustries()
        {
            // If we're not yet filled, then create our background query to build all of our template cache
            lock (this)
            {
                StartReadTemplatesOnBackground();
            }
            return m_TemplateIndustries;
        }

        /// <summary>
        /// Returns null while the provider is not available and for any path not yet read into the
        /// cache. The lookup key is an item URI, as stored by CreateWebItem.
        /// </summary>
        public CachedMetaData GetCachedMetaData(string filePath)
        {
            if (!IsAvailable) return null;

            // If we don't have our cache filled yet, then start the background loader now
            if (m_FileToMetadata == null)
            {
                lock (this)
                {
                    StartReadTemplatesOnBackground();
                }
            }
            CachedMetaData cachedMetaData = null;
            // Same lock as CreateWebItem and ClearCategoryCache use, so a lookup never meets a
            // half-done change.
            lock (m_FileToMetadata)
            {
                m_FileToMetadata.TryGetValue(filePath, out cachedMetaData);
            }
            return cachedMetaData;
        }

        /// <summary>
        /// Null while a refresh is pending, so callers do not show entries about to be cleared.
        /// Otherwise it starts the first read if needed and returns the live dictionary, which
        /// grows as pages arrive.
        /// </summary>
        public Dictionary<string, SearchList<ISearchResultViewModel>> CategoryDictionary
        {
            get 
            {
                if (m_bRestartCurrentFetch)
                    return null;

                // If we don't have our cache filled yet, then start the background loader now
                lock (this)
                {
                    StartReadTemplatesOnBackground();
                }
                return m_CategoryDictionary;
            }
        }

        /// <summary>
        /// Callers hold the provider lock. The started flag is set even without an asset manager,
        /// so in that case later calls start nothing until ClearCachedData resets the flag.
        /// </summary>
        private void StartReadTemplatesOnBackground()
        {
            if (!m_bStartReadAllTemplatesOnBackground)
            {
                if (m_DigitalAssetManager != null)
                {
                    new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(ReadAllTemplateMetaData)) { IsBackground = true }.Start(this);
                }
                m_bStartReadAllTemplatesOnBackground = true;
            }
        }

        public double CategoryCacheProgress
        {
            get
            {
                return m_fCategoryCacheProgress;
            }
            // Only the reading thread and ClearCachedData set it. Setting it raises no change
            // event; the reader raises one at restart and at the end.
            private set
            {
                m_fCategoryCacheProgress = value;
            }
        }

        /// <summary>
        /// Empties the metadata and the category dictionary, each under its own lock, as their
        /// readers take it.
        /// </summary>
        private void ClearCategoryCache()
        {
            // Each container is locked on itself, the same object CreateWebItem and CacheCategory
            // lock, so clearing cannot interleave with an item being added.
            lock (m_FileToMetadata)
            {
                m_FileToMetadata.Clear();
            }
            lock (m_CategoryDictionary)
            {
                m_CategoryDictionary.Clear();
            }
        }

        /// <summary>
        /// Pages through all templates 25 at a time, starting at item 1, until the reported total
        /// is passed. Example: with 60 templates, pages start at 1, 26 and 51, progress goes 41.7,
        /// 83.3 and 100, and the loop ends when the start becomes 61.
        /// </summary>
        static void ReadAllTemplateMetaData(object param)
        {
            OnlineProvider pThis = (OnlineProvider)param;
            int nStart = 1;
            int nTotalNumTemplates = 0;
            do
            {
                // A refresh flagged by ClearCachedData is carried out here, between pages: caches
                // and progress are reset and paging starts again from item 1.
                if (pThis.m_bRestartCurrentFetch)
                {
                    pThis.ClearCategoryCache();
                    pThis.CategoryCacheProgress = 0;
                    pThis.NotifyPropertyChanged("CategoryCacheProgress");

                    pThis.m_bRestartCurrentFetch = false;

                    nStart = 1;
                    nTotalNumTemplates = 0;
                }

                int nNumItemsRead = pThis.FetchTemplateMetaDataForCategory(nStart, out nTotalNumTemplates);
                // The next start moves past the nodes counted on this page, so a page of 25 moves
                // the start from 26 to 51.
                nStart += nNumItemsRead;
                if (nTotalNumTemplates > 0)
                {
                    // Progress is the share of items read so far; after the first page of 25 out
                    // of 60, (26 - 1) / 60 * 100 gives about 41.7.
                    pThis.CategoryCacheProgress = ((double)(nStart - 1) / nTotalNumTemplates) * 100.0;
                }
                // A page with no templates ends the read, or it would be asked for again forever.
                if (nNumItemsRead == 0 && !pThis.m_bRestartCurrentFetch)
                {
                    break;
                }
                // A refresh asked for during the last page is still carried out.
            } while (nStart <= nTotalNumTemplates || pThis.m_bRestartCurrentFetch);
            // The read has ended, so the cache is complete even when it holds nothing, and a
            // refresh starts a new read rather than waiting for this one.
            pThis.CategoryCacheProgress = 100;
            pThis.NotifyPropertyChanged("CategoryCacheProgress");
        }

        /// <summary>
        /// Asks the asset manager for one page of up to 25 templates from nStart and caches each.
        /// It returns how many nodes the page held, and the reported total through
        /// nTotalNumTemplates.
        /// </summary>
        private int FetchTemplateMetaDataForCategory(int nStart, out int nTotalNumTemplates)
        {
            // With no asset manager, the page is empty and the total is 0, which ends the read.
            if (DigitalAssetManager == null)
            {
                nTotalNumTemplates = 0;
                return 0;
            }

            // Get all templates, including all industries so we can fill our cache.
            // We specifically do NOT factor in the language, since we'll use our default language
            // to map the industry and template type within our cache
            string displayContentValue = "";
            // Index 1 limits the search to premium content and 2 to standard content; 0 or any
            // other value passes an empty filter, which searches all content.
            switch (DisplayContentIndex)
            {
                case 1:
                    displayContentValue = "premium";
                    break;
                case 2:
                    displayContentValue = "standard";
                    break;
                default:
                    break;
            }

            XmlDocument xdoc = DigitalAssetManager.Search("asset_type:template", displayContentValue, nStart, 25, out nTotalNumTemplates);
            int nNumTemplates = 0;
            // Every result node is counted, including any that CreateWebItem rejects, so the count
            // always moves paging forward by the page size the server returned.
            foreach (XmlNode node in xdoc.SelectNodes("//multiRef"))
            {
                CreateWebItem(node, true);
                nNumTemplates++;
            }
            // Raised after each page so views can pick up the new categories.
            NotifyPropertyChanged("CategoryDictionary");
            return nNumTemplates;
        }

        /// <summary>
        /// Builds a view model from one result node. The node's attributes come as two parallel
        /// lists, names and values, matched by position. When bCache is set, the item's metadata
        /// and categories are stored too. Any parse error leaves the caches as they were at that
        /// point and returns null.
        /// </summary>
        public WebItemViewModel CreateWebItem(XmlNode node, bool bCache)
        {
            try
            {
                XmlNodeList names = node.SelectNodes("attributeNames/attributeNames");
                XmlNodeList values = node.SelectNodes("attributeValues/attributeValues");
                // The lists are matched by index, so lists of unequal length cannot be paired and
                // the node is rejected.
                if (names.Count != values.Count)
                    return null;

                string strTemplateIndustryName = null;
                string strTemplateTypeName = null;
                string strLabel = null;
                string strLabelDefault = null;
                string customXmlMetadata = null;
                string strAssetType = null;
                // File version used when the node has no file_version attribute. A value that is
                // not an integer throws and rejects the node.
                int nFileVersion = 1600;

                // Attribute name for the current language; a Language of "DE" looks for
                // "label_de". The English label is kept separately as a fallback.
                string strLabelLanguageAttribute = "label_" + Language.ToLower();
                int nEntitlement = 0;
                for (int nIndex = 0; nIndex < names.Count; ++nIndex)
                {
                    if (names[nIndex].InnerText == strLabelLanguageAttribute)
                    {
                        strLabel = values[nIndex].InnerText;
                    }
                    else if (names[nIndex].InnerText == "label_en")
                    {
                        strLabelDefault = values[nIndex].InnerText;
                    }
                    else if (names[nIndex].InnerText == "template_industry")
                    {
                        strTemplateIndustryName = values[nIndex].InnerText;
                    }
                    else if (names[nIndex].InnerText == "template_type")
                    {
                        strTemplateTypeName = values[nIndex].InnerText;
                    }
                    else if (names[nIndex].InnerText == "custom_metadata_xml")
                    {
                        customXmlMetadata = values[nIndex].InnerText;
                    }
                    else if (names[nIndex].InnerText == "file_version")
                    {
                        nFileVersion = System.Convert.ToInt32(values[nIndex].InnerText);
                    }
                    else if (names[nIndex].InnerText == "entitlement")
                    {
                        // Entitlement stays 0 for any value other than "premium" and becomes 1 for
                        // "premium", matching the badge indexes.
                        if (values[nIndex].InnerText == "premium")
                        {
                            nEntitlement = 1;
                        }
                    }
                    else if (names[nIndex].InnerText == "asset_type")
                    {
                        strAssetType = values[nIndex].InnerText;
                    }
                }
                // An empty or missing label in the current language falls back to the English one,
                // which may itself be null.
                if (strLabel == null || strLabel == "")
                {
                    strLabel = strLabelDefault;
                }

                // These child elements must exist; a missing one throws and the catch returns null
                // for the node.
                string strThumbnailURL = node.SelectSingleNode("thumbnailURL").InnerText;
                string strFileName = node.SelectSingleNode("fileName").InnerText;
                string strAssetId = node.SelectSingleNode("assetId").InnerText;
                string strAssetURL = node.SelectSingleNode("assetURL").InnerText;

                string strEntitled = node.SelectSingleNode("entitled").InnerText; 
                // An "entitled" value of "false" sets this flag; any other value, including
                // "true", leaves it false.
                bool ownDownloadNow = strEntitled == "false";

                String PageDimension = "";
                String PageSizeName = "";
                String PageOrientation = "";
                String TemplateNumPages = "";
                String TemplateSided = "";
                String TemplateFolds = "";
                String TemplatePageWidth = "";
                String TemplatePageHeight = "";
                // The custom metadata is a separate XML document, and all eight elements read from
                // it must be present, or the whole node is rejected.
                if (customXmlMetadata != null && customXmlMetadata != "")
                {
                    XmlDocument metadata = new XmlDocument();
                    metadata.LoadXml(customXmlMetadata);
                    PageDimension = metadata.SelectSingleNode("metadata/PageDimensions").InnerText;
                    PageSizeName = metadata.SelectSingleNode("metadata/PageSizeName").InnerText;
                    PageOrientation = metadata.SelectSingleNode("metadata/PageOrientation").InnerText;
                    TemplateNumPages = metadata.SelectSingleNode("metadata/NumPages").InnerText;
                    TemplateSided = metadata.SelectSingleNode("metadata/Sided").InnerText;
                    TemplateFolds = metadata.SelectSingleNode("metadata/Folds").InnerText;
                    TemplatePageWidth = metadata.SelectSingleNode("metadata/PageWidth").InnerText;
                    TemplatePageHeight = metadata.SelectSingleNode("metadata/PageHeight").InnerText;
                }
                
                int nHasURLParam = strAssetURL.IndexOf('?');
                // The query is stripped so the stored URL, and the cache key built from it, stay
                // the same across differing query strings.
                strAssetURL = (nHasURLParam > -1) ? strAssetURL.Remove(nHasURLParam) : strAssetURL;

                // Uses the local cached copy when it is already on disk; otherwise the remote URL
                // is kept and a background download is started for next time.
                string cachedThumbnailURL = GetCachedThumbnailURL(strThumbnailURL);
                if (cachedThumbnailURL != null)
                {
                    strThumbnailURL = cachedThumbnailURL;
                }

                // Items with "entitled" false first get the not-required text. Image lists,
                // templates and fonts are then overwritten: with "entitled" false they get the
                // can't-install text, otherwise the install-required text. Any other item with
                // "entitled" true has no details text.
                string strDetailsText = ownDownloadNow ? Resources.ContentDescriptionInstallationNotRequired : null;

                bool bIsOnlineDownload = strAssetType == "imagelist" || strAssetType == "template" || strAssetType == "font";
                if (bIsOnlineDownload)
                {
                    if (ownDownloadNow)
                    {
                        strDetailsText = Resources.ContentDescriptionInstallationRequiredButCant;
                    }
                    else
                    {
                        strDetailsText = Resources.ContentDescriptionInstallationRequired;
                    }
                }
                
                WebItemViewModel webItem = new WebItemViewModel(this, strLabel, strDetailsText, strAssetURL, strThumbnailURL, strThumbnailURL, null, ownDownloadNow, nEntitlement, strFileName);
                
                if (bCache)
                {
                    // User likely looked at this file in a certain Online category, so cache the details now
                    CachedMetaData metaData = null;
                    // The first entry for a URI wins; a repeat of the same item leaves the stored
                    // metadata as it is.
                    lock (m_FileToMetadata)
                    {
                        if (!m_FileToMetadata.TryGetValue(webItem.URI, out metaData))
                        {
                            metaData = new CachedMetaData(strLabel, strTemplateTypeName, strTemplateIndustryName, PageDimension,
                                PageSizeName, PageOrientation, TemplateNumPages, TemplateSided, TemplateFolds, TemplatePageWidth, TemplatePageHeight, nFileVersion);
                            m_FileToMetadata.Add(webItem.URI, metaData);
                        }
                    }

                    // Industry is cached before template type, so a name used for both is listed
                    // only among industries, since the dictionary entry then already exists.
                    CacheCategory(strTemplateIndustryName, webItem, false);
                    CacheCategory(strTemplateTypeName, webItem, true);
                }

                return webItem;
            }
            catch (Exception)
            {
            }
    
            return null;
        }

        /// <summary>
        /// Adds the item to its category's list, creating the list on first use and recording the
        /// new name among template types or industries as bTemplateType says.
        /// </summary>
        private void CacheCategory(string categoryName, WebItemViewModel item, bool bTemplateType)
        {
            SearchList<ISearchResultViewModel> itemList = null;
            // The dictionary, the name lists and each item list are locked on themselves while
            // they change, and their readers lock them the same way.
            lock (m_CategoryDictionary)
            {
                if (!m_CategoryDictionary.TryGetValue(categoryName, out itemList))
                {
                    itemList = new SearchList<ISearchResultViewModel>();
                    m_CategoryDictionary.Add(categoryName, itemList);
                    if (bTemplateType)
                    {
                        lock (m_TemplateTypes)
                        {
                            if (!m_TemplateTypes.Contains(categoryName))
                            {
                                m_TemplateTypes.Add(categoryName);
                            }
                        }
                    }
                    else
                    {
                        lock (m_TemplateIndustries)
                        {
                            if (!m_TemplateIndustries.Contains(categoryName))
                            {
                                m_TemplateIndustries.Add(categoryName);
                            }
                        }
                    }
                }
            }
            // The list is locked on its own after the dictionary lock is released, so adding an
            // item does not block lookups of other categories.
            lock (itemList)
            {
                itemList.Add(item);
            }
        }

        public ISearchFolder GetFolder(string path)
        {
            // The root folder gets no cached thumbnail; the path comparison ignores case. Any
            // other path is treated as a thumbnail URL to look up.
            string cachedThumbnailURL = (RootFolder != null && String.Compare(path, RootFolder.Path, true) != 0)
                                            ? GetCachedThumbnailURL(path) : null; 
            return new OnlineFolder(this, null, null, path, null, cachedThumbnailURL, null);
        }

        /// <summary>
        /// Returns the local file path of a cached thumbnail, or null when the URL is empty, cannot
        /// be mapped inside the cache, or has not been downloaded yet. A miss starts a download,
        /// and callers are expected to ask again later.
        /// </summary>
        public string GetCachedThumbnailURL(string thumbnailURL)
        {
            if (thumbnailURL == null || thumbnailURL.Length <= 0)
                return null;

            // We need to set up a procedural scheme of caching online thumbnails.  Check to see if we have a cached file from an earlier, and
            // if not, then spawn off a background process to start pulling the thumbnail and putting it in our cache.  We return null for now
            // and rely on our consumers to call us again when we notify that our collection has changed.
            int nHasURLParam = thumbnailURL.IndexOf('?');
            string cachedThumbnailName = (nHasURLParam > -1) ? thumbnailURL.Remove(nHasURLParam) : thumbnailURL;

            // Thumbnails may come from different domains, so the scheme is removed before caching.
            cachedThumbnailName = cachedThumbnailName.Replace("http://", "");
            cachedThumbnailName = GetPathInsideThumbnailCache(cachedThumbnailName);
            if (cachedThumbnailName == null)
            {
                return null;
            }
            if (File.Exists(cachedThumbnailName))
            {
                return cachedThumbnailName;
            }

            // Each miss starts its own thread, so repeated lookups of the same thumbnail before it
            // lands can start several downloads; the thread checks again whether the file exists.
            new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(DownloadThumbnailToThumbnailCache)) { IsBackground = true }.Start(new ThumbnailCacheData(thumbnailURL, cachedThumbnailName));
            return null;
        }

        /// <summary>
        /// Resolves a relative name against the cache folder and accepts it only if the full path
        /// still lies inside it, so names holding ".." segments that climb out come back null.
        /// </summary>
        private string GetPathInsideThumbnailCache(string relativeName)
        {
            try
            {
                // The trailing separator makes the prefix test match whole folder names, so a
                // sibling such as "Connect.ThumbnailCacheX" does not pass.
                string cacheRoot = Path.GetFullPath(ThumbnailCacheFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(cacheRoot, relativeName));
                return fullPath.StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
            }
            catch (Exception)
            {
                // Names that cannot form a valid path, such as ones with illegal characters, are
                // rejected instead of raising.
                return null;
            }
        }

        /// <summary>
        /// Runs on its own thread. It creates the cache subfolder if needed and writes the
        /// thumbnail to its cache path; any failure is swallowed, and the next lookup tries again.
        /// </summary>
        private static void DownloadThumbnailToThumbnailCache(object param)
        {
            try
            {
                ThumbnailCacheData cacheData = (ThumbnailCacheData)param;
                if (!File.Exists(cacheData.m_DestURL))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cacheData.m_DestURL));
                    WebClient client = new WebClient();
                    client.DownloadFile(cacheData.m_SrcURL, cacheData.m_DestURL);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Carries the remote thumbnail URL and its local cache path to the download thread as a single
    /// parameter.
    /// </summary>
    struct ThumbnailCacheData
    {
        public ThumbnailCacheData(String srcURL, String destURL)
        {
            m_SrcURL = srcURL; 
            m_DestURL = destURL; 
        }
        public String m_SrcURL;
        public String m_DestURL;
    }

}
