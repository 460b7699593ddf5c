using Providers;
using Providers.Helpers;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.IO;


namespace SearchOnline
{
  /// <summary>
  /// Our search works as part of ThreadedSearch and calls us via OnSearch on a background thread.
  /// We make sure not to modify any of our properties from the background thread.
  /// The main thread can check for final results any time they want after Search has first been called.
  /// </summary>
  public class NetworkSearch : ThreadedSearch, ITemplateSearch
  {
    private NetworkProvider m_Provider;
    private ISearchFolder m_SearchScope;
    private bool m_bRecursive;
    private bool m_bIncludeFolders;
    private List<string> m_IncludeFilterList;
    private List<string> m_IncludeIfNotTheseFilterList;
    private string m_strTemplateIndustry = null;
    private string m_strTemplateType = null;

    /// <summary>
    /// Batch size before results are pushed; OnSearch resets it to 1 because RegularSearch grows
    /// it.
    /// </summary>
    private int m_nNumToBuffer = 1; // 5 each is a little slow, 1 each is quick and smooth.

    #region Constructor

    public NetworkSearch(NetworkProvider provider, ISearchFolder searchScope, bool bRecursive,
                                         List<string> includeFilterList, List<string> includeIfNotTheseFilterList, bool bIncludeFolders)
    {
      m_Provider = provider;
      m_SearchScope = searchScope;
      m_bRecursive = bRecursive;
      m_IncludeFilterList = includeFilterList;
      m_IncludeIfNotTheseFilterList = includeIfNotTheseFilterList;
      m_bIncludeFolders = bIncludeFolders;

      // for the Search("!{const projpath")
      IncludeNonBrowsable = false;
    }

    public NetworkSearch(NetworkProvider provider, ISearchFolder searchScope)
    {
      m_Provider = provider;
      m_SearchScope = searchScope;

      // force these conditions
      m_bRecursive = true;
      m_IncludeFilterList = new List<string>();
      m_IncludeFilterList.Add(".CDT");
      m_IncludeIfNotTheseFilterList = new List<string>();
      m_bIncludeFolders = false;

      Keywords = null;
      TemplateIndustry = null;
      TemplateType = null;

      IncludeNonBrowsable = true;
    }
    #endregion

    #region ThreadedSearch Members

    public override void OnSearch(object sender, DoWorkEventArgs e)
    {
      if (CancellationPending)
        return;

      if (Tokens == null)
      {
        // this can happen if the search string was empty or only special tokens like
        // "!{Sort(descending, default)}" or "!{const projpath}" ... there can be no search, no results.

        return;
      }

      // we are indexed by search string, so this just insures an empty set of results ... ideally we would have tossed this search already
      Results.Clear();

      // net gain of efficiency
      // 1) Find out sooner we are running
      // 2) already stopped, don't bother to work like a horse
      Progress = 0;

      m_nNumToBuffer = 1; // 5 each is a little slow, 1 each is quick and smooth.

      // the first line of defense against 400 thumbnail failures is to just skip searching if the database isn't online
      if (m_Provider.IsAvailable)
      {
        // perform the search request
        RegularSearch(m_bRecursive, 100);
      }
    }

    #endregion

    #region ITemplateSearch Members
    public string TemplateIndustry
    {
      get { return m_strTemplateIndustry; }
      set { m_strTemplateIndustry = value; }
    }

    public string TemplateType
    {
      get { return m_strTemplateType; }
      set { m_strTemplateType = value; }
    }

    public SearchSource Sources { get; set; }

    #endregion
    #region Implementation

