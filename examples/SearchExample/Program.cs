/*
 * Demonstrates the provider setup in the order it needs. The AppBoxInfo singleton is filled in
 * before SearchProviders.Initialize receives it. The online content provider is given its asset
 * manager and the template provider its supported format before any search starts. Each provider
 * is printed, then the three searches run one after another on the main thread. The template and
 * online searches poll shared state through WaitFor before printing. The exit code is 2 for a
 * wrong argument count and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using ContentService;
using Cyrofen.Utilities;
using Providers;

namespace SearchExample
{
    /// <summary>
    /// Does the host application's part: fills in the installation facts, sets the providers going
    /// from the Searches folder, hands the online provider its asset manager, and runs a local, a
    /// template and an online search, printing what each finds.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly one argument, the content folder, is accepted; anything else prints the
            // usage line to standard error and ends with exit code 2.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SearchExample <folder>");
                return 2;
            }

            // A relative argument is resolved against the current directory, so every path stored
            // below and the local search folder are absolute.
            string folder = Path.GetFullPath(args[0]);
            AppBoxInfo boxInfo = AppBoxInfo.GetInstance();
            boxInfo.AppLangDir = "EN";
            boxInfo.CanUseInternet = true;
            boxInfo.AppInstalledContentDir = folder;
            boxInfo.AppCurrentLangAppFolder = Path.Combine(folder, "Draw");
            boxInfo.AppUserPathDir = "SearchExample";
            // FileUtils.DownloadContentFileName saves downloaded fonts under User\Fonts and .CDT
            // templates under User\Templates of this folder.
            boxInfo.AppUserContentDir = Path.Combine(folder, "User");

            SearchProviders providers = SearchProviders.Instance;
            providers.Initialize(boxInfo, true);
            // The catalog folder sits beside the executable, not in the current directory or the
            // content folder.
            string catalog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog");
            ((ICyrofenContentProvider)providers.CyrofenContentSearchProvider).DigitalAssetManager = new CatalogAssetManager(catalog);
            ((ITemplateProvider)providers.TemplateSearchProvider).FileFormatVersionSupported = 1600;

            // A provider that is null prints as "none" with an empty title.
            Console.WriteLine("Providers:");
            PrintProvider("local", providers.LocalSearchProvider);
            PrintProvider("templates", providers.TemplateSearchProvider);
            PrintProvider("online content", providers.CyrofenContentSearchProvider);
            foreach (IProvider provider in providers.OnlineLibraryProviders)
            {
                PrintProvider("online library", provider);
            }
            foreach (IProvider provider in providers.ContentDiscProviders)
            {
                PrintProvider("content disc", provider);
            }

            IProvider local = providers.LocalSearchProvider;
            // Searches the content folder as the local provider's folder object, passing a list
            // with only the ".CDT" extension.
            ISearch localSearch = local.NewSearch(local.GetFolder(folder), true, new List<string> { ".CDT" }, new List<string>(), false, 100);
            localSearch.Keywords = "flyer";
            localSearch.StartSearch(false);
            PrintResults("Local search for \"flyer\"", localSearch);

            ITemplateSearch templateSearch = ((ITemplateProvider)providers.TemplateSearchProvider).NewTemplateSearch(null);
            templateSearch.Keywords = "*.*";
            templateSearch.TemplateType = "flyer";
            templateSearch.StartSearch(false);
            // Waits until Progress reaches 100 or 30 seconds pass, then prints whatever results
            // exist, finished or not.
            WaitFor(() => templateSearch.Progress >= 100);
            PrintResults("Templates of type \"flyer\"", templateSearch);

            IProvider online = providers.CyrofenContentSearchProvider;
            // Waits until the provider is available or has finished checking; after a failed check
            // the search still runs.
            WaitFor(() => online.IsAvailable || !online.IsCheckingAvailability);
            ISearch onlineSearch = online.NewSearch(online.RootFolder, true, new List<string> { ".CDT" }, new List<string>(), false, 25);
            onlineSearch.Keywords = "sale";
            onlineSearch.StartSearch(false);
            PrintResults("Online search for \"sale\"", onlineSearch);
            return 0;
        }

        static void PrintProvider(string role, IProvider provider)
        {
            Console.WriteLine("  {0}: {1} {2}", role, provider == null ? "none" : provider.GetType().FullName, provider == null ? "" : provider.Title);
        }

        static void PrintResults(string heading, ISearch search)
        {
            // The count is read once, before the results are listed.
            Console.WriteLine("{0}: {1} result(s)", heading, search.Results.Count);
            foreach (ISearchResultViewModel result in search.Results)
            {
                Console.WriteLine("  {0}  ({1})", result.Title, result.URI);
            }
        }

        /// <summary>
        /// The shared workers report through events; this waits for them, 30 seconds at most.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            // 300 checks with 100 ms sleeps give at most 30 seconds. A condition that is already
            // true returns at once, and a timeout returns silently with nothing to tell the
            // caller.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }
    }
}
