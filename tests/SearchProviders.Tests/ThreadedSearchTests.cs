/*
 * Checks two rules of the search base. A start request made while a refresh is still running on
 * the worker is refused and cancels that refresh. Adding a range to a search list raises one add
 * change per item. WaitingSearch holds a run inside the worker until released, so the test can see
 * whether it was cancelled.
 */
using Providers;
using Providers.Helpers;

using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Xunit;

namespace SearchProviders.Tests
{
  /// <summary>
  /// The running and result list rules that every search rests on.
  /// </summary>
  public class ThreadedSearchTests
  {
    /// <summary>
    /// A search whose runs wait for Release and then note whether they were cancelled.
    /// </summary>
    private class WaitingSearch : ThreadedSearch
    {
      /// <summary>
      /// The test signals these events by hand to pause a run part way through. SawCancel records
      /// CancellationPending as it stands after Release is set.
      /// </summary>
      public readonly ManualResetEvent Entered = new ManualResetEvent(false);
      public readonly ManualResetEvent Release = new ManualResetEvent(false);
      public readonly ManualResetEvent Done = new ManualResetEvent(false);
      public bool SawCancel;

      public override void OnSearch(object sender, DoWorkEventArgs e)
      {
        OnRefresh(sender, e);
      }

      public override void OnRefresh(object sender, DoWorkEventArgs e)
      {
        Entered.Set();
        Release.WaitOne();
        SawCancel = CancellationPending;
        Done.Set();
      }
    }

    [Fact]
    public void AStartWhileTheWorkerIsBusyIsRefusedAndStopsTheRefresh()
    {
      WaitingSearch search = new WaitingSearch { Keywords = "red" };
      // Release is set first so the first search run goes straight through without blocking.
      search.Release.Set();
      Assert.True(search.StartSearch(false));

      // Resetting all three events means the waits below only see signals from the refresh.
      search.Entered.Reset();
      search.Release.Reset();
      search.Done.Reset();
      Assert.True(search.RefreshSearch());
      Assert.True(search.Entered.WaitOne(5000));

      Assert.False(search.StartSearch(true));
      search.Release.Set();
      Assert.True(search.Done.WaitOne(5000));
      Assert.True(search.SawCancel);
    }

    [Fact]
    public void ARangeIsAddedAsOneChangeAnItem()
    {
      SearchList<string> list = new SearchList<string>(null);
      List<NotifyCollectionChangedEventArgs> changes = new List<NotifyCollectionChangedEventArgs>();
      list.CollectionChanged += (sender, e) => changes.Add(e);

      list.Add("a");
      list.AddRange(new List<string> { "b", "c" });
      // Traced: "a" lands at 0, then "b" and "c" arrive at 1 and 2 as separate changes, not as one
      // change at 1 holding two items.
      Assert.Equal(new[] { 0, 1, 2 }, changes.Select(change => change.NewStartingIndex));
      Assert.All(changes, change => Assert.Single(change.NewItems));
      Assert.Equal(new[] { "a", "b", "c" }, list);
    }
  }
}
