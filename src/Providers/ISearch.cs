/*
 * Declares a search that holds keywords, scope and title, runs in the background or synchronously,
 * fills a result list with optional paging, reports progress by polling or events, and can watch
 * for new local items.
 */
using System;

namespace Providers {
    public interface ISearch {

        // Properties
        String Keywords { get; set; }
        String SearchByAssetID { get; set; }
        String Title { get; set; }
        string TradeMarkSymbol { get; set; }
        bool IncludeNonBrowsable { get; set; }

        bool CanAcceptFileDrops { get; }
        ISearchFolder Scope { get; }
        bool CanSearch { get; }
        bool Running { get; }

        // Results
        SearchList<ISearchResultViewModel> Results { get; }
        bool SupportsPaging { get;  }
        int TotalNumberResultsAvail { get; }
        int DisplayContentIndex { get; }

        // Methods
        bool StartSearch(bool bAsync = true);
        bool RefreshSearch();
        bool StopSearch();
        void Reset();
        bool CancellationPending { get; }

        // Progress, via Polling or Notifications
        double Progress { get; }

        // Monitor for additional local items
        void ListenForChanges(bool bListen);

        // Events.
        event EventHandler<EventArgs> ProgressChanged;
        event EventHandler<EventArgs> SearchCompleted;
    }
}
