using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Search.Interop;
using System.Data.OleDb;
using System.IO;

using Providers;


namespace SearchLocal
{
    /// <summary>
    /// Asks the Windows Search index (SystemIndex catalog) through OLE DB instead of walking
    /// folders.
    /// </summary>
    class WDSSearch : BaseLocalSearch
    {
        public WDSSearch(ISearchFolder searchScope, bool recursive, List<String> includeFilterList, List<String> includeIfNotTheseFilterList, bool bIncludeFolders, Int32 nNumResultsToGet)
            : base(searchScope, recursive, includeFilterList, includeIfNotTheseFilterList, bIncludeFolders, nNumResultsToGet)
        {

        }

        public WDSSearch(ISearchFolder searchScope)
            : base(searchScope)
        {
        }

        /// <summary>
        /// Doubles single quotes so a path or extension cannot end the quoted SQL literal; null
        /// passes through unchanged.
        /// </summary>
        static String EscapeSqlLiteral(String value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        protected override void Start()
        {
            // A refresh keeps the shown results, which are reconciled with the new ones below.
            if (m_bIsRefreshing == false)
                Results.Clear();
            m_nNumToBuffer = 1;
            Progress = 0;

            List<ISearchResultViewModel> results = new List<ISearchResultViewModel>();

            CSearchManager manager = new CSearchManager();
            CSearchCatalogManager catalog = manager.GetCatalog("SystemIndex");
            CSearchQueryHelper queryHelper = catalog.GetQueryHelper();
            // Column order matters: the reader takes index 0 as the item URL and index 1 as the
            // file name.
            queryHelper.QuerySelectColumns = "System.ItemUrl,";
            queryHelper.QuerySelectColumns += "System.FileName";

            // The computer root adds no scope restriction, so the query covers the whole index.
            if ( m_searchScope != null && (m_searchScope is MyComputerFolder==false) )
            {
                queryHelper.QueryWhereRestrictions = "AND scope='file:" + EscapeSqlLiteral(m_searchScope.Path) + "'";
            }

            if (m_includeFilterList != null && m_includeFilterList.Count > 0)
            {
                // The extension tests are joined with OR inside one set of brackets, so they
                // combine with the scope by AND as a group.
                queryHelper.QueryWhereRestrictions += " AND (";

                Int32 numEntries = 0;
                foreach(String filter in m_includeFilterList)
                {
                    if (numEntries > 0)
                    {
                        queryHelper.QueryWhereRestrictions += " OR";
                    }
                    queryHelper.QueryWhereRestrictions += " SYSTEM.FILEEXTENSION='" + EscapeSqlLiteral(filter) + "'";
                    numEntries++;
                }
                queryHelper.QueryWhereRestrictions += ")";
            }

            String strModifiedQuery = "";
            // Tokens are joined with spaces into the user query text; a trailing space is left at
            // the end.
            foreach(String token in Tokens)
            {
                strModifiedQuery += token+" ";
            }

            String sql = queryHelper.GenerateSQLFromUserQuery(strModifiedQuery);

            OleDbConnection connection = new OleDbConnection(queryHelper.ConnectionString);
            connection.Open();

            //
            // Add folders to results list
            //
            if (m_bIncludeFolders && IsBrowsing)
            {
                AddSubfolders(results);
            }

            // When browsing the computer root only the subfolders listed above are shown and the
            // index is not queried.
            if (IsBrowsing == false || m_searchScope is MyComputerFolder == false)
            {
                Boolean bIncludeOtherFiles = (m_includeIfNotTheseFilterList.Count > 0);
                OleDbCommand command = new OleDbCommand(sql, connection);
                OleDbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (CancellationPending)
                    {
                        break;
                    }

                    try
                    {
                        String url = reader.GetString(0);
                        String filename = reader.GetString(1);

                        // The url is weird, so turn it into a normal file path
                        Uri uri = new Uri(url);
                        String file = uri.LocalPath;

                        // This is a hack.  We really shouldn't have to be doing this, but i don't have any other choice with WDS.
                        // WDS lacks an intuitive way of only returning the top level folder
                        if (m_recursive == false)
                        {
                            // If filename\file don't match then it must be in a subdirectory.  In this case just restrict out.
                            if (String.Compare(file, Path.Combine(m_searchScope.Path, filename), true) != 0)
                            {
                                continue;
                            }
                        }

                        // if it's a folder then we already added it above
                        if (m_bIncludeFolders && IsBrowsing && Directory.Exists(file))
                            continue;

                        String shortCutTargetPath = null;

                        if (CanAddSearchResult(file, bIncludeOtherFiles, ref shortCutTargetPath))
                        {
                            results.Add(new FileSystemItemViewModel(file, shortCutTargetPath));
                        }

                        // No reason to lock the UI / update too frequently
                        if (UpdateUI(ref results))
                            break;

                        // Each row moves progress a twentieth of the way left to 95, e.g. 0 to
                        // 4.75 to 9.26, so it never passes 95 before the final 100.
                        Progress += ((95.0 - Progress) / 20);       // We'll use 20 timid attempts to get to 95%
                    }
                    catch (Exception) { }
                }
                reader.Close();
            }

            // Close out connection
            connection.Close();

            if (m_bIsRefreshing && CancellationPending==false)
            {
                //
                // We need to add/remove the old (current results) from the new list
                //
                Int32 nFindIndex;
                // Backwards walk keeps the remaining indexes valid while RemoveAt runs.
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

            if (results.Count > 0 && CancellationPending == false)
            {
                // Add the new entries
                Results.AddRange(results);
            }

            Progress = 100;

            if (m_FolderWatcher.Path != "")
            {
                m_FolderWatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Subfolders of the scope go through CanAddSearchResult without filtering and are added by
        /// path.
        /// </summary>
        void AddSubfolders(List<ISearchResultViewModel> results)
        {
            // We need to list all the folders in this folder, even if searching recursively.  We only want to return them as results
            // if we are browsing, and so can have a configuration setting for it (it can be important for slow files to not check them)
            
            foreach (ISearchFolder subfolder in m_searchScope.Subfolders)
            {
                String shortCutTargetPath = null;

                if (CanAddSearchResult(subfolder.Path, false, ref shortCutTargetPath))
                {
                    results.Add(new FileSystemItemViewModel(subfolder.Path, shortCutTargetPath));
                }
            }
        }
    }
}
