using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;

using static Cyrofen.Utilities.FileUtils;
using Providers;

namespace SearchOnline
{
  /// <summary>
  /// Template provider over the installed content library; the database is created once here and
  /// only its ContentRoot is swapped by InitializeRootPath.
  /// </summary>
  [SearchProvider]
  public class NetworkProvider : Cyrofen.Utilities.PropertyChangeNotifier, ITemplateProvider
  {
    #region Data Members

    private BitmapImage m_OnlineBadge = null;
    private string m_Language;
    private int m_DisplayContentIndex = 0;
    private ISearchFolder m_RootFolder;
    private NetworkContentDatabase m_Database;
    private bool? m_IsAvailable = null;
    private int m_FileFormatVersionSupported;
    private List<string> m_TemplateTypes = null;
    private List<string> m_TemplateIndustries = null;
    private Dictionary<string, CachedMetaData> m_FileToMetadata = null;
    private Dictionary<string, SearchList<ISearchResultViewModel>> m_CategoryDictionary = null;
    private volatile bool m_bReadMetaData = false;
    private double m_CategoryCacheProgress;

    #endregion

    #region Constructor

    public NetworkProvider()
      : base()
    {
      m_Database = new NetworkContentDatabase();

      CategoryCacheProgress = 0;

      // for simplicity, try to replicate the root folder title as the Cyrofen Content title.
      // this way, the Recent Files will match the virtual folder and entries that have been
      // selected from Cyrofen Content before for stuff that has been moved will bring up the right folder.
      string strPath = (string)MediaKeys.KeyMap["Cyrofen Content"];
      if (strPath != null)
      {
        // this is not just an initialize ... it will move your content somewhere else if the
        // old location is gone and just hide the previous content
        InitializeRootPath(strPath);
      }
      else // BACKWARD COMPATIBILITY: no key then we need to write one out ... it must be the default location
      {
        // With no stored key the localized Title is used as the content root path.
        InitializeRootPath(this.Title);
      }
    }
    
    #endregion

    /// <summary>
    /// Start, or restart, the database search
    /// </summary>
    public bool InitializeRootPath(string path)
    {
      // if null then they are using the default location so don't move if the private help
      // file actually points to a different location.  Just give up.
      if (path == null || path == "")
      {
        // An empty path leaves the current root and folder model untouched and reports failure.
        return false;
      }

      // Case-insensitive compare, so a path differing only in case counts as the same root and
      // nothing is rebuilt.
      if (String.Compare(m_Database.ContentRoot, path, true) == 0)
      {
        return true; // no need to reset anything on a second InitializeRootPath with the same path.
      }

      // This is only the location on disk of the sqlite database
      m_Database.DatabaseLocation = null;

      // This is the folder on disk containing content folders.  The sqlite database
      // file is found in LibraryPath.
      m_Database.ContentRoot = path;

      // what was cached from the old root is read again from the new one
      lock (this)
      {
        m_bReadMetaData = false;
        m_TemplateTypes = null;
        m_TemplateIndustries = null;
        m_CategoryDictionary = null;
        m_FileToMetadata = null;
      }

      // model changed
      RootFolder = new NetworkRootFolder(this, m_Database);
      // The cached availability is replaced by the new database's answer, so the IsAvailable
      // getter starts no background check for this root.
      m_IsAvailable = m_Database.IsAvailable;
      NotifyPropertyChanged("IsAvailable");
      return true;
    }

    #region IProvider members
    public string Title
    {
      get { return string.Format(Resources.RootFolderName, "Cyrofen"); }
    }

    public string FeatureID
    {
      get { return "CyrofenContent"; }
    }

    public Guid Guid
    {
      get { return new Guid("964c5adf-6062-4225-ab93-0b883a5543e2"); }
    }

    public override string ToString()
    {
      return this.Title;
    }

    public string Language
    {
      get { return m_Language; }
      set { m_Language = value; }
    }

    public bool IsCheckingAvailability
    {
      get { return false; }
    }

