using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Providers;


namespace SearchLocal
{
    /// <summary>
    /// Folder-walking search: matches file and folder names against RegularExp and can cover one
    /// scope or several folders in turn.
    /// </summary>
    class SlowSearch : BaseLocalSearch
    {
        //
        // This list of parameters also require several changes in /Global/SearchEngine.cs::QueryEngine::SearchEngine()
        //
        public SlowSearch(ISearchFolder searchScope, bool recursive, List<String> includeFilterList, List<String> includeIfNotTheseFilterList, bool bIncludeFolders, Int32 nNumResultsToGet)
            : base(searchScope, recursive, includeFilterList, includeIfNotTheseFilterList, bIncludeFolders, nNumResultsToGet)
        {

        }

        public SlowSearch(ISearchFolder searchScope)
            : base(searchScope)
        {
        }

        /// <summary>
        /// constructor for searching multiple places.  receives a list of all the folders to search, and does not search recursively
        /// </summary>
        /// <param name="searchFolders"></param>
        public SlowSearch(List<ISearchFolder> searchFolders)
            : base(null)
        {
            // The base scope is null here, so Start takes the multiple-folder branch only because
            // m_searchScope is null.
            MultipleSearchFolders = searchFolders;
        }

        List<ISearchFolder> m_multipleSearchFolders;
        private List<ISearchFolder> MultipleSearchFolders
        {
            get
            {
                return m_multipleSearchFolders;
            }

            set
            {
                m_multipleSearchFolders = value;
            }
        }

