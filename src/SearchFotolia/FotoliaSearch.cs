/*
 * Runs a paged keyword search against Fotolia on a ThreadedSearch worker and turns each returned
 * item into a WebItemViewModel in Results. The constructor fixes the content-type filters, the
 * result cap, the numeric language id sent to the API, and the regional host that replaces the
 * host in affiliation links. OnSearch joins Tokens into one words string and requests 25-item
 * pages. Their offset comes from m_nNextPageToLoad, which keeps counting across calls, so a later
 * call continues from the next page. Cancellation is checked before the query, for each item and
 * after each page. XML-RPC faults and web errors end the search quietly and keep the results
 * already added.
 */
using System.ComponentModel;
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using Providers;
using Providers.Helpers;

namespace SearchFotolia
{
    public class FotoliaSearch : ThreadedSearch
    {
        bool m_bIncludeBitmaps;
        bool m_bIncludeVectors;
        int m_nNumResultsToGet;
        /// <summary>
        /// This counter is never reset, so the page index survives between OnSearch calls.
        /// </summary>
        int m_nNextPageToLoad;
        string m_LangWebSite;
        int m_LangID;

        public FotoliaSearch(IProvider provider, bool bIncludeBitmaps, bool bIncludeVectors, int nNumResultsToGet, string language)
        {
            Provider = provider;

            m_bIncludeVectors = bIncludeVectors;
            m_bIncludeBitmaps = bIncludeBitmaps;

            m_nNumResultsToGet = nNumResultsToGet;

            SupportsPaging = true;
            m_nNextPageToLoad = 0;

            // Map the langauge IDs.
            Hashtable langMapping = new Hashtable();
            langMapping.Add("EN", "us.fotolia.com");
            langMapping.Add("FR", "fr.fotolia.com");
            langMapping.Add("DE", "de.fotolia.com");
            langMapping.Add("ES", "es.fotolia.com");
            langMapping.Add("IT", "it.fotolia.com");
            langMapping.Add("BR", "br.fotolia.com");
            langMapping.Add("JP", "jp.fotolia.com");
            langMapping.Add("PL", "pl.fotolia.com");
            langMapping.Add("RU", "ru.fotolia.com");
            langMapping.Add("CT", "cn.fotolia.com");
            langMapping.Add("CS", "cn.fotolia.com");
            langMapping.Add("TR", "tr.fotolia.com");
            langMapping.Add("KR", "kr.fotolia.com");

            // Lookup is case-sensitive, so "de" falls back to api.fotolia.com. The null test comes
            // first because Hashtable.ContainsKey throws on a null key.
            m_LangWebSite = (language != null && langMapping.ContainsKey(language) ? (string)langMapping[language] : "api.fotolia.com");

            // A null or unlisted code takes the default branch and gets 2. CT and CS share both an
            // id and the cn host.
            switch (language)
            {
                case "FR":
                    m_LangID = 1;
                    break;
                case "DE":
                    m_LangID = 4;
                    break;
                case "ES":
                    m_LangID = 5;
                    break;
                case "IT":
                    m_LangID = 6;
                    break;
                case "BR":
                    m_LangID = 8;
                    break;
                case "JP":
                    m_LangID = 9;
                    break;
                case "PL":
                    m_LangID = 11;
                    break;
                case "RU":
                    m_LangID = 12;
                    break;
                case "CT":
                    m_LangID = 13;
                    break;
                case "CS":
                    m_LangID = 13;
                    break;
                case "TR":
                    m_LangID = 14;
                    break;
                case "KR":
                    m_LangID = 15;
                    break;
                // EN
                default:
                    m_LangID = 2;
                    break;
            }
        }

        ~FotoliaSearch() { }

