using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Threading;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Specialized;

using Cyrofen.Utilities;
using Providers.Helpers;

namespace Providers {
    /// <summary>
    /// Merges results from the provider's shared local and online search workers into this search's
    /// own Results list, applying the type or industry filter, the duplicate rules and a final
    /// title sort.
    /// </summary>
    public class TemplateSearch : ThreadedSearch, ITemplateSearch {

        private TemplateProvider m_Provider = null;
        private bool m_bIsRefreshing = false;
        private bool m_bSortRequired = false;

        private string m_templateIndustry;
        private string m_templateType;
        SearchSource m_Sources;

        private object m_ModifyingResultsLock = new object();

        /// <summary>
        /// These locks are static, so all TemplateSearch instances share them, because the workers
        /// they guard belong to the provider and not to one search.
        /// </summary>
        private static object m_StartOnlineSearchLock = new object();
        private static object m_StartLocalSearchLock = new object();

        /// <summary>
        /// Counts Start calls in progress across all instances; it is raised and lowered without a
        /// lock.
        /// </summary>
        private static int m_NumActiveSearches = 0;
        private static SortSearchResultsByTitle m_SortComparer = new SortSearchResultsByTitle();

        bool m_bInitSearch = false;
        bool m_bMyTemplates = false;
        /// <summary>
        /// A type or industry filter equal to this value selects My Templates, which is local only
        /// and skips the type and industry checks in AddResult.
        /// </summary>
        private const string kFilterMyTemplates = "3c547205-445f-2386-4200-e3367df78127";

        public TemplateSearch(TemplateProvider provider, ISearchFolder searchScope, bool bRecursive, List<string> includeFilterList, List<string> includeIfNotTheseFilterList, bool bIncludeFolders) {

            Keywords = null;
            TemplateIndustry = null;
            TemplateType = null;
            Sources = SearchSource.LocalAndOnline;

            m_Provider = provider;

            // The online worker can be absent, so every use of it is guarded; the local worker is
            // assumed to be present.
            if (m_Provider.OnlineSearch != null) {
                m_Provider.OnlineSearch.ProgressChanged += OnProgressChanged;
                m_Provider.OnlineSearch.Results.CollectionChanged += OnSearchWorkerCollectionChanged;
                ((PropertyChangeNotifier)m_Provider.CyrofenContentProvider).PropertyChanged += OnOnlineCategoryCacheChanged;
            }

            m_Provider.LocalSearch.ProgressChanged += OnProgressChanged;
            m_Provider.LocalSearch.Results.CollectionChanged += OnSearchWorkerCollectionChanged;
        }

        public TemplateSearch(TemplateProvider provider, ISearchFolder searchScope) {

            Keywords = null;
            TemplateIndustry = null;
            TemplateType = null;
            Sources = SearchSource.LocalAndOnline;

            m_Provider = provider;

            if (m_Provider.OnlineSearch != null) {
                m_Provider.OnlineSearch.ProgressChanged += OnProgressChanged;
                m_Provider.OnlineSearch.Results.CollectionChanged += OnSearchWorkerCollectionChanged;
                ((PropertyChangeNotifier)m_Provider.CyrofenContentProvider).PropertyChanged += OnOnlineCategoryCacheChanged;
            }

            m_Provider.LocalSearch.ProgressChanged += OnProgressChanged;
            m_Provider.LocalSearch.Results.CollectionChanged += OnSearchWorkerCollectionChanged;

            // Only this constructor resets the shared workers, so the next Start sees keywords
            // that differ and launches fresh worker searches.
            ResetSearchWorkers();
        }

        /// <summary>
        /// Unhooks exactly the handlers the constructors added, so the shared workers stop calling
        /// into a disposed search.
        /// </summary>
        protected override void OnDispose() {
            if (m_Provider.OnlineSearch != null) {
                m_Provider.OnlineSearch.ProgressChanged -= OnProgressChanged;
                m_Provider.OnlineSearch.Results.CollectionChanged -= OnSearchWorkerCollectionChanged;
                ((PropertyChangeNotifier)m_Provider.CyrofenContentProvider).PropertyChanged -= OnOnlineCategoryCacheChanged;
            }

            m_Provider.LocalSearch.ProgressChanged -= OnProgressChanged;
            m_Provider.LocalSearch.Results.CollectionChanged -= OnSearchWorkerCollectionChanged;

            ResetSearchWorkers();
        }