        protected override void Start()
        {
            if (Tokens == null)
                return;

            // A refresh keeps the shown results, which are reconciled with the new ones below.
            if (m_bIsRefreshing == false)
                Results.Clear();
            List<ISearchResultViewModel> results = new List<ISearchResultViewModel>();

            // Buffer size 1 is set before the walk so UpdateUI starts from a fresh buffer on each
            // run.
            m_nNumToBuffer = 1;
            Progress = 0;

            // Network folders are walked separately and are checked before the null scope test,
            // because they need their own recursion.
            if (m_searchScope is NetworkFolder)
            {
                // This is a network folder, which has several uniqueness.  First, the recursion works differently, because it doesn't support all the ISearchFolder interface.

                if (m_recursive==false && IsBrowsing)
                {
                    // A non-recursive browse of a network folder always lists its subfolders,
                    // whatever the include-folders setting was.
                    m_bIncludeFolders = true;
                }
                RecurseNetworkFolder(m_searchScope, 100, results);
            }
            else if (m_searchScope != null)
            {
                Recurse(m_searchScope, 100, results);
            }
            else if (MultipleSearchFolders != null)
            {
                // Each folder gets an equal share of the 100% progress, e.g. 4 folders get 25
                // each; an empty list is never reached here because the loop body never runs.
                foreach(ISearchFolder folder in MultipleSearchFolders)
                    Recurse(folder, 100 / MultipleSearchFolders.Count, results);
            }

            // On refresh, Results still holds the previous run; it is reconciled by URI so
            // unchanged items keep their place.
            if(m_bIsRefreshing && CancellationPending==false)
            {
                //
                // We need to add/remove the old (current results) from the new list
                //
                Int32 nFindIndex;
                // Walks backwards so RemoveAt(i) does not shift the indexes still to be visited.
                for (Int32 i = Results.Count - 1; i >= 0; i--)
                {
                    nFindIndex = results.FindIndex(itemToMatch => itemToMatch.URI == Results[i].URI);
                    if (nFindIndex == -1)
                    {
                        // It should be removed because it's not in the new list

                        Results.RemoveAt(i);
                    }
                    else
                    {
                        // It already exists so remove from the list so we don't add it twice
                        results.RemoveAt(nFindIndex);
                    }
                }
            }

            // A cancelled run adds nothing, leaving Results as it was after Clear or
            // reconciliation.
            if (results.Count > 0 && CancellationPending == false)
            {
                // Add the new entries
                Results.AddRange(results);
            }

            Progress = 100;

            // The watcher is re-armed only when a path was set on it.
            if (m_FolderWatcher.Path != "")
            {
                m_FolderWatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Splits dTaskAmount evenly between this folder and each subfolder, e.g. 100 with 3
        /// subfolders gives 25 each.
        /// </summary>
        void RecurseNetworkFolder(ISearchFolder networkFolder, double dTaskAmount, List<ISearchResultViewModel> results)
        {
            if (CancellationPending)
                return;

            double progressAmount = dTaskAmount / (networkFolder.Subfolders.Count + 1);

            // Subfolders are listed as results only while browsing with folders included; they are
            // cast to FileSystemFolder, so every subfolder must be one.
            if (m_bIncludeFolders && IsBrowsing)
            {
                foreach (FileSystemFolder folder in networkFolder.Subfolders)
                {
                    if (CancellationPending)
                    {
                        break;
                    }
                    results.Add(new FileSystemItemViewModel(folder));
                }
            }

            Progress += progressAmount;

            if (CancellationPending)
                return;

            if (m_recursive)
            {
                foreach (ISearchFolder subfolder in networkFolder.Subfolders)
                {
                    if (CancellationPending)
                    {
                        break;
                    }
                    if (subfolder is NetworkFolder)
                    {
                        // Network subfolders stay on this path; any other kind falls back to the
                        // ordinary file-system walk.
                        RecurseNetworkFolder(subfolder, progressAmount, results);
                    }
                    else
                    {
                        Recurse(subfolder, progressAmount, results);
                    }
                }
            }
        }

        void SearchSubfolders(ISearchFolder folder, List<ISearchResultViewModel> results)
        {
            //
            // List all the folders in a subfolder, just locally to the level we are in
            //
            // Add folders to results list
            //
            if (folder is MyComputerFolder || folder is NetworkFolder)
            {
                // This is the MyComputerFolder, so we just add the subfolders directly
                if (IsBrowsing)
                {
                    foreach (ISearchFolder subfolder in folder.Subfolders)
                    {
                        FileSystemFolder fsf = (FileSystemFolder)subfolder;
                        results.Add(new FileSystemItemViewModel(fsf));
                    }
                }
            }
            else
            {
                foreach (ISearchFolder subfolder in folder.Subfolders)
                {
                    FileSystemFolder fsf = (FileSystemFolder)subfolder;

                    if (CancellationPending)
                    {
                        break;
                    }

                    String name = Path.GetFileName(fsf.Path);
                    // Folders whose names fail the pattern are skipped, just as files are.
                    if (RegularExp.Match(name).Success == false)
                        continue;

                    results.Add(new FileSystemItemViewModel(fsf));
                }
                // In the other branch no UpdateUI call follows the folder loop.
                UpdateUI(ref results);
            }
        }

        void SearchFolder(ISearchFolder folder, List<ISearchResultViewModel> results)
        {
            try
            {
                // Search through all files in a given folder, looking for matching tokens

                if (m_bIncludeFolders)
                {
                    SearchSubfolders(folder, results);
                }

                //
                // Search for files now
                //

                Boolean bIncludeOtherFiles = (m_includeIfNotTheseFilterList.Count > 0);

                // Any access or IO failure while listing abandons this folder silently and leaves
                // earlier results in place.
                String[] files = Directory.GetFiles(folder.Path);
                foreach (String file in files)
                {
                    if (CancellationPending)
                    {
                        break;
                    }
                    
                    String fileName = Path.GetFileName(file);

                    // Not a match
                    if (RegularExp.Match(fileName).Success == false)
                        continue;



                    String shortCutTargetPath = null;

                    // CanAddSearchResult applies the exclusion filters and gives a shortcut's
                    // target.
                    if (CanAddSearchResult(file, bIncludeOtherFiles, ref shortCutTargetPath))
                    {
                        results.Add(new FileSystemItemViewModel(file, shortCutTargetPath));
                    }

                    // No reason to lock the UI / update too frequently
                    if (UpdateUI(ref results))
                        break;
                }
            }
            catch (UnauthorizedAccessException) { return; }
            catch (IOException) { return; }
            catch (Exception) { return; }
        }

        void Recurse(ISearchFolder folder, double dTaskAmount, List<ISearchResultViewModel> results)
        {
            if (CancellationPending)
                return;

            // Files of this folder are searched before its subfolders, so progress for it is added
            // only afterwards.
            SearchFolder(folder, results);

            if (CancellationPending)
                return;

            // Counts this folder plus its subfolders when recursing, so progress is shared as in
            // RecurseNetworkFolder, e.g. 50 over 1+4 gives 10 each.
            int numFolders = 1;
            if (m_recursive && folder.Subfolders.Count != 0)
            {
                numFolders += folder.Subfolders.Count;
            }

            double progressAmount = dTaskAmount / numFolders;
            Progress += progressAmount;

            if (m_recursive)
            {
                foreach (ISearchFolder subfolder in folder.Subfolders)
                {
                    if (CancellationPending)
                    {
                        break;
                    }

                    // A normal search checks the shared Results count for the cap, whereas a
                    // refresh fills only the local list, so that list is checked instead.
                    if (m_bIsRefreshing == false)
                    {
                        // Regular search

                        if (Results.Count >= m_MaxResults)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // This from a refresh call

                        if (results.Count >= m_MaxResults)
                        {
                            break;
                        }
                    }

                    Recurse(subfolder, progressAmount, results);
                }
            }
        }
    }
}
