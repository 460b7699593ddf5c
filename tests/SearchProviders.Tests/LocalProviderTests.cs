/*
 * Tests the local search plug-in through the shared SearchProviders instance: how keyword text is
 * split into tokens and a file-name pattern, how the application folder picks built-in template
 * categories, how XML sidecar files supply template metadata, and how folders list and refresh
 * their subfolders. xUnit builds a new test-class instance for each test, so each test gets its
 * own empty temp folder from the constructor, and Dispose deletes that folder recursively.
 * Providers that must not carry state between tests are created fresh by reflection rather than
 * taken from the singleton.
 */
using Cyrofen.Utilities;
using Providers;
using Providers.Helpers;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;

namespace SearchProviders.Tests
{
  /// <summary>
  /// The local plug-in as SearchProviders loads it from the Searches folder.
  /// </summary>
  public class LocalProviderTests : IDisposable
  {
    /// <summary>
    /// A new GUID per instance keeps each test's folder separate, including when tests run in
    /// parallel.
    /// </summary>
    private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "LocalProviderTests_" + Guid.NewGuid().ToString("N"));

    public LocalProviderTests()
    {
      Directory.CreateDirectory(m_Folder);
    }

    public void Dispose()
    {
      Directory.Delete(m_Folder, true);
    }

    private static IProvider Local
    {
      get { return global::Providers.SearchProviders.Instance.LocalSearchProvider; }
    }

    /// <summary>
    /// A fresh LocalProvider, whose built-in categories follow the application folder it sees first.
    /// </summary>
    private static ITemplateProvider NewLocalProvider(string appFolder)
    {
      // AppBoxInfo is a shared singleton, so it is set before construction; a fresh instance is
      // created because the shared provider would keep whatever folder it saw first. This requires
      // the plug-in type to have a public parameterless constructor.
      AppBoxInfo.GetInstance().AppCurrentLangAppFolder = appFolder;
      return (ITemplateProvider)Activator.CreateInstance(Local.GetType());
    }

    private static ThreadedSearch NewSearch(string folder, string keywords)
    {
      ISearch search = Local.NewSearch(Local.GetFolder(folder), true, new List<string> { ".CDT" }, new List<string>(), false, 100);
      search.Keywords = keywords;
      // The cast relies on the local provider returning a ThreadedSearch, the type that exposes
      // Tokens and RegularExp.
      return (ThreadedSearch)search;
    }

    [Fact]
    public void SearchProvidersLoadsTheLocalProviderFromTheSearchesFolder()
    {
      Assert.Equal("SearchLocal.LocalProvider", Local.GetType().FullName);
      string searches = Path.Combine(Path.GetDirectoryName(typeof(IProvider).Assembly.Location), "Searches");
      Assert.Equal(Path.Combine(searches, "SearchLocal.dll"), Local.GetType().Assembly.Location);
    }

    [Fact]
    public void KeywordsBecomeTokensAndAPattern()
    {
      // "+" becomes AND, and the pattern needs both words in any order: "a car in red.cdt"
      // matches, "red.cdt" lacks car.
      ThreadedSearch search = NewSearch(m_Folder, "red+car");
      Assert.Equal(new[] { "red", "AND", "car" }, search.Tokens);
      Assert.Matches(search.RegularExp, "a car in red.cdt");
      Assert.DoesNotMatch(search.RegularExp, "red.cdt");

      search = NewSearch(m_Folder, "red -car");
      Assert.Equal(new[] { "red", "NOT", "car" }, search.Tokens);
      Assert.Matches(search.RegularExp, "red.cdt");
      Assert.DoesNotMatch(search.RegularExp, "red car.cdt");

      search = NewSearch(m_Folder, "red|blue");
      Assert.Equal(new[] { "red", "OR", "blue" }, search.Tokens);
      Assert.Matches(search.RegularExp, "blue.cdt");

      // Plain spaces need every word: "red car blue.cdt" fails because flyer is missing.
      search = NewSearch(m_Folder, "red car flyer");
      Assert.Matches(search.RegularExp, "flyer red car.cdt");
      Assert.DoesNotMatch(search.RegularExp, "red car blue.cdt");

      search = NewSearch(m_Folder, "red car -blue");
      Assert.Matches(search.RegularExp, "red car green.cdt");
      Assert.DoesNotMatch(search.RegularExp, "red car blue.cdt");

      // A quoted phrase is lowercased and kept with its quotes; "big   red" matches, so runs of
      // whitespace are allowed between its words, but "bigred" does not.
      search = NewSearch(m_Folder, "\"Big Red\" flyer");
      Assert.Equal(new[] { "\"big red\"", "flyer" }, search.Tokens);
      Assert.Matches(search.RegularExp, "flyer big   red.cdt");
      Assert.DoesNotMatch(search.RegularExp, "flyer bigred.cdt");

      search = NewSearch(m_Folder, "*.cdt");
      Assert.Equal(new[] { "*.cdt" }, search.Tokens);
      Assert.Matches(search.RegularExp, "anything.cdt");

      // "(" is matched literally, so "red car.cdt" fails for lack of a parenthesis.
      search = NewSearch(m_Folder, "(red");
      Assert.Matches(search.RegularExp, "(red) car.cdt");
      Assert.DoesNotMatch(search.RegularExp, "red car.cdt");

      // Input made only of operators leaves no search terms and yields null for both tokens and
      // pattern.
      search = NewSearch(m_Folder, "AND OR");
      Assert.Null(search.Tokens);
      Assert.Null(search.RegularExp);
    }