    /// <summary>
    /// Use the live network service.
    /// </summary>
    private void RegularSearch(bool bRecursive, double dTaskAmount)
    {
      // so we can look ahead a little and be smart about the next folder
      List<ISearchResultViewModel> result_list = new List<ISearchResultViewModel>();

      // prevent duplicates
      List<int> fileIDs = new List<int>();

      // and don't go into an infinite loop
      if (m_bIncludeFolders && m_SearchScope.Path != null)
      {
        FindFolders(bRecursive);

        // Progress halves the remaining share at each step, e.g. 100 gives 50 for folders, then
        // 25, 12.5, so it approaches but never passes 100.
        dTaskAmount = dTaskAmount / 2;
        Progress += dTaskAmount;

        if (CancellationPending)
          return;
      }
      // Search Query
      DbDataReader reader = null;

      string searchRoot = m_SearchScope.Path;

      bool bTemplateSearch = (TemplateType != null || TemplateIndustry != null);
      // A single "*.*" token means list the scope folder's contents rather than run a keyword
      // search.
      bool bBrowseByFolder = (Tokens.Count == 1 && Tokens[0] == "*.*");
      
      // Get the file id for the search scope .... lowercase, but we've already gone through
      // GetFolder which tossed out bad examples and implied case sensitivity.
      int? nSearchScopeID = m_Provider.Database.GetSearchFolderID(searchRoot, bRecursive);
                
      // special search types that put off the generic use case "Search(tokens)"
      if (bTemplateSearch)
      {
        // Type or industry takes priority over keywords and ignores the folder scope.
        reader = m_Provider.Database.BeginTemplateSearch(TemplateType, TemplateIndustry);
      }
      else if (bBrowseByFolder)
      {
        reader = m_Provider.Database.BeginBrowseByFolder(nSearchScopeID);
      }
      // single keyword exists for optimizaing the boolean search for f.ext single extension searches
      else if (Tokens.Count == 1)
      {
        reader = m_Provider.Database.SearchBySingleKeyword(Tokens[0], nSearchScopeID);
      }
      // from now on, we will expect a shape like (POS_term AND POS_term AND POS_term) term AND (POS_term AND POS_term) term AND (POS_term AND POS_term AND POS_term) AND ( )
      else
      {
        reader = m_Provider.Database.BeginBooleanSearch(Tokens, nSearchScopeID, TemplateType, TemplateIndustry);
      }

      // if the folder filter is active, then file ext must pass both
      bool bIncludeNotFilter = (m_IncludeIfNotTheseFilterList != null && m_IncludeIfNotTheseFilterList.Count > 0);

      // consistent search animation ... maybe use a transition other than linear at some point
      // progress is approx based on files found when there is no such thing as the finish line

      string currentFileName = null;
      string currentPath = null;
      int currentRelativePath_ID = 0;
      int fileID = 0;

      // ReadNext closes the reader at the end; using closes it on a cancel or an error too
      using (reader)
      while (m_Provider.Database.ReadNext(reader, out fileID, out currentFileName, out currentRelativePath_ID))
      {
        // user bailout
        if (CancellationPending) return;

        // IDs are remembered for the whole search, so a file returned by more than one query
        // branch is added once; the linear scan costs O(n) per row.
        if (fileIDs.Exists(existingItem => existingItem == fileID))
        {
          // Detected a dupe, could happen because some of our optimized queries I added
          continue;
        }

        fileIDs.Add(fileID);

        // filter the extension ... quicker than going off to the database engine.
        // This gets tricky when the extension is part of a pattern like
        // object.fill / object.texture / object.transparency etc.
        string fileExt = Path.GetExtension(currentFileName).ToUpper();
        // A file passes if its upper-cased extension is in the include list, or, when an exclude
        // list exists, if it is not in that list.
        if (!m_IncludeFilterList.Contains(fileExt))
        {
          if (!bIncludeNotFilter ||
                m_IncludeIfNotTheseFilterList.Contains(fileExt))
            continue;
        }

        // ok as far as the file extensions are concerned, do we need to load the full file name?
        int browsable = 1;
        currentPath = m_Provider.Database.GetFullPath(currentFileName, currentRelativePath_ID, out browsable);

        // dog sniffing drugs on the dock, last check before we add
        if (searchRoot != null && (!currentPath.StartsWith(searchRoot, StringComparison.OrdinalIgnoreCase) ||
                                   !File.Exists(currentPath)))
        {
          // not for this scope
          continue;
        }

        // certain calls can get all assets, like Reload where the material id is cached.
        if (browsable == 0 && !IncludeNonBrowsable)
        {
          continue;
        }

        FileSystemItemViewModel result_item = new FileSystemItemViewModel(currentPath, null, null);
        result_list.Add(result_item);

        // send these up the chain in batches rather than send them all at once at the end
        // if we can perform the search really fast, then we can show results faster  
        if (result_list.Count < m_nNumToBuffer)
        {
          continue;
        }
        else
        {
          // results might be caused to resort during thumbnail resolution, timing determines this
          Results.AddRange(result_list);

          // new item needs initialization
          result_list.Clear(); // ... prefer to create new to eliminate shared data

          // Past 30 results the batch grows by 250 each flush, e.g. 1, 251, 501, so large result
          // sets cause fewer updates.
          if (Results.Count > 30) // thumbnail failure in DtaSearch already at 10 results
          {
            // buffer in bigger chunks as we proceed to insure we get there eventually
            m_nNumToBuffer += 250;
          }

          // continue the haul ...
          dTaskAmount = dTaskAmount / 2;
          Progress += dTaskAmount;
        }
      }

      // Leftovers smaller than the batch size are flushed here.
      if (result_list.Count > 0)
      {
        // final results ...
        Results.AddRange(result_list);
      }

      dTaskAmount = dTaskAmount / 2;
      Progress += dTaskAmount;
    }

