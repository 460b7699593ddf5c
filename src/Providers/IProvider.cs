/*
 * Declares what every search provider exposes: landing-page text and logo, a Guid identity,
 * availability and library flags, a factory for searches scoped to a folder, root-folder setup,
 * download rejection by asset type, and mapping of result items to local paths.
 */
using System;
using System.Collections.Generic;

namespace Providers
{
    public interface IProvider {
        //Info
        String Title { get; }
        String FeatureID { get; }
        String LandingPageTitle { get; }
        String LandingPageShortText { get; }
        String LandingPageLongText { get; }
        String LandingPageUnavailableTooltip { get; }
        String TradeMarkSymbol { get;}
        Uri Logo { get;}

        object Badge(int badgeIndex);

        // Unique identifier
        Guid Guid { get;  }

        // State
        bool IsAvailable { get; set; }
        bool IsCheckingAvailability { get;  }
        bool IsAlwaysVisible { get; set;}
        bool IsRegisterable { get; }
        bool IsLibrary { get; }
        string Language { get; set; }
        int DisplayContentIndex { get; set; }

        // Search
        ISearch NewSearch(ISearchFolder searchScope, bool bRecursive, List<string> includeFilterList, List<string> includeIfNotFilterList, bool bIncludeFolders, int nNumResultsToGet);
        bool InitializeRootPath(String path);
        ISearchFolder RootFolder { get; }
        ISearchFolder GetFolder(string path);

        //Dlg Support
        bool RejectDownloadRequestAndWarn(AssetType assetType, bool bAutoWarn = true);

        //Local Content
        string GetLocalPath(ISearchResultViewModel item, bool bQuery);

        /// <summary>
        /// Takes the whole result list, where GetLocalPath takes one item and a query flag; each
        /// provider defines both.
        /// </summary>
        bool GetLocalPaths(SearchList<ISearchResultViewModel> items);
    }
}