        private void ResetSearchWorkers() {
            if (m_Provider.OnlineSearch != null) {
                m_Provider.OnlineSearch.Reset();
            }

            m_Provider.LocalSearch.Reset();
        }

        public string TemplateIndustry {
            get { return m_templateIndustry; }
            set { m_templateIndustry = value; }
        }

        public string TemplateType {
            get { return m_templateType; }
            set { m_templateType = value; }
        }

        public SearchSource Sources {
            get { return m_Sources; }
            set { m_Sources = value; }
        }

        public override void OnSearch(object sender, DoWorkEventArgs e) {
            m_bIsRefreshing = false;
            Start();
        }

        /// <summary>
        /// A refresh keeps the current Results, while a new search clears them first.
        /// </summary>
        public override void OnRefresh(object sender, DoWorkEventArgs e) {
            m_bIsRefreshing = true;
            Start();
        }

        /// <summary>
        /// Runs on the background worker. Both workers are started, whatever they already hold is
        /// copied in, and the rest arrives through OnSearchWorkerCollectionChanged.
        /// </summary>
        private void Start() {

            try {
                if (CancellationPending)        //If we are cancelling this search, return right away
                    return;

                if (Tokens == null)             //Template Search requires tokens, if there are no tokens, exit.
                    return;

                // Start always reaches the decrement at the end, because the catch block swallows
                // the exception, but the early returns above skip both the increment and the
                // decrement.
                m_NumActiveSearches++;
                m_bSortRequired = false;

                Progress = 0;

                if (m_bIsRefreshing == false) {
                    lock (m_ModifyingResultsLock) {
                        Results.Clear();
                    }
                }

                // Start Both Searches
                if (InitSearch()) {
                    // The online worker is started first so its asynchronous request overlaps the
                    // local search.
                    StartOnlineSearch();
                    StartLocalSearch();

                    // Get results as they are available
                    GetLocalSearchResults();
                    GetOnlineSearchResults();

                    // If all searches are completed and sort required, do final sort
                    if (m_bSortRequired &&
                        !CancellationPending &&
                        !m_Provider.LocalSearch.Running &&
                        (m_Provider.OnlineSearch == null || !m_Provider.OnlineSearch.Running)) {

                        lock (m_ModifyingResultsLock) {
                            Results.Sort(m_SortComparer);
                            m_bSortRequired = false;
                        }
                    }
                } else {
                    // An invalid filter yields no results, so progress is reported complete at
                    // once.
                    Progress = 100;
                }
            } catch (Exception ex) {
                // Failures are only logged. The counter update below must still run.
                System.Diagnostics.Debug.Print("TemplateSearch.Start() failed!\r" + ex.Message + "\r" + ex.StackTrace);
            }

            if (CancellationPending) {
                ResetSearchWorkers();
            }

            m_NumActiveSearches--;
        }

        private bool InitSearch() {
            m_bInitSearch = false;
            // A type filter that is non-empty takes precedence over the industry filter. A search
            // with neither filter set never initialises and finds nothing.
            if (TemplateType != null || TemplateIndustry != null) {
                //Template Folder Searches
                bool bIsTypeSearch = TemplateType != null && TemplateType != "";
                string sFilter = bIsTypeSearch ? TemplateType : TemplateIndustry;
                m_bMyTemplates = (sFilter == kFilterMyTemplates);

                if (!m_bMyTemplates) {
                    //Validate FilterName
                    // The list is locked on itself, as the providers that fill it lock it.
                    List<string> filters = bIsTypeSearch ? m_Provider.GetTemplateTypes() : m_Provider.GetTemplateIndustries();
                    lock (filters) {
                        if (!filters.Contains(sFilter)) {
                            // The filter name must match one of the provider's known types or
                            // industries exactly.
                            return false;   //Invalid Filter, skip as no results are expected.
                        }
                    }
                } else if (Sources == SearchSource.OnlineOnly) {        // My Templates doesn't support online
                    return false;
                }

                // m_bInitSearch also gates the collection and progress callbacks, so events from
                // the shared workers are ignored until a valid search has begun.
                m_bInitSearch = true;
            }

            return m_bInitSearch;
        }