    private void FindFolders(bool bRecursive)
    {
      // Run a query on the folders in the provider and add them to the results.
      bool browse = (!bRecursive && (Keywords == "*.*"));
      // For a plain browse, already loaded subfolders are reused; otherwise the database is
      // queried.
      var subfolders = browse && m_SearchScope.AreChildrenLoaded ? m_SearchScope.Subfolders : FindFoldersFromDatabase(bRecursive);

      // do nothing if we've since cached off our subfolders ... we don't want to bother the
      // network again to id the subfolders only to toss them out

      // we searched because we didn't have folders to return.  Cache off the folder search
      // to possibly prevent a re-search again at the same level
      if (browse && !m_SearchScope.AreChildrenLoaded)
      {
        FileSystemFolder fsDir = m_SearchScope as FileSystemFolder;
        if (fsDir != null)
        {
          // NOTE: m_Provider.Database.FindSubFolders (~10ms) and Subfolders are mind numbingly slow (~200ms) but network does this anyway
          // regex behaves exactly like browse now ... we really searched for *.* so cache these
          fsDir.SetSubfolders(subfolders);
        }
      }

      // optimize results thumbnail set up with NetworkSearch overrides to this folder using
      // a special factory to return thumbs from the database and not the thumbnail system
      foreach (FileSystemFolder folder in subfolders)
      {
        Results.Add(new FileSystemItemViewModel(folder));
      }
    }

    // get subfolders into our own search list
    private SearchList<ISearchFolder> FindFoldersFromDatabase(bool bRecursive)
    {
      // all the files and their folders matching the query
      SearchList<ISearchFolder> subFolders = new SearchList<ISearchFolder>();

      // for now, this is a full text search.  Thank goodness we can do it through our API.
      List<string> paths = new List<string>();

      m_Provider.Database.FindSubFolders(m_SearchScope.Path, bRecursive, RegularExp, paths);

      // alpha sort
      paths.Sort();

      foreach (string path in paths)
      {
        // On cancel, folders gathered so far are still returned.
        if (CancellationPending)
        {
          break;
        }

        FileSystemFolder subFolder = m_Provider.GetFolder(path) as FileSystemFolder;

        subFolders.Add(subFolder);
      }

      return subFolders;
    }

    #endregion
  }
}