    public bool IsAlwaysVisible
    {
      get { return true; }
      set { }
    }

    public bool IsRegisterable
    {
      get { return false; }
    }

    public bool IsLibrary
    {
      get { return true; }
    }

    public Uri Icon
    {
      get
      {
        return new System.Uri("pack://application:,,,/SearchOnline;component/CyrofenIcon.png",
                              System.UriKind.Absolute);
      }
    }

    public Uri Logo
    {
      get
      {
        return new System.Uri("pack://application:,,,/SearchOnline;component/cyrofen.png",
                              System.UriKind.Absolute);
      }
    }

    public string LandingPageTitle
    {
      get 
      { 
        return Title;
      }
    }

    public string LandingPageShortText
    {
      get { return string.Format(Resources.LandingPageShortText, LandingPageTitle); }
    }

    public string LandingPageLongText
    {
      get { return string.Format(Resources.CyrofenInstalledLandingPageLongText, LandingPageTitle); }
    }

    public string LandingPageUnavailableTooltip
    {
      get { return string.Format(Resources.LandingPageUnavailableTooltip, LandingPageTitle); }
    }

    public string TradeMarkSymbol
    {
      get { return ""; }
    }

    public string WebSite
    {
      get { return "http://apps.cyrofen.com/redirect?_redirect=command&function=fotolia&subfunction=splash&app=corelconnect&lang=" + Language; }
    }

    public string TermsOfUse
    {
      get { return @"http://apps.cyrofen.com/redirect?_redirect=command&function=fotolia&subfunction=tou&app=corelconnect&lang=" + Language; }
    }

    public string SpecialOffers
    {
      get { return null; }
    }

    public string[] SupportedLanguages
    {
      get { return null; }
    }

    public string[] SupportedDisplayOptions
    {
      get { return null; }
    }

    public int DisplayContentIndex
    {
      get { return m_DisplayContentIndex; }
      set { m_DisplayContentIndex = value; }
    }

    public bool SupportsSignIn
    {
      get { return false; }
    }

    public ISearchFolder RootFolder
    {
      get { return m_RootFolder; }
      set { m_RootFolder = value; }
    }

    public NetworkContentDatabase Database
    {
      get { return m_Database; }
      private set { m_Database = value; }
    }
    public bool RejectDownloadRequestAndWarn(AssetType assetType, bool bAutoWarn = true)
    {
      return false;
    }

    public string GetLocalPath(ISearchResultViewModel item, bool bQuery)
    {
      return item.TargetPath;
    }

    public bool GetLocalPaths(SearchList<ISearchResultViewModel> items)
    {
      return true;
    }

    public int FileFormatVersionSupported
    {
      get { return m_FileFormatVersionSupported; }
      set { m_FileFormatVersionSupported = value; }
    }
    public object Badge(int badgeIndex)
    {
      if (m_OnlineBadge == null)
      {
        m_OnlineBadge = new BitmapImage(new Uri(  @"pack://application:,,,/SearchOnline;component/cyrofen-content-badge.png",
                                                  UriKind.Absolute));
        // A frozen image can be handed to other threads; the single instance is shared for every
        // badge index.
        m_OnlineBadge.Freeze();  // so the UI thread doesn't own this object
      }
      return m_OnlineBadge;
    }
    #endregion
    #region IAvailabilityChecker

    // work with MediaConnectedModel to know when, or how to check if the content exists or not
    public bool IsAvailable
    {
      get
      {
        // The first read starts a background check and reports false until it completes; the false
        // stored here also stops later reads from starting a second thread.
        if (!m_IsAvailable.HasValue)
        {
          Thread theThread = new Thread(new ParameterizedThreadStart(CheckAvailability));
          theThread.IsBackground = true;
          // remember that we are in the middle of checking now, before the check can answer
          m_IsAvailable = false;
          theThread.Start(this);
        }
        return (bool)m_IsAvailable;
      }
      set 
      { 
        m_IsAvailable = value;
        NotifyPropertyChanged("IsAvailable");
      }
    }