        private void StartOnlineSearch() {
            if (m_Provider.CyrofenContentProvider == null)
                return;

            if (CancellationPending)        
                return;

            if (Sources == SearchSource.LocalOnly || m_bMyTemplates)
                return;

            // dont search for global search
            if (Keywords == "*.*")
                return;

            lock (m_StartOnlineSearchLock) {
                // If there is a change, reset results and start a new search
                if (m_Provider.OnlineSearch.Keywords != Keywords && CancellationPending == false) {
                    m_Provider.OnlineSearch.Results.Clear();
                    m_Provider.OnlineSearch.StopSearch();

                    m_Provider.OnlineSearch.Keywords = Keywords;
                    // The worker searches by keywords alone; type and industry filtering happens
                    // here in AddResult.
                    m_Provider.OnlineSearch.TemplateType = null;
                    m_Provider.OnlineSearch.TemplateIndustry = null;

                    m_Provider.OnlineSearch.StartSearch(true);
                }
            }
        }

        private void StartLocalSearch() {
            if (CancellationPending)         //If we are cancelling this search, return right away
                return;

            if (Sources == SearchSource.OnlineOnly)
                return;

            lock (m_StartLocalSearchLock) {
                // If there is a change, reset results and start a new search
                if (m_Provider.LocalSearch.Keywords != Keywords && CancellationPending == false) {
                    m_Provider.LocalSearch.Results.Clear();
                    m_Provider.LocalSearch.StopSearch();

                    m_Provider.LocalSearch.Keywords = Keywords;
                    m_Provider.LocalSearch.TemplateType = null;
                    m_Provider.LocalSearch.TemplateIndustry = null;
                    // Watches for local items added later, so that they reach this search through
                    // the collection changed event.
                    m_Provider.LocalSearch.ListenForChanges(true);

                    m_Provider.LocalSearch.StartSearch(true);
                }
            }
        }

        // Local index search runs along with crawler, and is async..so we should keep retrieving
        // whatever is available in the index, instead of waiting for the search to complete.
        private void GetLocalSearchResults() {
            if (CancellationPending)         //If we are cancelling this search, return right away
                return;

            // If this is an online only search, skip local search results
            if (Sources == SearchSource.OnlineOnly)
                return;

            // Local Search is always synchronous, do not check if it is running
            int nCount = m_Provider.LocalSearch.Results.Count;
            // The bound is checked again on every pass, because the worker's collection can shrink
            // while this loop reads it.
            for (int i = 0; i < nCount && i < m_Provider.LocalSearch.Results.Count; i++) {
                if (CancellationPending)     //If we are cancelling this search, return right away
                    return;

                ISearchResultViewModel oResult = m_Provider.LocalSearch.Results[i];
                AddResult(oResult);
            }

            UpdateProgress();
        }

        /// <summary>
        /// Get the Online Search Results.
        /// </summary>
        private void GetOnlineSearchResults() {
            if (m_Provider.CyrofenContentProvider == null)
                return;

            if (CancellationPending)         //If we are cancelling this search, return right away
                return;

            // If this is a local only search, skip online search results
            if (Sources == SearchSource.LocalOnly)
                return;

            if (m_bMyTemplates)
                return;

            // Global Category Search - Will be performed only once at startup.
            if (Keywords == "*.*") {
                // Retrieve from category cache. It will include remaining un-retrieved entries, if any
                GetOnlineCategoryCachedResults();
            }
            // Online Keyword Search - Is asynchronous and can be performed multiple times.
            else {
                // While the online worker is still running its items arrive through
                // OnSearchWorkerCollectionChanged, so only a finished result set is copied here.
                if (m_Provider.OnlineSearch.Running)
                    return;

                // Clone at startup
                foreach (ISearchResultViewModel oResult in m_Provider.OnlineSearch.Results) {
                    if (CancellationPending)     //If we are cancelling this search, return right away
                        return;

                    AddResult(oResult);
                }

                UpdateProgress();
            }
        }