    [Fact]
    public void TheApplicationFolderPicksTheBuiltInCategories()
    {
      ITemplateProvider draw = NewLocalProvider(Path.Combine(m_Folder, "Draw"));
      Assert.Contains("flyer", draw.GetTemplateTypes());
      Assert.Contains("retail", draw.GetTemplateIndustries());

      // A folder named Designer gets a different built-in set, and the Draw categories such as
      // flyer are absent from it.
      ITemplateProvider other = NewLocalProvider(Path.Combine(m_Folder, "Designer"));
      Assert.Contains("iso", other.GetTemplateTypes());
      Assert.Contains("mechanical", other.GetTemplateIndustries());
      Assert.DoesNotContain("flyer", other.GetTemplateTypes());
    }

    [Fact]
    public void MetadataFilesGiveTemplatesTheirCategories()
    {
      ITemplateProvider provider = NewLocalProvider(Path.Combine(m_Folder, "Draw"));
      provider.Language = "DE";
      string template = Path.Combine(m_Folder, "sale.cdt");
      File.WriteAllText(template, "");
      // Because Language is DE, Title_DE is used instead of Title; the sidecar has no page size,
      // so PageSizeName reads "notset", and CoreVersion becomes FileFormatVersion 1700. The
      // sidecar's type and industry also join the provider's category lists.
      File.WriteAllText(template + ".xml", "<Template Title=\"Sale\" Title_DE=\"Ausverkauf\" Type=\"banner\" Industry=\"garden\" CoreVersion=\"1700\" />");
      string bare = Path.Combine(m_Folder, "bare.cdt");
      File.WriteAllText(bare, "");

      CachedMetaData metaData = provider.GetCachedMetaData(template);
      Assert.Equal("Ausverkauf", metaData.Title);
      Assert.Equal("banner", metaData.Type);
      Assert.Equal("garden", metaData.Industry);
      Assert.Equal("notset", metaData.PageSizeName);
      Assert.Equal(1700, metaData.FileFormatVersion);
      Assert.Contains("banner", provider.GetTemplateTypes());
      Assert.Contains("garden", provider.GetTemplateIndustries());
      // A template without a sidecar .xml yields null metadata rather than an empty record.
      Assert.Null(provider.GetCachedMetaData(bare));
    }

    [Fact]
    public void FoldersListTheirVisibleSubfoldersAndRefresh()
    {
      Directory.CreateDirectory(Path.Combine(m_Folder, "beta"));
      Directory.CreateDirectory(Path.Combine(m_Folder, "Alpha"));
      // The dot-prefixed folder is expected to be left out, and the files are not listed as
      // subfolders.
      Directory.CreateDirectory(Path.Combine(m_Folder, ".hidden"));
      File.WriteAllText(Path.Combine(m_Folder, "file.cdt"), "");

      FileSystemFolder folder = (FileSystemFolder)Local.GetFolder(m_Folder);
      // "Alpha" sorts before "beta", so the ordering ignores case.
      Assert.Equal(new[] { "Alpha", "beta" }, folder.Subfolders.Select(subfolder => subfolder.Title));
      // The lookup ignores case and returns the same cached instance.
      Assert.Same(folder.Subfolders[0], folder.FindSubfolder(Path.Combine(m_Folder, "ALPHA")));

      List<string> changed = new List<string>();
      folder.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
      Directory.CreateDirectory(Path.Combine(m_Folder, "Gamma"));
      // Subfolders is cached: a folder created on disk stays unseen until RefreshSubFolders runs,
      // which raises PropertyChanged once for "Subfolders".
      Assert.Equal(2, folder.Subfolders.Count);
      folder.RefreshSubFolders();
      Assert.Equal(new[] { "Subfolders" }, changed);
      Assert.Equal(new[] { "Alpha", "beta", "Gamma" }, folder.Subfolders.Select(subfolder => subfolder.Title));
    }
  }
}