    // static data member for threaded function
    public static void CheckAvailability(object param)
    {
      NetworkProvider theNetworkProvider = (NetworkProvider)param;
      // Runs on the background thread; the setter raises IsAvailable, and RootFolder is raised so
      // views reload the folder tree.
      theNetworkProvider.IsAvailable = theNetworkProvider.Database.IsAvailable;
      theNetworkProvider.NotifyPropertyChanged("RootFolder");
    }

    #endregion

    #region ITemplateProvider Members

    public ISearch NewSearch(ISearchFolder searchScope, bool bRecursive, List<string> includeFilterList, List<string> includeIfNotTheseFilterList, bool bIncludeFolders, int nNumResultsToGet)
    {
      // nNumResultsToGet is not passed on; the search buffers its own batches.
      return new NetworkSearch(this, searchScope, bRecursive,
                                           includeFilterList, includeIfNotTheseFilterList, bIncludeFolders);
    }

    public ITemplateSearch NewTemplateSearch(ISearchFolder searchScope)
    {
      // this version always returns only templates and templates are not in folders
      return new NetworkSearch(this, searchScope);
    }

    public List<string> GetTemplateTypes()
    {
      // The lists and dictionaries are handed out only once ReadMetaData has finished them, so
      // no caller sees a list that another thread is still filling.
      if (m_bReadMetaData)
      {
        return m_TemplateTypes;
      }

      // this might be the thing that does the search the first time it's accessed
      lock (this)
      {
        ReadMetaData();
      }

      return m_TemplateTypes;
    }

    public List<string> GetTemplateIndustries()
    {
      if (m_bReadMetaData)
      {
        return m_TemplateIndustries;
      }

      // this might be the thing that does the search the first time it's accessed
      lock (this)
      {
        ReadMetaData();
      }

      return m_TemplateIndustries;
    }

    public CachedMetaData GetCachedMetaData(string filePath)
    {
      // While availability is unknown or false this returns null rather than opening the database.
      if (!IsAvailable)
      {
        return null;
      }

      if (!m_bReadMetaData)
      {
        // this might be the thing that does the search the first time it's accessed
        lock (this)
        {
          ReadMetaData();
        }
      }

      CachedMetaData metaData = null;

      // we map based on file name
      string strFileName = Path.GetFileName(filePath);
      m_FileToMetadata.TryGetValue(strFileName, out metaData);

      // this is being re-ordered so we only have to maintain one metadata source ... .gcc
      return metaData;
    }

    public Dictionary<string, SearchList<ISearchResultViewModel>> CategoryDictionary
    {
      get
      {
        if (m_bReadMetaData)
        {
          return m_CategoryDictionary;
        }

        // this might be the thing that does the search the first time it's accessed
        lock (this)
        {
          ReadMetaData();
        }

        return m_CategoryDictionary;
      }
    }

    public double CategoryCacheProgress
    {
      get { return m_CategoryCacheProgress; }
      set { m_CategoryCacheProgress = value; }
    }

    void ReadMetaData()
    {
      // The flag is set only after both categories finish, so an exception midway leaves it false
      // and the next call rebuilds everything from empty.
      if (m_bReadMetaData) return;

      m_TemplateTypes = new List<string>();
      m_TemplateIndustries = new List<string>();
      m_CategoryDictionary = new Dictionary<string, SearchList<ISearchResultViewModel>>();
      m_FileToMetadata = new Dictionary<string, CachedMetaData>();

      // read everything this time
      ReadMetaData(NetworkContentDatabase.TemplateCategory.Type);
      // Progress is coarse: 50 after the type pass, 100 after the industry pass.
      CategoryCacheProgress = 50;
      ReadMetaData(NetworkContentDatabase.TemplateCategory.Industry);
      CategoryCacheProgress = 100;

      m_bReadMetaData = true;
    }