        private void GetOnlineCategoryCachedResults() {
            try {
                if (CancellationPending) {
                    return;
                }
                SearchList<ISearchResultViewModel> results = null;
                if (m_Provider.CyrofenContentProvider.IsAvailable) {
                    // Read once, as a refresh may null it meanwhile.
                    Dictionary<string, SearchList<ISearchResultViewModel>> categories = m_Provider.CyrofenContentProvider.CategoryDictionary;
                    if (categories == null) {
                        return;
                    }
                    // Get the category cache results from OnlineCategory - is synchronous
                    string id = ((TemplateType != null) && (TemplateType != "")) ? TemplateType : TemplateIndustry;
                    // The dictionary is locked on itself, as the provider filling it locks it.
                    lock (categories) {
                        categories.TryGetValue(id, out results);
                    }
                    if (results != null) {
                        // The cache list is locked while it is read, so it cannot change during
                        // the loop.
                        lock (results) {
                            foreach (ISearchResultViewModel oResult in results) {
                                // If we are cancelling this search, return right away
                                if (CancellationPending) {
                                    return;
                                }
                                AddResult(oResult);
                            }
                        }
                    }
                }
                UpdateProgress();
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.Print("TemplateSearch.GetOnlineCategoryResults() failed!\r" + ex.Message + "\r" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Callback for CategoryCache property change on _Provider.
        /// </summary>
        public void OnOnlineCategoryCacheChanged(object sender, PropertyChangedEventArgs e) {
            try {
                if (Sources == SearchSource.LocalOnly)
                    return;

                if (e.PropertyName == "CategoryDictionary") {
                    if (Keywords == "*.*") {
                        // Retrieve from category cache. It will include remaining un-retrieved entries, if any
                        GetOnlineCategoryCachedResults();
                    }
                }
                else if (e.PropertyName == "CategoryCacheProgress") {
                    UpdateProgress();
                }
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.Print("TemplateSearch.OnOnlineCategoryCacheChanged() failed!\r" + ex.Message + "\r" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Callback to resultcollection changed event in the search instance
        /// </summary>
        public void OnSearchWorkerCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
           
            // Shared workers raise this event for every search subscribed to them, so a search
            // that did not initialise ignores it.
            if (!m_bInitSearch) {
                return;
            }

            // A worker this search does not use, or one now running another search's keywords,
            // serves some other search.
            ITemplateSearch worker = (sender == m_Provider.LocalSearch.Results) ? m_Provider.LocalSearch : m_Provider.OnlineSearch;
            bool bUsesWorker = (worker == m_Provider.LocalSearch) ? Sources != SearchSource.OnlineOnly
                                                                  : Sources != SearchSource.LocalOnly && !m_bMyTemplates;
            if (!bUsesWorker || worker.Keywords != Keywords) {
                return;
            }

            try {
                if (e.Action == NotifyCollectionChangedAction.Add) {
                    foreach (ISearchResultViewModel item in e.NewItems) {
                        // If we are cancelling this search, return right away
                        if (CancellationPending) {
                            return;
                        }
                        AddResult(item);
                    }
                    UpdateProgress();
                }
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.Print("TemplateSearch.OnSearchWorkerCollectionChanged() failed!\r" + ex.Message + "\r" + ex.StackTrace);
            }
        }

        private void UpdateProgress() {
            
            if (!m_bInitSearch) {
                return;
            }

            if (Sources == SearchSource.LocalOnly || m_bMyTemplates) {
                Progress = m_Provider.LocalSearch.Progress;
                return;
            }

            // With no online worker, online progress counts as complete, so a combined search is
            // not held at half by a missing source.
            double nOnlineProgress = 100;
            if (m_Provider.CyrofenContentProvider != null && m_Provider.OnlineSearch != null) {
                if (Keywords == "*.*") {
                    nOnlineProgress = m_Provider.CyrofenContentProvider.CategoryCacheProgress;
                }
                else {
                    nOnlineProgress = m_Provider.OnlineSearch.Progress;
                }
            }

            if (Sources == SearchSource.OnlineOnly) {
                Progress = nOnlineProgress;
            }
            else {
                // Local and online progress are weighted equally. For example, local 100 and
                // online 40 gives 70.
                Progress = (nOnlineProgress + m_Provider.LocalSearch.Progress) / 2;
            }

        }

        void OnProgressChanged(object sender, EventArgs e) {

            if (!m_bInitSearch) { 
                return;
            }

            if (CancellationPending) {      //If we are cancelling this search, return right away
                return;
            }

            UpdateProgress();
        }

        /// <summary>
        /// Admits a result only if it has metadata, a file format version the provider supports, a
        /// file that exists (for local items) and a matching filter. Between duplicates that share
        /// a UniqueName, the higher file format version wins, then local over online, then the
        /// newer local file.
        /// </summary>
        private void AddResult(ISearchResultViewModel result) {

            // My Templates leaves out content under the application's installed content directory.
            if (m_bMyTemplates && result.URI.StartsWith(AppBoxInfo.GetInstance().AppInstalledContentDir, StringComparison.OrdinalIgnoreCase)) {
                return;
            }

            // An exact URI that is already present is skipped before the metadata lookup. This
            // check takes the results lock too, as another thread may be changing them.
            lock (m_ModifyingResultsLock) {
                if (Results.FindIndex(existingItem => existingItem != null && existingItem.URI == result.URI) != -1)
                    return;
            }

            CachedMetaData newMeta = m_Provider.GetCachedMetaData(result.URI);

            if (newMeta == null) {   //Check for meta file, if the item doesn't have one, reject the result.
                return;
            }

            //Check for FFV
            if (newMeta.FileFormatVersion > m_Provider.FileFormatVersionSupported) {
                return;
            }

            // Check for file existance
            if ((result is FileSystemItemViewModel) && !File.Exists(result.URI)) {
                return;
            }

            if (!m_bMyTemplates) {
                bool industryFilterIsDefined = (TemplateIndustry != null) && (TemplateIndustry != "");
                bool typeFilterIsDefined = (TemplateType != null) && (TemplateType != "");
                // When both are set, both must match, since InitSearch validated the type.
                if (industryFilterIsDefined && newMeta.Industry != TemplateIndustry) {
                    return;
                }
                if ((typeFilterIsDefined || !industryFilterIsDefined) && newMeta.Type != TemplateType) {
                    return;
                }
            }

            //Cancelled?
            if (CancellationPending)    //If we are cancelling this search, return right away
                return;

            // Combine results as we receive them, while locking
            lock (m_ModifyingResultsLock) {

                // Remember filename before removing the "best previous match"
                var fileName = result.Model.UniqueName;
                int indexFoundAt = Results.FindIndex(existingItem => existingItem != null && existingItem.Model.UniqueName == fileName);

                // File fond - Replace the item, or accept the new one?
                if (indexFoundAt != -1) {

                    // If the item already in place has lost its metadata, the new item is rejected
                    // and the existing one stays.
                    CachedMetaData currentMeta = m_Provider.GetCachedMetaData(Results[indexFoundAt].URI);
                    if (currentMeta == null)    //Item without metadata - reject.
                        return;

                    //*** Dups ***

                    //Version Priority
                    if (currentMeta.FileFormatVersion > newMeta.FileFormatVersion) {
                        return;
                    }
                    else if (currentMeta.FileFormatVersion == newMeta.FileFormatVersion) {
                        bool bIsNewAssetLocal = (result is FileSystemItemViewModel);
                        bool bIsCurrentAssetLocal = (Results[indexFoundAt] is FileSystemItemViewModel);

                        //Local Priority
                        if (!bIsNewAssetLocal && bIsCurrentAssetLocal)
                            return;

                        //Newer Rule
                        if (bIsNewAssetLocal && bIsCurrentAssetLocal) {
                            // On a tie of write times the existing item stays.
                            if (File.GetLastWriteTime(Results[indexFoundAt].URI) >= File.GetLastWriteTime(result.URI)) {
                                return;
                            }
                        }
                    }

                    //Remove current to be replaced
                    Results.RemoveAt(indexFoundAt);
                }

                //One last check
                if (CancellationPending)    //If we are cancelling this search, return right away
                    return;

                //Store combined results, thread safe
                Results.Add(result);

                // Sorting is left to the end of Start, rather than done on every add.
                m_bSortRequired = true;
            }
        }
    }

}