        public override void OnSearch(object sender, DoWorkEventArgs e)
        {
            // With both content types off, the method returns before any network call and Results
            // stays empty.
            if (!m_bIncludeVectors && !m_bIncludeBitmaps)
                return;

            if (CancellationPending)
                return;

            FotoliaProxy proxy = CookComputing.XmlRpc.XmlRpcProxyGen.Create<FotoliaProxy>();
            try
            {
                Filters filters = new Filters(m_bIncludeVectors, m_bIncludeBitmaps);

                // Tokens "red" and "car" give "red car " with a trailing space. No tokens leave
                // the string empty, and the method returns without querying.
                string strWords = "";
                foreach (string token in Tokens)
                    strWords += (token + " ");

                if (strWords == "")
                    return;

                int nAddedResults = 0;

                int nTotalResults = 0;
                int nLimit = 25;

                do
                {
                    // The post-increment uses the current page and then advances it: page 0 gives
                    // offset 0, page 1 gives 25, page 2 gives 50.
                    int nOffset = nLimit * m_nNextPageToLoad++;
                    SearchParams searchParams = new SearchParams(strWords, m_LangID, nLimit, nOffset, filters);
                    CookComputing.XmlRpc.XmlRpcStruct searchResults = proxy.Search("YOUR_API_KEY", searchParams);
                    nTotalResults = Convert.ToInt32(searchResults["nb_results"]);
                    if (nTotalResults <= 0)
                        break;

                    // Get the total number of results, so we can calculate number of pages to load.
                    TotalNumberResultsAvail = nTotalResults;
                    // Here nTotalResults becomes the target for this call. With 100 available,
                    // none shown, and a cap of 50, it is min(100, 50) = 50. If each page returns
                    // 25 items, the loop stops after the second page, when nAddedResults reaches
                    // 50.
                    nTotalResults = Math.Min(TotalNumberResultsAvail - Results.Count, m_nNumResultsToGet);
                    // Nothing is left to load once every available result is shown.
                    if (nTotalResults <= 0)
                        break;

                    foreach (DictionaryEntry item in searchResults)
                    {
                        if (CancellationPending)
                            break;

                        // Results from XMLRPC seem to be like:
                        //    - Index 0, could be the navigation links.
                        //    - A series of objects.
                        //    - Total number of results (which turns out the 'nb_results' member, after the return objects).
                        if ((item.Key.ToString() == "navigation_links") || (item.Key.ToString() == "nb_results"))
                            continue;

                        CookComputing.XmlRpc.XmlRpcStruct result = (CookComputing.XmlRpc.XmlRpcStruct)item.Value;

                        string strTitle = (string)result["title"];
                        string strThumbnailURL = (string)result["thumbnail_url"];
                        string strThumbnail400URL = (string)result["thumbnail_400_url"];
                        // The link host is rewritten to the regional site. For "DE",
                        // "api.fotolia.com/..." becomes "de.fotolia.com/...". For EN, the us host
                        // maps to itself.
                        string strLinkURL = ((string)result["affiliation_link"])
                                            .Replace("api.fotolia.com", m_LangWebSite)
                                            .Replace("us.fotolia.com", m_LangWebSite);

                        // badge 0 selects the provider's badge, and Fotolia.Badge returns the same
                        // image for any index.
                        WebItemViewModel webResult =
                            new WebItemViewModel(Provider, strTitle, null, strLinkURL, strThumbnail400URL, strThumbnailURL, null, badge: 0);
                        Debug.Assert(m_LogoURI!= null);
                        // Every result shares the single logo URI held by this search.
                        webResult.Logo = m_LogoURI;

                        Results.Add(webResult);
                        nAddedResults++;
                    }

                    // Each page adds 20/target × 100 to Progress. With a target of 50, that is 40
                    // per page.
                    Progress += (20.0 / nTotalResults) * 100.0;  

                    if (CancellationPending)
                        break;

                } while (nAddedResults < nTotalResults);
            }
            catch (CookComputing.XmlRpc.XmlRpcFaultException)
            {
            }
            catch (CookComputing.XmlRpc.XmlRpcException)
            {
            }
            catch (WebException)
            {
            }
        }

        /// <summary>
        /// The provider is set once in the constructor and handed to every result it creates.
        /// </summary>
        public IProvider Provider { get; private set; }

        private System.Uri m_LogoURI = new Uri("pack://application:,,,/SearchFotolia;component/FotoliaLogo.png", UriKind.Absolute);

        #region IObservableSearch Members

        public override bool SupportsFilenameWildcards { get { return false; } }

        #endregion
    }
}
