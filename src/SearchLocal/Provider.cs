/*
 * Local file-system provider that exposes a fixed folder tree for browsing, picks an indexed
 * WDSSearch or a folder-walking SlowSearch for each search, and serves template categories and
 * per-file template metadata. RootFolder builds the top-level folders lazily and reports disc
 * changes, which LocalProvider relays as a RootFolder change. The indexed class is chosen only
 * when the Windows Search "SystemIndex" catalog can be reached and reports the scope as indexed.
 * The template types, industries and file-to-metadata cache are created together on first use
 * under a lock on the provider, seeded with a per-application category list, and grown as template
 * files are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Providers;
using Cyrofen.Utilities;
using Providers.Helpers;
using Microsoft.Search.Interop; 

namespace SearchLocal
{
    /// <summary>
    /// Untitled tree root with a null Path; it only supplies Subfolders and is read-only with no
    /// file drops.
    /// </summary>
    class RootFolder : Cyrofen.Utilities.PropertyChangeNotifier, ISearchFolder
    {
        SearchList<ISearchFolder> m_subFolders = null;
        private bool _AreChildrenLoaded;
        /// <summary>
        /// Raises DiscChanged when discs change; handling starts in the constructor and stays on
        /// for the life of the folder.
        /// </summary>
        private DiscFinder m_DiscFinder = new DiscFinder();

        public RootFolder()
        {
            m_DiscFinder.DiscChanged += new EventHandler<EventArgs>(OnDiscChanged);
            m_DiscFinder.BeginHandlingDiscEvents();
        }

        public string Title
        {
            get
            {
                return "";
            }
        }

        public string FullDisplayName
        {
            get
            {
                return Path;
            }
        }

        public string Path
        {
            get
            {
                return null;
            }
        }

        public object Icon
        {
            get
            {
                return null;
            }
        }

        public override string ToString()
        {
            return this.Title;
        }

        public bool HasChildren
        {
            get
            {
                return true;
            }
        }

        public bool LoadChildrenOnDemand
        {
            get
            {
                return false;
            }
        }

        public bool AreChildrenLoaded
        {
            get
            {
                return _AreChildrenLoaded;
            }
            private set
            {
                _AreChildrenLoaded = value;
            }
        }

        public bool CanAcceptFileDrops
        {
            get
            {
                return false;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        public ISearchFolder FindSubfolder(string path)
        {
            return null;
        }

        /// <summary>
        /// Built once on first read: Desktop, the user profile, the shared profile, then
        /// MyComputerFolder and NetworkFolder. OS major versions below 6 use ALLUSERSPROFILE and
        /// later ones use PUBLIC. If any step throws, the folders added so far are kept, the rest
        /// are left out, and AreChildrenLoaded is still set.
        /// </summary>
        public SearchList<ISearchFolder> Subfolders
        {
            get
            {
                if (null == m_subFolders)
                {
                    try
                    {
                        m_subFolders = new SearchList<ISearchFolder>();

                        m_subFolders.Add(new FileSystemFolder(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)));
                        m_subFolders.Add(new FileSystemFolder(Environment.GetEnvironmentVariable("USERPROFILE")));
                        if (Environment.OSVersion.Version.Major < 6)
                        {
                            m_subFolders.Add(new FileSystemFolder(Environment.GetEnvironmentVariable("ALLUSERSPROFILE")));
                        }
                        else
                        {
                            m_subFolders.Add(new FileSystemFolder(Environment.GetEnvironmentVariable("PUBLIC")));
                        }

                        m_subFolders.Add(new MyComputerFolder());
                        m_subFolders.Add(new NetworkFolder());
                    }
                    catch (Exception)
                    {
                        //Swallow exception
                    }

                    AreChildrenLoaded = true;
                }

                return m_subFolders;
            }
        }

        /// <summary>
        /// Only a list that is already built is refreshed, by reloading the MyComputerFolder
        /// children; the Subfolders notice is raised either way, and LocalProvider turns it into a
        /// RootFolder notice.
        /// </summary>
        void OnDiscChanged(object sender, EventArgs e)
        {
            if (null != m_subFolders)
            {
                foreach (FileSystemFolder subFolder in m_subFolders)
                {
                    if (subFolder is MyComputerFolder)
                    {
                        subFolder.RefreshSubFolders();
                    }
                }
                
            }
            NotifyPropertyChanged("Subfolders");
        }
    }

    public class LocalProvider : Cyrofen.Utilities.PropertyChangeNotifier, IWindowsDesktopSearch, ITemplateProvider, IProvider
    {
        RootFolder m_RootFolder = new RootFolder(); 

        #region Constructor/Destructor...

        public LocalProvider()
        {
            m_RootFolder.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnRootFolderChanged);
        }

        #endregion

        #region Properties...

        public string Title
        {
            get 
            {
                return "";
            }
        }

        public string FeatureID 
        {
            get { return null;}
        }

        public string LandingPageTitle
        {
            get { return null; }
        }

        public string LandingPageShortText
        {
            get { return null;}
        }

        public string LandingPageLongText
        {
            get { return null;}
        }

        public string LandingPageUnavailableTooltip
        {
            get { return null; }
        }

        public string TradeMarkSymbol
        {
            get
            {
                return "";
            }
        }

        public Uri Logo
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Fixed identity of the provider: a new Guid object on each read, always with the same
        /// value.
        /// </summary>
        public Guid Guid
        {
            get
            {
                return new Guid("e1a3fc58-c7f3-46f4-a8b2-2ea781f48aac");
            }
        }

        public override string ToString()
        {
            return this.Title;
        }

        public bool IsAvailable
        {
            get
            {
                return true;
            }

            set
            {
                
            }
        }

        public bool IsCheckingAvailability
        {
            get
            {
                return false;
            }
        }

        public bool IsAlwaysVisible
        {
            get
            {
                //Don't really care you can only remove plugins and they aren't
                //saved anyway
                return false;
            }

            set
            {
                //We don't officially have a setting for this
            }
        }

        public bool IsRegisterable
        {
            get
            {
                return false;
            }
        }

        public bool IsLibrary
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Suffix for the localized "Title_" attribute that CategorizeTemplate tries first.
        /// </summary>
        public string Language { get; set; }

        public object Badge(int badgeIndex)
        {
            return null;
        }

        public int FileFormatVersionSupported { get; set; }
        public bool RejectDownloadRequestAndWarn(AssetType assetType, bool bAutoWarn = true)
        {
            return false;
        }

        /// <summary>
        /// Local files need no download, so the item's TargetPath is returned unchanged.
        /// </summary>
        public string GetLocalPath(ISearchResultViewModel item, bool bQuery)
        {
            return item.TargetPath;
        }

        /// <summary>
        /// Local items have nothing to fetch, so this always succeeds.
        /// </summary>
        public bool GetLocalPaths(SearchList<ISearchResultViewModel> items)
        {
            return true;
        }

        public int DisplayContentIndex { get; set; }

        #endregion

        #region IProvider Members

        /// <summary>
        /// The root is fixed, so setting a root path is always refused.
        /// </summary>
        public bool InitializeRootPath(string path)
        {
            return false;
        }

        #endregion

        #region IProvider Members

        public ISearchFolder RootFolder
        {
            get
            {
                return m_RootFolder;
            }
        }

        void OnRootFolderChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged("RootFolder");
        }

        /// <summary>
        /// Picks the search class for a scope, first swapping a shortcut scope for a
        /// FileSystemFolder on its target. Network scopes and listings with bSearching false walk
        /// the folder with SlowSearch. An indexed scope gets WDSSearch, and anything else,
        /// including a catalog that can't be queried, falls back to SlowSearch.
        /// </summary>
        public ISearch NewSearch(ISearchFolder searchScope, bool bSearching, List<string> includeFilterList, List<string> includeIfNotTheseFilterList,
                                    bool bIncludeFolders, int nNumResultsToGet)
        {
            //first check if the scope is a shortcut so we can use WDS, it gives better results
            string shortCutTargetPath = FileUtils.GetShortCutTargetPath(searchScope.Path);
            if (null != shortCutTargetPath)
            {
                searchScope = GetFolder(shortCutTargetPath);
            }

            if (searchScope is NetworkFolder || bSearching == false)
            {
                //  In these cases we have to use non-indexed search
                return new SlowSearch(searchScope, bSearching, includeFilterList, includeIfNotTheseFilterList,
                                        bIncludeFolders, nNumResultsToGet);
            }
            else if (true == IsFolderIndexed(searchScope))
            {
                return new WDSSearch(searchScope, true, includeFilterList, includeIfNotTheseFilterList,
                                            bIncludeFolders, nNumResultsToGet);
            }

            //  If WDS is broken (WDS IsActive returns false) we'll also end up here
            return new SlowSearch(searchScope, bSearching, includeFilterList, includeIfNotTheseFilterList,
                                    bIncludeFolders, nNumResultsToGet);
        }

        /// <summary>
        /// Asks the "SystemIndex" crawl-scope manager whether the folder's path is included. A null
        /// folder or a MyComputerFolder counts as indexed, but only after the catalog and
        /// crawl-scope manager have been obtained, because those calls run first. Any exception
        /// makes the answer false.
        /// </summary>
        bool IsFolderIndexed(ISearchFolder folder)
        {
            try
            {
                CSearchManager manager = new CSearchManager();
                CSearchCatalogManager catalogManager = manager.GetCatalog("SystemIndex");
                CSearchCrawlScopeManager crawlScopeManager = catalogManager.GetCrawlScopeManager();

                //  The fonts folder is not treated as indexed, since its data is indexed separately
                if (folder == null || //we'll allow it if null because then it is root and really we just want the user pref stuff
                    folder is MyComputerFolder ||
                    (crawlScopeManager.IncludedInCrawlScope(folder.Path) != 0 && 
                    folder.Path != FontUtils.WindowsFontDir))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        #endregion

        #region IWindowsDesktopSearch Members

        /// <summary>
        /// Wraps the path in a FileSystemFolder without checking that it exists.
        /// </summary>
        public ISearchFolder GetFolder(string path)
	    {
            return new FileSystemFolder(path);
	    }

	    /// <summary>
	    /// True when a CSearchManager COM object can be created; any exception while creating it
	    /// reads as inactive.
	    /// </summary>
	    public bool IsActive
	    {
            get
	        {
                try
                {
                     CSearchManager manager = new CSearchManager();
                     if (manager != null)
                         return true;
                }
                catch (Exception)
                {
                }
                return false;
             }
	    }

	    /// <summary>
	    /// Opens the srchadmin.dll control panel applet through rundll32.
	    /// </summary>
	    public void Configure()
	    {
            System.Diagnostics.Process.Start("rundll32.exe", "shell32.dll,Control_RunDLL srchadmin.dll");
	    }       

	    /// <summary>
	    /// Hands a fixed redirect link, with appLangDir appended as its lang value, to the shell to
	    /// open.
	    /// </summary>
	    public void Download(string appLangDir)
	    {
            string url = @"http://apps.vendor.example/redirect?_redirect=command&app=cdgs&version=x5&function=msds&lang=" + appLangDir;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url));
	    }

        /// <summary>
        /// All three are created together by ReadMetaData under lock(this); the two lists are then
        /// handed out and grown by AddCategory.
        /// </summary>
        private List<string> m_TemplateTypes = null;
        private List<string> m_TemplateIndustries = null;
        private Dictionary<string, CachedMetaData> m_FileToMetadata = null;
        /// <summary>
        /// Loads the category lists on the first call. The list is returned after the lock is
        /// released, so callers hold the same list object that AddCategory keeps growing.
        /// </summary>
        public List<string> GetTemplateTypes()
        {
            lock (this)
            {
                if (null == m_TemplateTypes)
                {
                    ReadMetaData();
                }
            }
            return m_TemplateTypes;
        }

        public List<string> GetTemplateIndustries()
        {
            lock (this)
            {
                if (null == m_TemplateIndustries)
                {
                    ReadMetaData();
                }
            }
            return m_TemplateIndustries;
        }

        /// <summary>
        /// Returns the cached metadata for filePath and reads the file on a miss. A file whose
        /// metadata can't be loaded or parsed is not cached, so the call returns null and the file
        /// is read again on the next call.
        /// </summary>
        public CachedMetaData GetCachedMetaData(string filePath)
        {
            lock (this)
            {
                if (null == m_FileToMetadata)
                {
                    ReadMetaData();
                }
                CachedMetaData metadata = null;
                // The lookup and the categorizing below run inside the lock too, so calls from
                // more than one thread never change the dictionary at the same time.
                if (m_FileToMetadata.TryGetValue(filePath, out metadata))
                {
                    return metadata;
                }


                CategorizeTemplate(filePath);
                m_FileToMetadata.TryGetValue(filePath, out metadata); 
                return metadata;
            }
        }

        /// <summary>
        /// No category cache is kept: the dictionary is always null and the progress always reads
        /// 100.
        /// </summary>
        public Dictionary<string, SearchList<ISearchResultViewModel>> CategoryDictionary
        {
            get 
            {
                return null;
            }
        }

        public double CategoryCacheProgress 
        { 
            get 
            {
                return 100.0;
            } 
        }

        /// <summary>
        /// Guards ReadMetaData so the lists and the cache are built only once.
        /// </summary>
        private bool m_bReadMetaData = false;
        /// <summary>
        /// With a null scope the indexed check returns true whenever the catalog is reachable,
        /// which gives a WDSSearch with no scope. Otherwise SlowSearch walks the given scope or,
        /// for a null scope, the installed Templates folder plus Documents and Desktop.
        /// </summary>
        public ITemplateSearch NewTemplateSearch(ISearchFolder searchScope = null)
        {
            if (true == IsFolderIndexed(searchScope))
            {
                return new WDSSearch(searchScope);
            }

            //  Default scope is the installed template content plus browsable folders
            List<ISearchFolder> folders = new List<ISearchFolder>();
            if (searchScope != null)
            {
                folders.Add(searchScope);   
            }
            else
            {
                folders.Add(new FileSystemFolder(Path.Combine(AppBoxInfo.GetInstance().AppInstalledContentDir, "Templates")));
                // SpecialFolder.Personal is the user's Documents folder.
                folders.Add(new FileSystemFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal)));
                folders.Add(new FileSystemFolder(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)));
            }

            return new SlowSearch(folders);
        }

        //  Sets up the default template types and industries for the current application
        private void ReadMetaData()
        {
            if (m_bReadMetaData)
                return;

            m_TemplateTypes = new List<string>();
            m_TemplateIndustries = new List<string>();
            m_FileToMetadata = new Dictionary<string, CachedMetaData>();

            // The last part of the current language app folder names the application. Draw,
            // DrawHome and DrawEssentials, ignoring case, get the first category set, and any
            // other name gets the second.
            string homeApp = Path.GetFileName(AppBoxInfo.GetInstance().AppCurrentLangAppFolder);
            bool bDraw = string.Compare(homeApp, "Draw", true) == 0 || string.Compare(homeApp, "DrawHome", true) == 0
                         || string.Compare(homeApp, "DrawEssentials", true) == 0;

            if (bDraw)
            {
                // The second argument false adds a template type and true adds an industry.
                AddCategory("advertisement", false);
                AddCategory("brochure", false);
                AddCategory("business card", false);
                AddCategory("business stationery", false);
                AddCategory("catalog", false);
                AddCategory("certificate", false);
                AddCategory("flyer", false);
                AddCategory("letterhead", false);
                AddCategory("menu", false);
                AddCategory("newsletter", false);
                AddCategory("other promotional", false);
                AddCategory("postcard", false);
                AddCategory("poster", false);
                AddCategory("hospitality", true);
                AddCategory("retail", true);
                AddCategory("services", true);
                AddCategory("education", true);
                AddCategory("community", true);
                AddCategory("recreation", true);
            }
            else
            {
                AddCategory("general standards", false);
                AddCategory("iso", false);
                AddCategory("ansi", false);
                AddCategory("din", false);
                AddCategory("architectural", true);
                AddCategory("electrical", true);
                AddCategory("general", true);
                AddCategory("mechanical", true);
            }
                
            m_bReadMetaData = true;
        }

        /// <summary>
        /// Reads one template file's metadata, adds its type and industry to the category lists,
        /// and caches a CachedMetaData for the path. A missing attribute becomes "notset", so a
        /// file without Type adds "notset" as a type.
        /// </summary>
        void CategorizeTemplate(string filePath)
        {
            try
            {
                //Create and load the metadata file
                FileUtils.MetaData metaData = new FileUtils.MetaData();
                if (false == metaData.Load(filePath))
                    return;

                // The title falls back from "Title_" plus Language to "Title" and then to
                // "notset"; with Language null the first key is just "Title_".
                string title = metaData.GetAttribute("Title_" + Language, metaData.GetAttribute("Title", "notset"));
                string type = metaData.GetAttribute("Type", "notset");
                string industry = metaData.GetAttribute("Industry", "notset");
                string pageDimensions = metaData.GetAttribute("PageDimensions", "notset");
                string pageSize = metaData.GetAttribute("PageSizeName", "notset");
                string pageOrientation = metaData.GetAttribute("PageOrientation", "notset");
                string numPages = metaData.GetAttribute("NumPages", "notset");
                string sided = metaData.GetAttribute("Sided", "notset");
                string folds = metaData.GetAttribute("Folds", "notset");
                string pageWidth = metaData.GetAttribute("PageWidth", "notset");
                string pageHeight = metaData.GetAttribute("PageHeight", "notset");
                // A missing CoreVersion gives 0 because Convert.ToInt32 maps a null string to 0; a
                // non-numeric value throws, and then the file is not cached.
                int coreVersion = Convert.ToInt32(metaData.GetAttribute("CoreVersion", null));

                AddCategory(type, false);
                AddCategory(industry, true);

                CachedMetaData cachedMetaData = new CachedMetaData(title, type, industry, pageDimensions, pageSize, pageOrientation, numPages,
                                                                        sided, folds, pageWidth, pageHeight, coreVersion);
                // Callers hold the lock, so the path is not cached yet.
                m_FileToMetadata.Add(filePath, cachedMetaData);
            }
            catch (Exception)
            {
                //Don't care as most files won't have metadata
            }
        }

        /// <summary>
        /// Adds name to the industries when bIndustry is true and to the types otherwise, skipping
        /// exact duplicates because List.Contains compares strings case-sensitively.
        /// </summary>
        void AddCategory(string name, bool bIndustry)
        {
            // Each list is locked on itself, as its readers lock it, since the lists are handed
            // out and TemplateProvider merges online names into them.
            if (bIndustry)
            {
                lock (m_TemplateIndustries)
                {
                    if (false == m_TemplateIndustries.Contains(name))
                    {
                        m_TemplateIndustries.Add(name);
                    }
                }
            }
            else
            {
                lock (m_TemplateTypes)
                {
                    if (false == m_TemplateTypes.Contains(name))
                    {
                        m_TemplateTypes.Add(name);
                    }
                }
            }
        }
        #endregion
    }
} //NameSpace SearchLocal
