/*
 * Serves template searches by combining a local provider with an optional online content provider,
 * both read from SearchProviders.Instance on each access. The constructor keeps the local lists of
 * template types and industries and, when the online provider exists, creates an online search and
 * listens for its property changes. Whenever the online provider is available, at construction on
 * a background thread or later on an IsAvailable change, ReadOnlineCategories merges its names
 * into the kept lists without duplicates. Cached metadata is looked up online first and locally
 * second; many other provider members return fixed values.
 */
using System;
using System.Collections.Generic;
using Cyrofen.Utilities;
using System.ComponentModel;
using Providers;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Providers
{
    /// <summary>
    /// A marker attribute that carries no data.
    /// </summary>
    public class SearchProviderAttribute : Attribute
    {
        public SearchProviderAttribute() { }
    }

    public class TemplateProvider : PropertyChangeNotifier, ITemplateProvider
    {
        public TemplateProvider()
        {
            // The local provider is used without a null check; only the online one may be absent.
            LocalSearch = LocalProvider.NewTemplateSearch(null);

            // These fields hold the list objects these calls return, and ReadOnlineCategories
            // later adds online names to them.
            m_TemplateIndustries = LocalProvider.GetTemplateIndustries();
            m_TemplateTypes = LocalProvider.GetTemplateTypes();

            if (CyrofenContentProvider != null)
            {
                // Listening for property changes covers a provider that becomes available only
                // after construction.
                OnlineSearch = CyrofenContentProvider.NewTemplateSearch(null);
                ((PropertyChangeNotifier)CyrofenContentProvider).PropertyChanged += new PropertyChangedEventHandler(OnContentProviderPropertyChanged);

                if (CyrofenContentProvider.IsAvailable)
                {
                    // A provider that is already available is read on a background thread so the
                    // constructor does not wait; being a background thread, it does not keep the
                    // process alive.
                    Thread thread = new Thread(ReadOnlineCategories);
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
        }

        #region Provider settings
        //***********************************************************
        //  Provider settings
        //***********************************************************
        private string m_Language;
        private int m_DisplayContentIndex;
        private List<string> m_TemplateTypes = null;
        private List<string> m_TemplateIndustries = null;

        public string Title { get { return null; } }
        public string FeatureID { get { return "TemplateSearch"; } }
        
        /// <summary>
        /// A new Guid with the same fixed value on each read, so comparisons by value hold.
        /// </summary>
        public Guid Guid { get { return new Guid("29583fb0-d435-485a-857b-0f1138ddce6c"); } }

        public override string ToString()
        {
            // Title is always null here, so this returns null.
            return Title;
        }

        public string Language
        {
            get { return m_Language; }
            set { m_Language = value; }
        }

        public bool IsCheckingAvailability { get { return false; } }
        /// <summary>
        /// The setter discards the value, as does the one on IsAvailable.
        /// </summary>
        public bool IsAlwaysVisible { get { return false; } set { } }
        public bool IsRegisterable { get { return false; } }
        public bool IsLibrary { get { return true; } }

        public Uri Icon { get { return new Uri("pack://application:,,,/SearchOnline;component/CyrofenIcon.png", UriKind.Absolute); } }
        public Uri Logo { get { return new Uri("pack://application:,,,/SearchOnline;component/cyrofen.png", UriKind.Absolute); } }
        public string LandingPageTitle { get { return null; } }
        public string LandingPageShortText { get { return null; } }
        public string LandingPageLongText { get { return null; } }
        public string LandingPageUnavailableTooltip { get { return null; } }
        public string TradeMarkSymbol { get { return ""; } }
        public string WebSite { get { return "www.cyrofen.com"; } }
        public string TermsOfUse { get { return "www.cyrofen.com"; } }
        public string SpecialOffers { get { return null; } }
        public string[] SupportedLanguages { get { return null; } }
        public string[] SupportedDisplayOptions { get { return null; } }
        public int DisplayContentIndex { get { return m_DisplayContentIndex; } set { m_DisplayContentIndex = value; } }

        public bool SupportsSignIn { get { return false; } }

        #endregion Provider settings

        #region Methods

        public ISearchFolder RootFolder { get; set; }
        public ISearchFolder GetFolder(string path)
        {
            return null;
        }

        public bool InitializeRootPath(string path)
        {
            return true;
        }

        public object Badge(int badgeIndex)
        {
            return null;
        }
        
        public bool RejectDownloadRequestAndWarn(AssetType assetType, bool bAutoWarn = true)
        {
            return false;
        }

        public string GetLocalPath(ISearchResultViewModel item, bool bQuery)
        {
            // Returns the item's own target path; bQuery makes no difference.
            return item.TargetPath;
        }

        public bool GetLocalPaths(SearchList<ISearchResultViewModel> items)
        {
            return true;
        }

        public int FileFormatVersionSupported { get; set; }

        #endregion Methods

        #region ContentProviders
        /// <summary>
        /// Both are read from the SearchProviders singleton and cast on every access; the online
        /// one may be null and is checked in the constructor, GetCachedMetaData and
        /// ReadOnlineCategories.
        /// </summary>
        public ITemplateProvider CyrofenContentProvider { get { return (ITemplateProvider)SearchProviders.Instance.CyrofenContentSearchProvider; } }
        public ITemplateProvider LocalProvider { get { return (ITemplateProvider)SearchProviders.Instance.LocalSearchProvider; } }
        #endregion ContentProviders

        #region OnlineSearch
        public ITemplateSearch OnlineSearch { get; set; }
        public ITemplateSearch LocalSearch { get; set; }
        #endregion OnlineSearch

        #region LocalSearch
        public bool IsAvailable { get { return LocalProvider.IsAvailable;} set { } }
        public ISearch NewSearch(ISearchFolder searchScope, bool bRecursive,
            List<string> includeFilterList,
            List<string> includeIfNotTheseFilterList,
            bool bIncludeFolders, int nNumResultsToGet)
        {
            // Each call builds a new TemplateSearch bound to this provider.
            return new TemplateSearch(this, searchScope, bRecursive, includeFilterList,
                includeIfNotTheseFilterList, bIncludeFolders);
        }

        public ITemplateSearch NewTemplateSearch(ISearchFolder searchScope)
        {
            return new TemplateSearch(this, null);
        }

        public List<string> GetTemplateTypes()
        {
            // Returns the kept list itself, so names merged later appear in it.
            return m_TemplateTypes;
        }

        public List<string> GetTemplateIndustries()
        {
            return m_TemplateIndustries;
        }
        #endregion LocalSearch

        #region CachedMetadata
        public CachedMetaData GetCachedMetaData(string filePath)
        {
            CachedMetaData metaData = CyrofenContentProvider == null ? null : CyrofenContentProvider.GetCachedMetaData(filePath);
            if (metaData == null && !filePath.StartsWith("http://"))
            {
                metaData = LocalProvider.GetCachedMetaData(filePath);
            }
            return metaData;
        }
        #endregion CachedMetadata

        #region CategoryCache
        /// <summary>
        /// No category cache: the dictionary is null and progress reports 100, meaning complete.
        /// </summary>
        public Dictionary<string, SearchList<ISearchResultViewModel>> CategoryDictionary {get{return null;}}
        public double CategoryCacheProgress { get { return 100.0; } }    
        #endregion CategoryCache

        public void OnContentProviderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts to any IsAvailable change; when the provider has become unavailable,
            // ReadOnlineCategories does nothing. It runs on the thread that raised the event.
            if (e.PropertyName == "IsAvailable")
            {
                ReadOnlineCategories();
            }
        }

        public void ReadOnlineCategories()
        {
            if (CyrofenContentProvider != null && CyrofenContentProvider.IsAvailable)
            {
                List<string> Industries = CyrofenContentProvider.GetTemplateIndustries();
                List<string> Types = CyrofenContentProvider.GetTemplateTypes();

                // Availability is checked again after the fetch, and nothing is merged unless both
                // online lists have entries, so a partial answer changes neither list.
                if (CyrofenContentProvider.IsAvailable && Types.Count > 0 && Industries.Count > 0)
                {
                    // Every list is locked on itself while it is read or changed, as the providers
                    // that fill them lock them, so two merges never add the same name twice.
                    lock (Types)
                    lock (m_TemplateTypes)
                    {
                        foreach (string templateType in Types)
                        {
                            // Names are compared with ==, which is ordinal and case-sensitive, so
                            // "Retail" and "retail" are both kept; new names are appended in
                            // online order after the existing ones.
                            if (m_TemplateTypes.FindIndex(val => templateType == val) == -1)
                            {
                                m_TemplateTypes.Add(templateType);
                            }
                        }
                    }

                    lock (Industries)
                    lock (m_TemplateIndustries)
                    {
                        // The same merge for industries, under its own pair of locks.
                        foreach (string templateIndustry in Industries)
                        {
                            if (m_TemplateIndustries.FindIndex(val => templateIndustry == val) == -1)
                            {
                                m_TemplateIndustries.Add(templateIndustry);
                            }
                        }
                    }
                }
            }
        }
    }
}
