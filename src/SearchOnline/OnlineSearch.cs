using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using System.Windows;
using System.ComponentModel;
using Providers;
using Providers.Helpers;


namespace SearchOnline
{
    public class OnlineSearch : ThreadedSearch, ITemplateSearch
    {
        readonly OnlineProvider m_Provider;
        readonly ISearchFolder m_SearchScope;
        readonly bool m_bRecursive;
        readonly bool m_bIncludeFolders;
        readonly List<AssetType> m_AssetTypes = new List<AssetType>();
        readonly int m_nNumResultsToGet;
        int m_nNextPageToLoad;
        string m_TemplateIndustry;
        string m_TemplateType;
        int m_nTotalFolders;
        private SearchSource sources;
 
        public OnlineSearch(OnlineProvider provider, ISearchFolder searchScope, bool bRecursive, List<string> includeFilterList, List<string> includeIfNotTheseFilterList, bool bIncludeFolders, int nNumResultsToGet)
        {
            m_Provider = provider; 
            m_SearchScope = searchScope;
            m_bRecursive = bRecursive;
            m_bIncludeFolders = bIncludeFolders;
            m_nNumResultsToGet = nNumResultsToGet;
            m_nNextPageToLoad = 0;
            this.IncludeNonBrowsable = false;
            this.SupportsPaging = true;
            this.TotalNumberResultsAvail = 0;
            // This replaces the list made by the field initializer. Both are empty, so nothing is
            // lost.
            m_AssetTypes = new List<AssetType>();

            // Filters map to server asset types. A filter list with none of these extensions
            // leaves the list empty, and Search then returns without querying.
            if (includeFilterList.Contains(".CPT"))
            {
                m_AssetTypes.Add(AssetType.BitmapPattern);
                m_AssetTypes.Add(AssetType.ImageList);
                m_AssetTypes.Add(AssetType.PhotoFrame);
                m_AssetTypes.Add(AssetType.Photo);
                m_AssetTypes.Add(AssetType.PhotoObject);                  
            }
            if (includeFilterList.Contains(".PAT"))
            {
                m_AssetTypes.Add(AssetType.VectorPattern);
            }
            if (includeFilterList.Contains(".TTF"))
            {
                m_AssetTypes.Add(AssetType.Font);
            }
            if (includeFilterList.Contains(".CDT"))
            {
                m_AssetTypes.Add(AssetType.Template);
            }
            if (includeFilterList.Contains(".CDR"))
            {
                m_AssetTypes.Add(AssetType.Vector);
            }
        }
        

        // constructor for online template search
        public OnlineSearch(OnlineProvider provider, ISearchFolder searchScope)
        {
            m_Provider = provider; 
            m_SearchScope = searchScope;
            m_bRecursive = true;
            m_bIncludeFolders = false;
            m_nNextPageToLoad = 0;
            this.Keywords = null;
            this.TemplateIndustry = null;
            this.TemplateType = null;
            // Template searches include non-browsable items; the other constructor excludes them.
            this.IncludeNonBrowsable = true;
            this.TotalNumberResultsAvail = 0;
            this.SupportsPaging = false;
            // Template search does not page, so a single fetch loop gathers up to 5000 results.
            m_nNumResultsToGet = 5000;

            m_AssetTypes = new List<AssetType>();
            m_AssetTypes.Add(AssetType.Template);
        }

		public string TemplateIndustry
		{
			get { return this.m_TemplateIndustry; }
			set { this.m_TemplateIndustry = value; }
		}

		public string TemplateType
		{
			get { return this.m_TemplateType; }
			set { this.m_TemplateType = value; }
		}

		public SearchSource Sources
		{
			get { return this.sources; }
			set { this.sources = value; }
		}

        public override bool SupportsSearchByAssetID
        {
            get { return true; }
        }
        public override int DisplayContentIndex
        {
            get { return m_Provider.DisplayContentIndex;}
        }
        #region methods


        public override void OnSearch(object sender, DoWorkEventArgs e)
        {
            StartSearch();
        }

        public override void OnRefresh(object sender, DoWorkEventArgs e)
        {
            // Clearing before the page reset makes a refresh rebuild folders and page 0.
            Results.Clear();
            m_nNextPageToLoad = 0;
            StartSearch();
        }

