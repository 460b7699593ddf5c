/*
 * Shared base for the local file searches. It holds the scope, the recursion flag, the extension
 * filters, folder inclusion and the result cap, decides whether one path qualifies, and pushes
 * found items into Results in growing batches. OnSearch and OnRefresh set the refresh flag and
 * call Start, which subclasses override to do the scan and feed UpdateUI. While
 * ListenForChanges(true) is on, a FileSystemWatcher keeps Results in step: file changes, deletes
 * and renames edit the matching entries in place. New or renamed folders and watcher errors arm a
 * 500 ms timer that reruns the search once no search is Running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Cyrofen.Utilities;
using Providers;
using Providers.Helpers;

namespace SearchLocal
{
    internal abstract class BaseLocalSearch : ThreadedSearch, ITemplateSearch, ISearch  
    {
        /// <summary>
        /// Folder searched and watched; its Path feeds the watcher and it is returned by Scope.
        /// </summary>
        protected ISearchFolder m_searchScope = null;
        protected bool m_recursive = true;

        /// <summary>
        /// Upper-case extensions with the dot, such as ".CDT", compared with ToUpper of each file's
        /// extension; a file whose extension is listed here always qualifies by extension.
        /// </summary>
        protected List<string> m_includeFilterList = null;
        /// <summary>
        /// Extensions refused when other files are allowed; a non-empty list is what turns on
        /// accepting any other extension in CheckIfFileMatchesSearchCriteria.
        /// </summary>
        protected List<string> m_includeIfNotTheseFilterList = null;
        protected bool m_bIncludeFolders = false;
        /// <summary>
        /// Pending results needed before UpdateUI flushes. It starts at 1 so the first hits show at
        /// once, and it grows by 250 per flush once more than 30 are shown.
        /// </summary>
        protected int  m_nNumToBuffer = 1;
        protected int m_MaxResults;
        
        /// <summary>
        /// Set by OnRefresh and cleared by OnSearch; while true, UpdateUI never adds to Results.
        /// </summary>
        protected bool m_bIsRefreshing = false;

        /// <summary>
        /// Created with the object and reused across each start and stop of watching; released in
        /// OnDispose.
        /// </summary>
        protected FileSystemWatcher m_FolderWatcher = new FileSystemWatcher();
        /// <summary>
        /// Debounce timer for reruns after folder-level events; a DispatcherTimer ticks on the
        /// dispatcher of the thread that created it.
        /// </summary>
        DispatcherTimer m_UpdateTimer = new DispatcherTimer();

        #region Constructor/Destructor...
        /// <summary>
        /// nNumResultsToGet becomes the cap checked in UpdateUI; the buffer size keeps its field
        /// default of 1.
        /// </summary>
        public BaseLocalSearch(ISearchFolder searchScope, bool recursive, List<string> includeFilterList, List<string> includeIfNotTheseFilterList, 
                                bool bIncludeFolders, int nNumResultsToGet)
        {
            m_searchScope = searchScope;
            m_recursive = recursive;
            m_includeFilterList = includeFilterList;
            m_includeIfNotTheseFilterList = includeIfNotTheseFilterList;
            m_bIncludeFolders = bIncludeFolders;
            m_MaxResults = nNumResultsToGet;
        }

        //  Used for ITemplateSearch constructor
        public BaseLocalSearch(ISearchFolder searchScope) 
        {
            m_searchScope = searchScope;

            // Template defaults: recursive, only .CDT files, no folders, an empty exclusion list
            // so no other extensions, and a 5000-result cap.
            m_recursive = true;
            m_includeFilterList = new List<string>();
            m_includeFilterList.Add(".CDT");
            m_includeIfNotTheseFilterList = new List<string>();
            m_bIncludeFolders = false;
            m_MaxResults = 5000;

            // The template criteria start unset until a caller assigns them.
            Keywords = null;
            TemplateIndustry = null;
            TemplateType = null;    
        }

        ~BaseLocalSearch()
        {
        }

        #endregion

        #region Properties...

        public override bool CanAcceptFileDrops
        {
            get 
            {
                return true;
            }
        }

        public override ISearchFolder Scope
        {
            get { return m_searchScope; }
        }

        public string TemplateType { get; set; }
        public string TemplateIndustry { get; set; }
        public SearchSource Sources { get; set; }

        #endregion

        #region Overrideable NewSearch methods...

        /// <summary>
        /// Starts or stops the watcher, and returns quietly unless the scope is a FileSystemFolder
        /// that supports change listening and whose folder exists at the time of the call. Turning
        /// on is skipped while events are already raised, so handlers are never attached twice.
        /// Turning off can remove them with new delegates because delegates built from the same
        /// method and target compare equal.
        /// </summary>
        public override void ListenForChanges(bool bWatch)
        {
            FileSystemFolder fsf = m_searchScope as FileSystemFolder;
            if (null == fsf || false == fsf.IsListenForFolderChangesSupported || false == Directory.Exists(m_searchScope.Path))
                return;

            if (bWatch)
            {
                if (false == m_FolderWatcher.EnableRaisingEvents)
                {
                    m_FolderWatcher.Path = m_searchScope.Path;
                    // An empty filter reports every file; matching against the search happens
                    // later in CheckIfFileMatchesSearchCriteria.
                    m_FolderWatcher.Filter = "";
                    // Subfolders are watched only for recursive searches.
                    m_FolderWatcher.IncludeSubdirectories = m_recursive;
                    m_FolderWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;

                    //  Add event handlers.
                    m_FolderWatcher.Changed += new FileSystemEventHandler(OnChanged);
                    m_FolderWatcher.Created += new FileSystemEventHandler(OnCreated);
                    m_FolderWatcher.Deleted += new FileSystemEventHandler(OnDeleted);
                    m_FolderWatcher.Renamed += new RenamedEventHandler(OnRename);
                    m_FolderWatcher.Error += new ErrorEventHandler(OnError);
                    m_FolderWatcher.EnableRaisingEvents = true;
                }
             }
            else
            {
                m_FolderWatcher.Changed -= new FileSystemEventHandler(OnChanged);
                m_FolderWatcher.Created -= new FileSystemEventHandler(OnCreated);
                m_FolderWatcher.Deleted -= new FileSystemEventHandler(OnDeleted);
                m_FolderWatcher.Renamed -= new RenamedEventHandler(OnRename);
                m_FolderWatcher.Error -= new ErrorEventHandler(OnError);

                m_FolderWatcher.EnableRaisingEvents = false;
            }            
        }

        protected override void OnDispose()
        {
            // Detaches the handlers and stops events before the watcher is disposed.
            ListenForChanges(false);
            // Releases the watcher's handle, also where the folder is gone and nothing was undone.
            m_FolderWatcher.Dispose();
            base.OnDispose();
        }

        public override void OnSearch(object sender, DoWorkEventArgs e)
        {
            // A new search: results found by Start flow into Results through UpdateUI.
            m_bIsRefreshing = false;
            Start();
        }      

        public override void OnRefresh(object sender, DoWorkEventArgs e)
        {
            // A rescan: UpdateUI only counts results, so items already in Results are not added a
            // second time.
            m_bIsRefreshing = true;
            Start();
        }

        /// <summary>
        /// Subclasses override this to run the scan; it is called from the DoWork handlers above,
        /// and the base does nothing.
        /// </summary>
        virtual protected void Start()
        {
        }
        #endregion

        /// <summary>
        /// Decides whether path may become a result, and returns through shortcutTargetPath a
        /// shortcut target or null. It rejects the path if it or any parent below the drive root is
        /// hidden. A .lnk named exactly target.lnk is rejected, a shortcut to a folder follows
        /// m_bIncludeFolders, and a shortcut to a file is judged by its target's extension. After
        /// that, an existing folder passes when folders are included, and an existing file passes
        /// when its extension is in the include list or, with bIncludeOtherFiles, is absent from
        /// the exclusion list.
        /// </summary>
        public bool CanAddSearchResult(string path, bool bIncludeOtherFiles, ref string shortcutTargetPath)
        {
            string folderPath = path;
            string rootPath = System.IO.Path.GetPathRoot(folderPath);
            // Example: C:\a\b.cdt checks C:\a\b.cdt and then C:\a, and the loop stops at the root
            // C:\, which is never tested.
            while (folderPath != "" && folderPath != rootPath)
            {
                DirectoryInfo dir = new DirectoryInfo(folderPath);
                if ((dir.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    return false;
                }
                folderPath = System.IO.Path.GetDirectoryName(folderPath);
            }
            
            // Reset here so callers get null unless a shortcut target is found below.
            shortcutTargetPath = null;
            string ext = System.IO.Path.GetExtension(path).ToUpper();
            if (ext == ".LNK")
            {
                if (System.IO.Path.GetFileName(path) == "target.lnk")
                    return false;

                
                shortcutTargetPath = Cyrofen.Utilities.FileUtils.GetShortCutTargetPath(path);
                if (null != shortcutTargetPath)
                {
                    if (System.IO.Directory.Exists(shortcutTargetPath))
                    {
                        //  We were asked to search for a shorcut and it's a shortcut to a folder
                        return m_bIncludeFolders;
                    }
                    else
                    {
                        // From here on the target's extension is matched, while File.Exists below
                        // still tests the .lnk path itself.
                        ext = System.IO.Path.GetExtension(shortcutTargetPath).ToUpper();
                    }
                }
            }

            // For folders, shortcutTargetPath becomes whatever GetShortCutTargetPath returns for
            // the folder path.
            if (true == m_bIncludeFolders && Directory.Exists(path) == true)
            {
                shortcutTargetPath = Cyrofen.Utilities.FileUtils.GetShortCutTargetPath(path);
                return true;
            }
            else if ((m_includeFilterList.Contains(ext) || 
                     (bIncludeOtherFiles && false == m_includeIfNotTheseFilterList.Contains(ext)))
                     && System.IO.File.Exists(path))
            {
                return true;   
            }

            return false;
        }

        /// <summary>
        /// Moves buffered results into Results and returns true once the cap is reached, so the
        /// scanner can stop. Outside a refresh, results flush when the buffer holds m_nNumToBuffer
        /// items or when the flush would reach the cap, and results is emptied after each flush.
        /// Example with the buffer at 1: each hit flushes alone until Results reaches 31, which
        /// raises the buffer to 251; the next flush at 251 pending shows 282 and raises the buffer
        /// to 501.
        /// </summary>
        protected bool UpdateUI(ref List<ISearchResultViewModel> results)
        {
            // During a refresh the caller's own list, not Results, is compared with the cap.
            if (m_bIsRefreshing)
            {
                //  We don't want to add to the results while refreshing so the app 
                //  won't get confused and think they are already added
                return results.Count >= m_MaxResults;
            }
            else if (results.Count >= m_nNumToBuffer || Results.Count + results.Count >= m_MaxResults)
            {
                Results.AddRange(results);
                results.Clear();
                //  Once more than 30 results are displayed, buffer 250 more per batch
                if (Results.Count > 30)
                {
                    m_nNumToBuffer += 250;  
                }
                return Results.Count >= m_MaxResults;
            }

            return false;
        }

        /// <summary>
        /// Scans Results from the end for a URI equal to the deleted path, ignoring case, and
        /// handles only the first match. The entry is kept with a fresh thumbnail if File.Exists
        /// still finds the path.
        /// </summary>
        void OnDeleted(object source, FileSystemEventArgs e)
        {
            for (int nResult = Results.Count - 1; nResult >= 0; nResult--)
            {
                ISearchResultViewModel result = Results[nResult];
                if (string.Compare(result.URI, e.FullPath, true) == 0)
                {
                    //  Sometimes we get the event before the file or folder is gone, so we need to confirm
                    if (false == File.Exists(result.URI))
                    {
                        Results.RemoveAt(nResult);
                    }
                    else
                    {
                        //  It could be a rename colliding with a file in a different directory
                        result.UpdateThumbnail();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Refreshes the thumbnail of the first result, searching from the end, whose URI matches
        /// ignoring case; paths that are not results are ignored.
        /// </summary>
        void OnChanged(object source, FileSystemEventArgs e)
        {
            for (int nResult = Results.Count - 1; nResult >= 0; nResult--)
            {
                ISearchResultViewModel result = Results[nResult];
                if (string.Compare(result.URI, e.FullPath, true) == 0)
                {
                    result.UpdateThumbnail();
                    break;
                }
            }
            return;
        }

        /// <summary>
        /// A path qualifies only if it matches the search's RegularExp and then passes
        /// CanAddSearchResult; other extensions are allowed only when an exclusion list has
        /// entries.
        /// </summary>
        bool CheckIfFileMatchesSearchCriteria(string path, ref string shortCutTargetPath)
        {
            if (RegularExp.Match(path).Success)
            {
                bool bIncludeOtherFiles = m_includeIfNotTheseFilterList.Count > 0;
                if (CanAddSearchResult(path, bIncludeOtherFiles, ref shortCutTargetPath))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a new matching file or folder as a result, together with any shortcut target, and
        /// for any new folder also schedules a rerun.
        /// </summary>
        void OnCreated(object source, FileSystemEventArgs e)
        {
            string shortCutTargetPath = null;
            if (CheckIfFileMatchesSearchCriteria(e.FullPath, ref shortCutTargetPath))
            {
                Results.Add(new FileSystemItemViewModel(e.FullPath, shortCutTargetPath, null));
            }

            if (Directory.Exists(e.FullPath))
            {
                //  Create Event must also include Rename & Copy, and it's hard to tell the difference for folders
                //  because we aren't informed of what the source was.
                StartUpdateTimer();
            }
        }
        
        /// <summary>
        /// Renaming a known result updates its URI in place and adds nothing. Otherwise the new
        /// name is added if it matches and is not already listed.
        /// </summary>
        void OnRename(object source, RenamedEventArgs e)
        {
            string shortCutTargetPath = null;

            //  This is tricky.  if they renamed the file it's easy to fix the search result.  
            //  But if they renamed a folder we have to apply some heavy restructuring of all results
            //  Also we don't get a create when we need one so we'll need to check if a new file
            //  fullfills the search and add it if it does
            bool bFileMatchesCriteria = CheckIfFileMatchesSearchCriteria(e.FullPath, ref shortCutTargetPath);

            // A renamed folder moves every result below it, so the search is redone, as for a
            // folder that appears.
            if (Directory.Exists(e.FullPath))
            {
                StartUpdateTimer();
            }

            for (int nResult = Results.Count - 1; nResult >= 0; nResult--)
            {
                ISearchResultViewModel result = Results[nResult];
                if (string.Compare(result.URI, e.OldFullPath, true) == 0)
                {
                    result.URI = e.FullPath;
                    //  The thumbnail should stay the same during a rename
                    return;
                }
                else if (string.Compare(result.URI, e.FullPath, true) == 0)
                {
                    //  This file has already been added as a result (happens if you have 2 search windows open at once)                        
                    return;
                }
            }
            
            if (bFileMatchesCriteria)
            {
                Results.Add(new FileSystemItemViewModel(e.FullPath, shortCutTargetPath, null));
            }
        }

        /// <summary>
        /// A watcher error can mean that events were lost, so a full rerun brings Results back in
        /// line with the folder.
        /// </summary>
        void OnError(object source, ErrorEventArgs e)
        {
            StartUpdateTimer();
        }

        /// <summary>
        /// Restarting resets the 500 ms countdown, so a burst of events gives one rerun 500 ms
        /// after the last event. Removing the handler before adding it keeps exactly one OnTimer
        /// subscription.
        /// </summary>
        void StartUpdateTimer()
        {   
            m_UpdateTimer.Stop();
            
            m_UpdateTimer.Tick -= new EventHandler(OnTimer);
            m_UpdateTimer.Interval = TimeSpan.FromMilliseconds(500);
            m_UpdateTimer.Tick += new EventHandler(OnTimer);
            
            m_UpdateTimer.Start();
        }

        /// <summary>
        /// One-shot tick: it stops and unsubscribes, then waits another 500 ms while a search is
        /// still Running, and otherwise calls RefreshSearch.
        /// </summary>
        void OnTimer(object sender, EventArgs e)
        {
            m_UpdateTimer.Stop();
            m_UpdateTimer.Tick -= new EventHandler(OnTimer);
            
            if (true == Running)
            {
                StartUpdateTimer();
            }
            else
            {
                RefreshSearch();
            }
        }
    }

} //NameSpace SearchLocal
