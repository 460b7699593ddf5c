/*
 * Holds the application's single set of search providers, loaded by reflection from DLLs in the
 * Searches folder beside this assembly. The constructor runs once through the static _Instance
 * field. It creates the local and web providers and scans every DLL for attributed library
 * providers. Initialize must then be called with the box settings to add the content online
 * provider, the content-disc list and the languages. ConstructSearchResult maps a result item back
 * to a view model by its provider's Guid.
 */
using System;
using Cyrofen.Utilities;
using System.Windows;
using System.Reflection;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Providers
{
    public sealed class SearchProviders : PropertyChangeNotifier
    {
        #region Properties

        public SearchList<IProvider> OnlineLibraryProviders
        {
            get; private set;
        }

        public SearchList<IProvider> ContentDiscProviders
        {
            get; private set;
        }
        /// <summary>
        /// Holds library providers that are not registerable until Initialize copies them into
        /// ContentDiscProviders.
        /// </summary>
        SearchList<IProvider> LegacyContentDiscProviders
        {
            get; set;
        }

        IProvider m_TemplateSearchProvider = null;
        /// <summary>
        /// Built on first read. Its language comes from AppBoxInfo.GetInstance(), not from the
        /// object passed to Initialize.
        /// </summary>
        public IProvider TemplateSearchProvider
        {
            get
            {
                if (m_TemplateSearchProvider == null)
                {
                    // We won't do its initialization in its constructor because we wish to reduce startup time.
                    InitializeTemplateSearchProvider();
                }
                return m_TemplateSearchProvider;
            }
        }

        public IProvider LocalSearchProvider
        {
            get; private set;
        }

        public IProvider WebSiteSearchProvider
        {
            get; private set;
        }

        public IProvider CyrofenContentSearchProvider
        {
            get; private set;
        }

        #endregion

        /// <summary>
        /// The local and web providers load without a try, so an exception from either DLL makes
        /// the type initializer fail, and reading Instance then throws TypeInitializationException.
        /// </summary>
        private SearchProviders()
        {
            OnlineLibraryProviders = new SearchList<IProvider>();
            ContentDiscProviders = new SearchList<IProvider>();
            LegacyContentDiscProviders = new SearchList<IProvider>();
            InitializeLocalSearchProvider();
            InitializeWebSiteSearchProvider();
            InitializeOnlineLibraryProviders();
        }
        /// <summary>
        /// Each call appends to ContentDiscProviders without clearing it. The content online
        /// provider is created only when the box allows internet and ContentOnline is true.
        /// </summary>
        public void Initialize(AppBoxInfo boxInfo, bool ContentOnline)
        {
            InitializeCyrofenContentSearchProvider(boxInfo.CanUseInternet && ContentOnline, boxInfo.AppLangDir);
            InitializeMediaCollection(boxInfo.Media, boxInfo.AppLangDir, ContentOnline);
            // LocalSearchProvider stays null where Searches holds no SearchLocal.dll.
            if (LocalSearchProvider != null)
            {
                LocalSearchProvider.Language = boxInfo.AppLangDir;
            }
            foreach (IProvider libraryProvider in OnlineLibraryProviders)
            {
                libraryProvider.Language = boxInfo.AppLangDir;
            }
        }

        /// <summary>
        /// Scans every DLL in Searches, including those also loaded by name, and keeps only
        /// exported types carrying SearchProviderAttribute whose instance reports IsLibrary.
        /// Registerable ones go to OnlineLibraryProviders, the rest to LegacyContentDiscProviders,
        /// and non-library providers are dropped.
        /// </summary>
        private void InitializeOnlineLibraryProviders()
        {
            List<IProvider> providers = new List<IProvider>();
            try
            {
                // Get Search subfolder
                string strSearches = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "Searches");
                if (Directory.Exists(strSearches))
                {
                    // Read Search Dlls
                    string[] rgstrDlls = Directory.GetFiles(strSearches, "*.dll");
                    foreach (string strDll in rgstrDlls)
                    {
                        // If loading a DLL fails, the DLL is skipped; if creating one of its types
                        // fails, only that type is.
                        try
                        {
                            // Load assembly
                            Assembly asm = Assembly.LoadFrom(strDll);
                            foreach (Type type in asm.GetExportedTypes())
                            {
                                // Search for the SearchProviderAttribute
                                if (type.GetCustomAttributes(
                                    typeof(SearchProviderAttribute), true).Length > 0)
                                {
                                    try
                                    {
                                        // Created by full type name from the same assembly; a type
                                        // without a public parameterless constructor throws here
                                        // and is skipped by the catch.
                                        IProvider providerInfo = CreateProvider(asm, type.FullName);
                                        if (providerInfo.IsLibrary)
                                        {
                                            if (providerInfo.IsRegisterable)
                                            {
                                                providers.Add(providerInfo);
                                            }
                                            else
                                            {
                                                LegacyContentDiscProviders.Add(providerInfo);
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Added in one call; listeners get an Add event per provider.
            OnlineLibraryProviders.AddRange(providers);
            // Raised even when nothing was found and the list stays empty.
            NotifyPropertyChanged("OnlineLibraryProviders");
        }

        /// <summary>
        /// Uses a fixed type name. If the DLL lacks that type, CreateInstance yields null and
        /// LocalSearchProvider stays null.
        /// </summary>
        private void InitializeLocalSearchProvider()
        {
            string strSearches = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "Searches");
            string strLocalDll = Path.Combine(strSearches, "SearchLocal.dll");

            if (!File.Exists(strLocalDll))
            {
                return;
            }

            Assembly asmLocal = Assembly.LoadFrom(strLocalDll);
            LocalSearchProvider = CreateProvider(asmLocal, "SearchLocal.LocalProvider");
        }
        private void InitializeWebSiteSearchProvider()
        {
            string strSearches = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "Searches");
            string strWebsiteDll = Path.Combine(strSearches, "SearchWeb.dll");

            if (!File.Exists(strWebsiteDll))
            {
                return;
            }

            Assembly asmWeb = Assembly.LoadFrom(strWebsiteDll);
            WebSiteSearchProvider = CreateProvider(asmWeb, "SearchWeb.WebSiteProvider");
        }

        /// <summary>
        /// The DLL is loaded whenever it exists, but the provider is created only when
        /// bCanUseInternet is true; otherwise the property keeps its current value.
        /// </summary>
        private void InitializeCyrofenContentSearchProvider(bool bCanUseInternet, string language)
        {
            string strSearches = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "Searches");
            string strCyrofenContentDll = Path.Combine(strSearches, "SearchOnline.dll");

            if (!File.Exists(strCyrofenContentDll))
            {
                return;
            }

            Assembly asmOnline = Assembly.LoadFrom(strCyrofenContentDll);
            if (bCanUseInternet)
            {
                CyrofenContentSearchProvider = CreateProvider(asmOnline, "SearchOnline.OnlineProvider");
            }
            else
            {
                return;
            }

            CyrofenContentSearchProvider.Language = language;
        }
        
        private void InitializeTemplateSearchProvider()
        {
            m_TemplateSearchProvider = new TemplateProvider();
            m_TemplateSearchProvider.Language = AppBoxInfo.GetInstance().AppLangDir;
        }

        /// <summary>
        /// Legacy providers come first in ContentDiscProviders and get the language even without a
        /// clipart DLL, since the early return follows them.
        /// </summary>
        private void InitializeMediaCollection(MediaCollection media, string language, bool ContentOnline)
        {
            string strSearches = Path.Combine(
                Path.GetDirectoryName(GetType().Assembly.Location), "Searches");

            foreach (IProvider legacyProvider in LegacyContentDiscProviders)
            {
                legacyProvider.Language = language;
            }
            ContentDiscProviders.AddRange(LegacyContentDiscProviders);

            // Clipart provider initialization
            string strClipartDll = Path.Combine(strSearches, "SearchClipart.dll");
            if (!File.Exists(strClipartDll))
            {
                return;
            }
            

            Assembly asmClipart = Assembly.LoadFrom(strClipartDll);

            // Marks the first clipart provider created, the only one that may be always visible.
            bool bShouldCreateClipartProvider = true;

            // Create a provider instance per available clipart library media
            foreach (Cyrofen.Utilities.Disc disc in media)
            {
                // A disc that names a database file missing from Searches gets no provider. A disc
                // with a null Database still gets one.
                if (disc.Database != null && !File.Exists(Path.Combine(strSearches, disc.Database)))
                {
                }
                else
                {
                    // With three usable discs and ContentOnline false, the providers get
                    // IsAlwaysVisible true, false and false; with ContentOnline true, all three
                    // get false.
                    IProvider searchProviderClipart = CreateProvider(asmClipart, "SearchClipart.ClipartProvider");
                    searchProviderClipart.Language = language;

                    // Real content available for this HD Collection provider type. Add it to our list
                    ContentDiscProviders.Add(searchProviderClipart);

                    // only set it visible if a provider is not present
                    searchProviderClipart.IsAlwaysVisible = bShouldCreateClipartProvider && !ContentOnline;
                    bShouldCreateClipartProvider = false; // only need one per config so do not need more

                    // If the created type does not implement this interface, InvalidCastException
                    // leaves Initialize with the provider already listed.
                    ICyrofenContentDiscProvider searchContentProviderClipart = (ICyrofenContentDiscProvider)searchProviderClipart;
                    searchContentProviderClipart.ContentDiscInfo = disc;
                }
            }
        }

        /// <summary>
        /// Casts the instance to IProvider and, when it raises property changes, subscribes
        /// ProviderPropertyChanged. A type the assembly lacks gives null.
        /// </summary>
        private IProvider CreateProvider(Assembly assembly, string providerName)
        {
            IProvider searchProvider = (IProvider)assembly.CreateInstance(providerName);
            if (searchProvider is INotifyPropertyChanged)
            {
                INotifyPropertyChanged notifier = (INotifyPropertyChanged)searchProvider;
                notifier.PropertyChanged +=
                    new PropertyChangedEventHandler(ProviderPropertyChanged);
            }
            return searchProvider;
        }

        /// <summary>
        /// Only changes from the provider whose Guid matches LocalSearchProvider are forwarded, as
        /// a change of the LocalSearchProvider property; all other changes are ignored.
        /// </summary>
        private void ProviderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IProvider provider = (IProvider)sender;
            if (LocalSearchProvider != null && provider.Guid == LocalSearchProvider.Guid)
            {
                NotifyPropertyChanged("LocalSearchProvider");
            }
        }

        /// <summary>
        /// Checks in a fixed order: the reserved file-system Guid, then the web provider, then the
        /// content online provider, then each online library provider in list order, whose logo is
        /// copied to the view model. A Guid matching none of these returns null.
        /// </summary>
        public ISearchResultViewModel ConstructSearchResult(SearchResultItem itemModel)
        {
            if (itemModel.Provider == kFileSystemProviderGuid)
            {
                return new FileSystemItemViewModel(itemModel.URI, null, null);
            }
            else if (WebSiteSearchProvider != null && itemModel.Provider == WebSiteSearchProvider.Guid)
            {
                return new WebItemViewModel(WebSiteSearchProvider, itemModel);
            }
            else if (CyrofenContentSearchProvider != null && itemModel.Provider == CyrofenContentSearchProvider.Guid) // Forcing it above the library
            {
                return new WebItemViewModel(CyrofenContentSearchProvider, itemModel);
            }
            else
            {
                foreach (IProvider searchProvider in OnlineLibraryProviders)
                {
                    if (searchProvider.Guid == itemModel.Provider)
                    {
                        return new WebItemViewModel(searchProvider, itemModel) { Logo = searchProvider.Logo };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the instance built by the static initializer; the first access to the class
        /// triggers all the DLL loading in the constructor.
        /// </summary>
        public static SearchProviders Instance
        {
            get
            {
                return _Instance;
            }
        }

        /// <summary>
        /// Static initializers run in textual order, so kFileSystemProviderGuid is not yet assigned
        /// while this constructor runs; the constructor does not read it.
        /// </summary>
        private static readonly SearchProviders _Instance = new SearchProviders();

        // Reserved for the File System Provider
        public static Guid kFileSystemProviderGuid = new Guid("6253a437-710e-4bda-9e51-052b9f3f41c1");
    }
}