        //
        // StartSearch
        // web service or folder search
        // empty keywords means a folder-only search
        // find resources both on the web and local
        //
        private void StartSearch()
        {
            if (this.CancellationPending)
                return;

            // Without tokens there is nothing to search, except for an asset ID lookup.
            if (!this.IsSearchByAssetID && this.Tokens == null)
                return;

            if (!m_Provider.IsAvailable)
                return;


            this.Progress = 20;	// a predefined constant looked nicer under dynamics. 20 was the best number

            // find folders
            if (!this.IsSearchByAssetID &&
                m_bIncludeFolders &&
                m_SearchScope.Path != null)
            {
                // Folders are added only on the first page. Later pages find Results already
                // filled, so folders are never listed twice.
                if (Results.Count == 0)
                {
                    this.FindFolders(m_bRecursive);
                    this.Progress = 50;	// a predefined constant looked nicer under dynamics. 50 was the best number

                    if (this.CancellationPending)
                        return;
                }
            }

            // find web resources
            Search();

            this.Progress = 100;
        }

        //
        //	Find folders in our category
        //
        void FindFolders(bool bRecursive)
        {
            SearchList<ISearchFolder> folderList = new SearchList<ISearchFolder>();

            SearchSubfolders(bRecursive, m_SearchScope, ref folderList);

            // sort folders ascending by title
            folderList.Sort(new SortFoldersByTitle());

            m_nTotalFolders = folderList.Count;

            // move to a results list
            foreach (OnlineFolder folder in folderList)
            {
                Results.Add(new WebItemViewModel(m_Provider, folder));
            }
        }

        void SearchSubfolders(bool bRecursive, ISearchFolder searchFolder, ref SearchList<ISearchFolder> folderList)
        {
            // A non-recursive browse-all takes the scope's own subfolder list as it is, with no
            // title match. The caller's list is replaced, so later sorting works on that same
            // list.
            if (bRecursive == false && Keywords == "*.*")
            {
                folderList = searchFolder.Subfolders;
                return;
            }

            // The cast assumes every subfolder is an OnlineFolder. Any other type throws
            // InvalidCastException.
            foreach (OnlineFolder subfolder in searchFolder.Subfolders)
            {
                if (this.CancellationPending)
                    return;
                // check for match on substrings
                if (RegularExp.Match(subfolder.Title).Success)
                {
                    folderList.Add(subfolder);
                }

                if (bRecursive)
                    SearchSubfolders(bRecursive, subfolder, ref folderList);
            }
        }
        #endregion