    void ReadMetaData(NetworkContentDatabase.TemplateCategory category)
    {
      // Each row gives one file in one category; a file listed under several categories is added
      // to each category list but its metadata is read once.
      DbDataReader reader = Database.BeginTemplateCategorySearch(category);

      // saving these values would ultimately remove extra allocations
      string filePath = null;
      string categoryName = null;
      string title = null;

      while (Database.ReadNext(reader, m_Language, out filePath, out categoryName, out title))
      {
        // initial check on database integrity
        if (!File.Exists(filePath))
        {
          continue;
        }

        FileSystemItemViewModel newItem = new FileSystemItemViewModel(filePath, null, title);

        // add a new batch of results to our category model
        SearchList<ISearchResultViewModel> categoryList = null;
        if (!m_CategoryDictionary.TryGetValue(categoryName, out categoryList))
        {
          categoryList = new SearchList<ISearchResultViewModel>();
          m_CategoryDictionary.Add(categoryName, categoryList);
          // A category name enters the type or industry list only when first seen, so each list
          // has no duplicates, in database row order.
          if (category == NetworkContentDatabase.TemplateCategory.Type)
          {
            m_TemplateTypes.Add(categoryName);
          }
          else
          {
            m_TemplateIndustries.Add(categoryName);
          }
        }
        categoryList.Add(newItem);

        // and the mapping of the file to it's meta data we've worked so hard to find
        CachedMetaData metaData = null;
        string strFileName = Path.GetFileName(filePath);
        if (!m_FileToMetadata.TryGetValue(strFileName, out metaData))
        {
          // no old data found for this file, read it in ...now what are we going to do WITH this?
          CategorizeTemplate(filePath);
        }
      }
    }

    /// <summary>
    /// Any load or parse failure leaves the file with no cached metadata and is swallowed, so later
    /// lookups return null for it.
    /// </summary>
    private void CategorizeTemplate(string filePath)
    {
      try
      {
        MetaData metaData = new MetaData();
        if (!metaData.Load(filePath))
        {
          return; 
        }

        // hardcoding initial alert, type, industry and title attributes 
        string strTitle = metaData.GetAttribute("Title_" + Language, metaData.GetAttribute("Title", null));
        string strType = metaData.GetAttribute("Type", "notset");
        string strIndustry = metaData.GetAttribute("Industry", "notset");

        string strPageDimensions = metaData.GetAttribute("PageDimensions", "notset");
        string strPageSizeName = metaData.GetAttribute("PageSizeName", "notset");
        string strPageOrientation = metaData.GetAttribute("PageOrientation", "notset");
        string strNumPages = metaData.GetAttribute("NumPages", "notset");
        string strSided = metaData.GetAttribute("Sided", "notset");
        string strFolds = metaData.GetAttribute("Folds", "notset");
        string strPageWidth = metaData.GetAttribute("PageWidth", "notset");
        string strPageHeight = metaData.GetAttribute("PageHeight", "notset");
        // A missing CoreVersion converts to 0; a non-numeric one throws and the file is skipped.
        int nCoreVersion = System.Convert.ToInt32(metaData.GetAttribute("CoreVersion", null));

        // built a new metadata struct
        CachedMetaData cachedMetaData = new CachedMetaData(strTitle, strType, strIndustry,
                                         strPageDimensions, strPageSizeName, strPageOrientation, strNumPages, strSided, strFolds, strPageWidth, strPageHeight, nCoreVersion);

        // add a new batch of results to our category model, keyed by file name
        m_FileToMetadata.Add(Path.GetFileName(filePath), cachedMetaData);
      }
      catch (Exception)
      {
      }
    }

    public ISearchFolder GetFolder(string path)
    {
      // if we do not have a map of paths to our *root* folders, you'll have to return a 
      // "new" ISearchFolder derived class that has all it's properties re-set to represent
      // the folder ... for eulaController, it only calls PushContent(ISearchFolder folder)
      // with roots.
      return new FileSystemFolder(path) { Provider = Guid };
    }

    #endregion
  }
}
