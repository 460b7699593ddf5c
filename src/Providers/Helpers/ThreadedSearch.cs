/*
 * Runs a keyword search either on a BackgroundWorker or on the caller's thread, and turns the
 * keyword text into tokens and a case-insensitive regular expression for subclasses to match
 * results with. StartSearch and RefreshSearch first call StopSearch, which requests cancellation
 * and unhooks both DoWork handlers, then attach OnSearch or OnRefresh and start the worker; when
 * the worker ends, OnSearchCompleted announces Running and raises SearchCompleted. Keywords feeds
 * Tokens, which feeds RegularExp; both are built lazily and cached until Keywords changes or Reset
 * clears them. Results holds result view models, and OnDispose disposes the disposable ones.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Windows.Controls;
using Cyrofen.Utilities;

namespace Providers.Helpers
{
    /// <summary>
    /// Subclasses supply OnSearch and may override OnRefresh, Scope and the Supports flags that
    /// shape CanSearch and Tokens.
    /// </summary>
    public abstract class ThreadedSearch : PropertyChangeNotifier, ISearch
    {
        /// <summary>
        /// One worker serves every asynchronous run; a DoWork handler is added per start and
        /// removed by StopSearch, so each run invokes just one handler.
        /// </summary>
        private BackgroundWorker _worker;
        private double _Progress = 0.0;
        private string _Keywords;
        private string m_SearchByAssetID;
        /// <summary>
        /// Caches for Tokens and RegularExp; null means rebuild on the next read, and the Keywords
        /// setter and Reset set them back to null.
        /// </summary>
        private List<string> m_Tokens = null;
        private Regex m_RegEx = null;
        /// <summary>
        /// Does the search: after an asynchronous start it runs on the worker thread and sees a
        /// stop request through CancellationPending; after a synchronous start it runs on the
        /// caller's thread, where CancellationPending stays false.
        /// </summary>
        public abstract void OnSearch(object sender, DoWorkEventArgs e);

        public ThreadedSearch()
        {
            _worker = new BackgroundWorker();
            // CancelAsync in StopSearch throws InvalidOperationException unless this is set.
            _worker.WorkerSupportsCancellation = true;
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnSearchCompleted);
            Results = new SearchList<ISearchResultViewModel>();
        }

        protected override void OnDispose()
        {
            foreach (ISearchResultViewModel item in Results)
            {
                // Only items that implement IDisposable are disposed; the list is emptied
                // afterwards either way.
                if (item is IDisposable)
                {
                    ((IDisposable)item).Dispose();
                }
            }
            Results.Clear();
        }

        public bool StartSearch(bool bAsync)
        {
            // Detaches any handler left from an earlier start, so the worker never runs OnSearch
            // and OnRefresh together, and asks a running search to stop.
            StopSearch();

            // As in RefreshSearch, an asynchronous start waits for no previous run to end: while
            // the worker is still busy RunWorkerAsync would throw, so the start is refused.
            if (CanSearch && !(bAsync && Running))
            {
                AsyncSearch = bAsync;
                if (bAsync)
                {
                    _worker.DoWork += new DoWorkEventHandler(OnSearch);
                    _worker.RunWorkerAsync();
                    // Announced right after the start, while the worker is busy, so listeners read
                    // true.
                    NotifyPropertyChanged("Running");
                }
                else
                {
                    // This path never uses the worker, so neither OnSearchCompleted nor
                    // SearchCompleted follows it, and the call returns only after OnSearch
                    // finishes.
                    OnSearch(this, new DoWorkEventArgs(null));
                }
                return true;
            }
            return false;
        }

        public bool RefreshSearch()
        {
            StopSearch();

            if (CanSearch && !Running)
            {
                // A refresh always runs on the worker, so StopSearch can cancel it.
                AsyncSearch = true;
                _worker.DoWork += new DoWorkEventHandler(OnRefresh);
                _worker.RunWorkerAsync();
                NotifyPropertyChanged("Running");
                return true;
            }
            return false;
        }

        public bool StopSearch()
        {
            // Only sets the worker's cancellation flag; a running handler goes on until it reads
            // CancellationPending and returns, so Running can stay true after this call.
            _worker.CancelAsync();

            // de-register event in case of external caller when search stopped OnSearch is not completed and event is not de-registered.
            _worker.DoWork -= new DoWorkEventHandler(OnSearch);
            // Removing a delegate that was never added does nothing, so both removals run on every
            // call.
            _worker.DoWork -= new DoWorkEventHandler(OnRefresh);
            return true;
        }

        public void Reset()
        {
            // Writes the field rather than Keywords, so no CanSearch change is announced, and a
            // null keyword stays null; the next two assignments clear the cached regex and tokens.
            if (_Keywords != null) _Keywords = "";
            RegularExp = null;
            Tokens = null;
            Title = null;
        }

        public virtual void ListenForChanges(bool bListen)
        {}

        private void OnSearchCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // BackgroundWorker marks itself not busy before raising RunWorkerCompleted, so
            // listeners reading Running here see false.
            NotifyPropertyChanged("Running");

            if (SearchCompleted != null)
            {
                // An exception from a SearchCompleted handler stops any later handlers from being
                // called and goes no further.
                try
                {
                    SearchCompleted(this, new EventArgs());
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Runs on the worker thread when RefreshSearch starts it and does nothing unless a
        /// subclass overrides it.
        /// </summary>
        public virtual void OnRefresh(object sender, DoWorkEventArgs e)
        { }

        public string Title { get; set; }
        public string TradeMarkSymbol { get; set; }
        public bool SupportsPaging { get; set; }
        public int TotalNumberResultsAvail { get; set; }
        public virtual int DisplayContentIndex { get { return 0; } }
        #region Properties
        //***********************************************************
        //  Properties
        //***********************************************************
        public bool Running { get { return _worker.IsBusy; } }
        /// <summary>
        /// False for a synchronous run even after StopSearch, because only the worker carries the
        /// flag.
        /// </summary>
        public bool CancellationPending { get { return AsyncSearch && _worker.CancellationPending; } }
        public SearchList<ISearchResultViewModel> Results
        {
            get;
            protected set;
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads: non-empty Keywords, or an asset ID
        /// search the subclass supports; empty Keywords with SearchByAssetID "A1" passes only when
        /// SupportsSearchByAssetID is true.
        /// </summary>
        public bool CanSearch { get { return Keywords != null && Keywords.Length > 0 || (SupportsSearchByAssetID && IsSearchByAssetID); } }
        public virtual bool CanAcceptFileDrops { get { return false; } }
        public virtual ISearchFolder Scope { get { return null; } }
        public virtual bool SupportsFilenameWildcards { get { return true; } }
        public virtual bool SupportsSearchByAssetID { get { return false; } }
        public bool IncludeNonBrowsable{ get; set; }
        /// <summary>
        /// Set by each start; CancellationPending reads it.
        /// </summary>
        private bool AsyncSearch { get; set; }

        public string Keywords
        {
            get { return _Keywords; }
            set 
            { 
                // Only a real change drops the cached Tokens and RegularExp and announces
                // CanSearch.
                if (value != _Keywords)
                {
                    _Keywords = value;
                    m_Tokens = null;
                    m_RegEx = null;
                    NotifyPropertyChanged("CanSearch");
                }
            }
        }

        public bool IsSearchByAssetID
        {
            get { return SearchByAssetID != null && SearchByAssetID.Length > 0; }
        }

        public string SearchByAssetID
        {
            get { return m_SearchByAssetID; }
            set
            {
                if (value != m_SearchByAssetID)
                {
                    m_SearchByAssetID = value;
                    NotifyPropertyChanged("CanSearch");
                }
            }
        }

        public double Progress
        {
            get
            {
                return _Progress;
            }
            set
            {
                _Progress = value;

                // With no ProgressChanged subscriber the value is stored but nothing is announced,
                // not even the TotalNumberResultsAvail change.
                if (ProgressChanged != null)
                {
                    NotifyPropertyChanged("TotalNumberResultsAvail");
                    ProgressChanged(this, new EventArgs());
                }
            }
        }

        public bool IsBrowsing
        {
            get
            {
                // Only the exact text "*.*" counts; "*.* x" or " *.*" does not.
                if (Keywords == "*.*")
                    return true;
                else
                    return false;
            }
        }

        public List<string> Tokens
        {
            get 
            {
                // Parsed once per Keywords value; a null result is not cached, so it is worked out
                // again on every read.
                if (m_Tokens == null) 
                {
                    if (Keywords == null) return null;

                    // Lowercases the text, spells the operator signs out as upper-case words and
                    // splits on single spaces, leaving empty entries where spaces were doubled:
                    // "+Cat -dog" becomes "AND cat  NOT dog", then AND, cat, "", NOT, dog. A
                    // hyphen inside a word, as in "e-mail", splits it into e NOT mail.
                    string[] tokens = Keywords.ToLower().Replace("+", " AND ").Replace("-", " NOT ").Replace("|", " OR ").Trim().Split(' ');

                    // start and end mark the first and last entry that is not an operator (an
                    // empty entry counts), so operators at either end are dropped; in the example
                    // above start is 1 and end is 4.
                    int start = -1;
                    int end = -1;
                    for (int i = 0; i < tokens.Length; i++)
                    {
                        // make sure the "and" "not" and "or" stay that way
                        if (String.Compare(tokens[i], "AND", true) == 0 ||
                            String.Compare(tokens[i], "NOT", true) == 0 ||
                            String.Compare(tokens[i], "OR", true) == 0)
                            tokens[i] = tokens[i].ToUpper();
                        else
                        {
                            if (start == -1)
                                start = i;
                            end = i;
                        }
                    }

                    // Keywords made only of operators give null; an empty Keywords gives a single
                    // empty entry and so an empty list.
                    if (start == -1) return null;

                    m_Tokens = new List<string>();

                    // A token holding a double quote opens a phrase, which closes at the next
                    // token holding a quote, at once if the opening token holds two quotes or is
                    // the last, or at end; its words are joined by single spaces and keep their
                    // quotes, so "Big Red" car (with quotes) gives "big red" and car.
                    bool bInsideQuotes = false;
                    bool bQuotesClosed = false;
                    string quotedString = "";
                    for (int i = start; i <= end; i++)
                    {
                        // Skipping empty entries here also collapses repeated spaces inside a
                        // phrase to one.
                        if (tokens[i].Length == 0) continue;
                        int quoteIndex = tokens[i].IndexOf('"');
                        if (quoteIndex != -1)
                        {
                            if (!bInsideQuotes)
                            {
                                bInsideQuotes = true;
                                if (tokens[i].IndexOf('"', quoteIndex+1) != -1 || i == end)
                                    bQuotesClosed = true;
                            }
                            else
                                bQuotesClosed = true;
                        }
                        if (bInsideQuotes)
                        {
                            quotedString += tokens[i];
                            if (bQuotesClosed || i == end)
                            {
                                m_Tokens.Add(quotedString);
                                quotedString = "";
                                bInsideQuotes = false;
                                bQuotesClosed = false;
                            }
                            else
                                quotedString += " ";
                            continue;
                        }
                        else if (!SupportsFilenameWildcards && (tokens[i].StartsWith("*.") || tokens[i].EndsWith(".*")))
                            continue;

                        // Unquoted file-name patterns such as *.txt or report.* were skipped above
                        // when SupportsFilenameWildcards is false; all other entries, operators
                        // included, are kept in order.
                        m_Tokens.Add(tokens[i]);
                    }
                }
                return m_Tokens; 
            }
            set
            {
                // Assigning null makes the next read parse Keywords again; RegularExp keeps its
                // own cache.
                m_Tokens = value;
            }
        }

        public Regex RegularExp
        {
            get 
            {
                if (m_RegEx == null)
                {
                    if (Tokens == null) return null;

                    // bOr and bNot carry an operator to the next word only and are cleared after
                    // it; AND is the default and is skipped, and if OR and NOT both come before a
                    // word, OR wins.
                    bool bOr = false;
                    bool bNot = false;
                    string search = "";
                    foreach (string token in Tokens)
                    {
                        if (token.Length == 0) continue;
                        if (String.Compare(token, "AND", true) == 0)
                        {
                            continue;
                        }
                        else if (String.Compare(token, "OR", true) == 0)
                        {
                            bOr = true;
                        }
                        else if (String.Compare(token, "NOT", true) == 0)
                        {
                            bNot = true;
                        }
                        else
                        {
                            string tok = token;
                            if (token.IndexOf('"') != -1)
                            {
                                // A phrase must match as whole words with any whitespace between
                                // them, so "\"big red\"" matches "big   red" but not "bigred".
                                tok = "(?<!\\w)" + Wildcards(token.Replace("\"", "")).Replace("\\ ", "\\s+") + "(?!\\w)";
                            }
                            else
                            {
                                tok = Wildcards(token);
                            }

                            // Terms fold from the left: everything built so far becomes one group
                            // that the new term joins, so a b | c means (a and b) or c.
                            if (search.Length > 0)
                            {
                                // For NOT, the lookbehind and lookahead reject a match with the
                                // word anywhere before or after it on the same line, since . does
                                // not cross line breaks; for AND, the two alternatives accept the
                                // terms in either order. cat NOT dog gives
                                // (?<!dog.*?)((\W|\s|^)cat)(?!.*?dog).
                                string temp = "(" + search + ")";
                                if (bOr == true)
                                {
                                    // a | b
                                    search = temp + "|(\\W|\\s|^)" + tok;
                                }
                                else if (bNot == true)
                                {
                                    // a !b
                                    search = "(?<!" + tok + ".*?)" + temp + "(?!.*?" + tok + ")";
                                }
                                else
                                {
                                    // "a b"
                                    search = temp + "(?=.*?" + tok + ")|" + tok + "(?=.*?" + temp + ")";
                                }
                            }
                            else
                            {
                                // The first term must start at the beginning of the text or after
                                // a non-word character, so cat matches "a cat" but not "bobcat";
                                // only the first term and OR alternatives carry this prefix.
                                search = "(\\W|\\s|^)" + tok;
                            }

                            bOr = false;
                            bNot = false;
                        }
                    }
                    // IgnoreCase lets the lower-cased tokens match text of any case; an empty
                    // Tokens list leaves the pattern empty, which matches any text.
                    m_RegEx = new Regex(search, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                }
                return m_RegEx; 
            }

            set
            {
                m_RegEx = value;
            }
        }
        #endregion Properties

        /// <summary>
        /// A keyword as a regex: its characters stand for themselves, but "*" matches any run of
        /// characters and "?" any one, as in file names.
        /// </summary>
        private static string Wildcards(string keyword)
        {
            // rep*.doc escapes to rep\*\.doc and becomes rep.*\.doc.
            return Regex.Escape(keyword).Replace("\\*", ".*").Replace("\\?", ".");
        }

        #region Events
        //***********************************************************
        //  Events
        //***********************************************************
        public event EventHandler<EventArgs> ProgressChanged;
        /// <summary>
        /// Raised only when a worker run ends, from OnSearchCompleted.
        /// </summary>
        public event EventHandler<EventArgs> SearchCompleted;
        #endregion Events
    }
}