        #region utility methods
        private void Search()
        {
            if (this.CancellationPending)
            {
                return;
            }

            // should never be called on non-leaf nodes
            try
            {
                // "*.*" as the only token means browse everything. Folders answer the query alone
                // when the scope has subfolders.
                bool bSearchAll = (!this.IsSearchByAssetID && Tokens.Count == 1 && Tokens[0] == "*.*");
				// The language keyword field is lower-cased to form, for example, "keywords_en:".
				string requiredLanguage = "keywords_" + m_Provider.Language.ToLower() + ":";

				if (bSearchAll &&
					m_SearchScope.Subfolders.Count > 0)
				{
					// When the scope has subfolders, the total is the folder count and no server
					// query is sent.
					this.TotalNumberResultsAvail = m_nTotalFolders;
					return;
				}

                // no asset search types, nothing to do
                if (m_AssetTypes.Count == 0)
                    return;


				// build search string based on other search text tokens
				string sSearch = "";

                // single * means all content
				if (!bSearchAll &&
					!IsSearchByAssetID)
                {
                    bool bWasOperator = false;
                    bool bWasFirst = true;

                    foreach (string token in Tokens)
                    {
                        if (token == "*" && Tokens.Count == 1)
                        {
                            break;
                        }

                        // record if we used AND NOT OR as an operator
                        // we'll want to know when we are using text tokens
                        bool bIsOperator = token == "OR" || token == "AND" || token == "NOT";

                        // An implicit AND joins two plain tokens. None is added before the first
                        // token or directly after an operator.
                        if (bIsOperator == false && bWasOperator == false && bWasFirst == false)
                        {
                            sSearch += " AND";
                        }

                        if (bIsOperator == false)
                        {
                            // double quotes must be around the complete string, do not put  *s at the either ends 
                            bool bQuotes = token[0] == '"' && token[token.Length - 1] == '"';

                            if (bQuotes)	// quotes surrounded keywords
                            {
                                // Spaces inside a phrase are escaped so the server keeps the
                                // phrase as one term.
                                string sKeywords = token.Trim('"').Replace(" ", "\\ ");
								sSearch += " (" +                                           // cautious open paren
                                                                               requiredLanguage + sKeywords +       // begin phrase
                                                                  " OR " + requiredLanguage + "*\\|" + sKeywords + "\\|*" +  // first of two in path - no delimiter before
                                                                  " OR " + requiredLanguage + "*\\|" + sKeywords +         // second of two in path - no delimiter after
                                                                  " OR label_en:" + token + 
                                                                  " OR file_extension:" + token
                                                                       + ")";	// cautious close paren
                            }
                            else
                            {
                                sSearch += " (" +
                                                    requiredLanguage + token + "*" +                   // beginning of phrase
                                           " OR " + requiredLanguage + "*\\|" + token + "*" +          // first of two words in path - no seperator before
                                           " OR " + requiredLanguage + "*\\ " + token + "*" +          // second of two words in path - no seperator after
                                           " OR label_en:" + token + "*" +                              // token anywhere in title
                                           " OR label_en:*\\ " + token + "*" +                           // token in second path in title
                                           " OR file_extension:" + token
                                                                       + ")";
                            }
                        }
                        else
                        {
                            // Operators are passed on as they are. A leading or trailing operator
                            // is not checked.
                            sSearch += " " + token;
                        }

                        // record operator use, since next token will use this
                        bWasOperator = bIsOperator;
                        bWasFirst = false;
					}
				}

				// specific category search
                if (!IsSearchByAssetID &&
					m_SearchScope != null &&
					m_SearchScope.Path != null &&
					m_SearchScope.Path != "" &&
					m_SearchScope.Path != m_Provider.RootFolder.Path)
				{
				    // A lone " AND " is never added when there are no keywords, because the search
				    // string may still be empty here.
				    if (sSearch != "")
				    {
					    sSearch += " AND ";
				    }

				    // web search assumes / for path seperator
                    sSearch += "categoryPath:" + m_SearchScope.Path.Replace("\\", "/").Replace(" ", "\\ ").Replace("&", "&amp;").TrimEnd('/');

				    if (!bSearchAll)
				    {
					    // deeper in the tree? then we should make absolutely certain we catch the sub "folders"
					    if (m_SearchScope.Subfolders.Count > 0)
					    {
						    // A trailing '/' before '*' limits the match to paths below this
						    // folder. Without it, sibling paths that share this prefix would match
						    // too.
						    sSearch += "/";
					    }
				    }

				    sSearch += "*";
				}

                // Double quotes become single quotes. Phrase tokens were already unquoted and
                // escaped, but label_en and file_extension still carry the token with its quotes.
                sSearch = sSearch.Replace('"', '\'');

				// no search restrictions, don't search
				if (bSearchAll == false && sSearch == "" && IsSearchByAssetID == false)
					return;

                // online search may not support paging like flash
                if (this.SupportsPaging == false)
                {
                    m_nNextPageToLoad = 0;
                }

                if (!IsSearchByAssetID)
                {
                    //
                    // get the search type, generally used for specific folder searches
                    //
                    if (sSearch != "")
                    {
                        sSearch += " AND ";
                    }
                    sSearch += "(";

                    for (int i = 0; i < m_AssetTypes.Count; i++)
                    {
                        if (i != 0)
                        {
                            sSearch += " OR ";
                        }

                        switch (m_AssetTypes[i])
                        {
                            case AssetType.BitmapPattern:
                                sSearch += "asset_type:patternbitmap";
                                break;
                            case AssetType.ImageList:
                                sSearch += "asset_type:imagelist";
                                break;
                            case AssetType.Font:
                                sSearch += "asset_type:font";
                                break;
                            case AssetType.PhotoFrame:
                                sSearch += "asset_type:framebitmap";
                                break;
                            case AssetType.Photo:
                                sSearch += "asset_type:bitmap";
                                break;
                            case AssetType.PhotoObject:
                                sSearch += "asset_type:photoobject";
                                break;
                            case AssetType.Template:
                                sSearch += "asset_type:template";
                                break;
                            case AssetType.VectorPattern:
                                sSearch += "asset_type:patternvector";
                                break;
                            case AssetType.Vector:
                                // One Vector type covers three server asset types. The parentheses
                                // around the type list keep these ORs from binding to the preceding
                                // AND.
                                sSearch += "asset_type:vector OR asset_type:powerclip_frame OR asset_type:text_frame";
                                break;
                            default:
                                break;
                        }
                    }
                    sSearch += ")";
                }

                // license type
                string sLicenseType = "";
                // Any index other than 1 or 2 sends an empty licence type.
                switch (m_Provider.DisplayContentIndex)
                {
                    case 1:
                        sLicenseType = "premium";
                        break;
                    case 2:
                        sLicenseType = "standard";
                        break;
                }
                // get the search results
                int nResultIndex = 0;
                int nNumResults = 0;
                int cFoundResults = 0;
                int nNumResultsPerPage = 25;
                do
                {   
                    // Pages are m_nNumResultsToGet wide and the server index is 1-based. With 100
                    // per page, page 2 and 30 items already read this pass gives 100*2+30+1 = 231.
                    int nStartResult = m_nNumResultsToGet * m_nNextPageToLoad + nResultIndex + 1;
                   
                    // search everything for a particular asset ID
                    XmlDocument searchResults = null;
                    if (IsSearchByAssetID)
                    {
                        searchResults = m_Provider.DigitalAssetManager.SearchByAssetID(SearchByAssetID);
                        // An asset ID lookup is treated as one hit. nResultIndex then grows by the
                        // node count, so the loop runs a second time only when the cap allows it.
                        cFoundResults = 1;	// that's all you'll get, hopefully not 2 for some reason
                    }
                    else
                    {
                        searchResults = m_Provider.DigitalAssetManager.Search(sSearch, sLicenseType, nStartResult, nNumResultsPerPage, out cFoundResults);
                    }

                    // The total is set on every pass, before the zero check, so an empty result
                    // still reports the folder count.
                    TotalNumberResultsAvail = m_nTotalFolders + cFoundResults;

                    if (cFoundResults <= 0)
                        return;

					// The cap includes the folders, since TotalNumberResultsAvail already adds
					// m_nTotalFolders.
					nNumResults = Math.Min(TotalNumberResultsAvail, m_nNumResultsToGet);

                    int nPassStart = nResultIndex;
                    foreach (XmlNode node in searchResults.SelectNodes("//multiRef | //node"))
                    {
                        if (this.CancellationPending)
                        {
                            break;
                        }

                        // Template results are built differently. A search counts as a template
                        // search whenever Template is among its types, including the ".CDT"
                        // filter.
                        bool bTemplate = m_AssetTypes.Contains(AssetType.Template);
                        WebItemViewModel result = m_Provider.CreateWebItem(node, bTemplate);
                        if (result != null)
                        { 
                            Results.Add(result);
                        }

                        nResultIndex++;
                    }

                    // This moves progress a twentieth of the way toward 95 on each page, so it
                    // never reaches 95 here. StartSearch sets 100 afterwards. Integer division
                    // stops the movement once the gap is under 20.
                    Progress += (95 - Progress) / 20;
                    // A pass that read no result node ends the loop, or the same page would be
                    // asked for again forever.
                    if (this.CancellationPending || nResultIndex == nPassStart)
                    {
                        break;
                    }
                    // The second request asks for the rest of the page. With 100 per page, 25 then
                    // 75, then 100-75 = 25 again. The loop also stops once this reaches zero or
                    // goes negative, which is what happens when m_nNumResultsToGet is 25 or less.
                    nNumResultsPerPage = m_nNumResultsToGet - nNumResultsPerPage;

                    // get the next results if we still have less than the maximum number to show and there are results to get
                    // and we don't already have the maximum number
                } while (m_nTotalFolders + nResultIndex < nNumResults && nNumResultsPerPage > 0);
            }
            catch (Exception) // ignore servers that return invalid XML and continue to process next selected server
            {
                // at this point there is nothing the user can do, its the admin's problem
            }

            // The page advances even after an early return inside the try or a swallowed
            // exception, so the next call asks for the following page. The constructor for
            // non-paging searches, and the SupportsPaging check above, reset it to 0 on each
            // search.
            m_nNextPageToLoad++;
        }



        //
        // utility methods
        //


        public string GetAttribute(XmlNode node, string attribute)
        {
            if (node != null)
            {
                try
                {
                    // This returns null when the node is null or has no such attribute, and also
                    // when the lookup throws.
                    XmlAttribute attributeNode = (XmlAttribute)node.Attributes.GetNamedItem(attribute);
                    if (attributeNode != null)
                    {
                        return attributeNode.Value;
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }
        #endregion
    }


}
