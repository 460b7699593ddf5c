/*
 * Tests NetworkContentDatabase against a real SQLite Content.db. The class fixture builds the
 * database once in a temp content root from the NetworkContentDatabase.sql schema, which must sit
 * next to the test assembly. xUnit shares that fixture among all the tests in the class, and they
 * only read from it. Queries start with Begin* or Search* methods that return a DbDataReader, and
 * ReadNext drains the reader and closes it after the last row. The expected ID sets follow from
 * the keyword, folder and category rows inserted below.
 */
using Microsoft.Data.Sqlite;
using SearchOnline;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;


namespace SearchProviders.Tests
{
  /// <summary>
  /// Builds Content.db once in a temp content root from the shipped schema:
  /// folders '' (1), Templates (2), Templates/Business (3), Templates/Business/Cards (4) and
  /// Clipart (5, not browsable), with six files, their categories and some titles.
  /// </summary>
  public class NetworkContentDatabaseFixture : IDisposable
  {
    public string Root { get; private set; }
    public NetworkContentDatabase Database { get; private set; }

    public NetworkContentDatabaseFixture()
    {
      Root = Path.Combine(Path.GetTempPath(), "NetworkContentDatabaseTests_" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Root);
      // DatabaseLocation is derived from ContentRoot as Content.db in the root; opening the
      // connection creates that file, and the schema script then builds the tables.
      Database = new NetworkContentDatabase { ContentRoot = Root };

      string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetworkContentDatabase.sql"));
      using (SqliteConnection connection = new SqliteConnection("Data Source=" + Database.DatabaseLocation))
      {
        connection.Open();
        Execute(connection, schema);

        // Each row gives ID, RelativePath and Browsable; the root has the empty path, and Clipart
        // is the only folder with Browsable 0.
        object[][] folders = { new object[] { 1, "", 1 }, new object[] { 2, "Templates", 1 },
                               new object[] { 3, "Templates/Business", 1 }, new object[] { 4, "Templates/Business/Cards", 1 },
                               new object[] { 5, "Clipart", 0 } };
        foreach (object[] row in folders)
          Execute(connection, "INSERT INTO Folders(ID, RelativePath, Browsable) VALUES ($p0, $p1, $p2)", row);

        // Each row gives ID, FolderID, FileName and Keywords. Cat.png and Notes.txt are not
        // templates, Invoice.CDT has an upper-case extension for the case test, and o'brien
        // carries a quote for the quoting test.
        object[][] files = { new object[] { 1, 2, "Brochure.cdt", "brochure leaflet red" },
                             new object[] { 2, 3, "Letterhead.cdt", "letter business blue" },
                             new object[] { 3, 4, "Card.cdt", "business card red" },
                             new object[] { 4, 5, "Cat.png", "cat animal" },
                             new object[] { 5, 3, "Notes.txt", "o'brien memo big red" },
                             new object[] { 6, 4, "Invoice.CDT", "business invoice" } };
        foreach (object[] row in files)
          Execute(connection, "INSERT INTO Files(ID, FolderID, FileName, Keywords) VALUES ($p0, $p1, $p2, $p3)", row);

        // Kind 0 is Type, 1 Industry
        object[][] categories = { new object[] { 1, 0, "Brochure" }, new object[] { 1, 1, "Retail" },
                                  new object[] { 2, 0, "Letterhead" }, new object[] { 2, 1, "Legal" },
                                  new object[] { 3, 0, "Business Card" }, new object[] { 3, 1, "Retail" },
                                  new object[] { 6, 0, "Invoice" }, new object[] { 6, 1, "Legal" } };
        foreach (object[] row in categories)
          Execute(connection, "INSERT INTO Categories(FileID, Kind, Name) VALUES ($p0, $p1, $p2)", row);

        object[][] titles = { new object[] { 1, "en", "Spring Brochure" }, new object[] { 1, "de", "Frühlingsbroschüre" },
                              new object[] { 2, "de", "Briefkopf" }, new object[] { 3, "en", "Red Card" } };
        foreach (object[] row in titles)
          Execute(connection, "INSERT INTO Titles(FileID, Language, Title) VALUES ($p0, $p1, $p2)", row);
      }
    }

    /// <summary>
    /// Values bind to the parameters $p0, $p1 and onward in order, so each SQL text must use
    /// exactly those names.
    /// </summary>
    private static void Execute(SqliteConnection connection, string sql, params object[] values)
    {
      using (SqliteCommand command = connection.CreateCommand())
      {
        command.CommandText = sql;
        for (int i = 0; i < values.Length; i++)
          command.Parameters.AddWithValue("$p" + i, values[i]);
        command.ExecuteNonQuery();
      }
    }

    public void Dispose()
    {
      // pooled connections keep the file open
      SqliteConnection.ClearAllPools();
      Directory.Delete(Root, true);
    }
  }

  public class NetworkContentDatabaseTests : IClassFixture<NetworkContentDatabaseFixture>
  {
    private readonly NetworkContentDatabaseFixture m_Fixture;
    private readonly NetworkContentDatabase m_Database;

    public NetworkContentDatabaseTests(NetworkContentDatabaseFixture fixture)
    {
      m_Fixture = fixture;
      m_Database = fixture.Database;
    }

    // reads every file ID and checks ReadNext closed the reader at the end
    private List<int> Ids(DbDataReader reader)
    {
      List<int> ids = new List<int>();
      int fileID, folderID;
      string fileName;
      while (m_Database.ReadNext(reader, out fileID, out fileName, out folderID))
        ids.Add(fileID);
      // A null reader is accepted because an unavailable database gives no reader. The IDs are
      // sorted, so these checks do not depend on row order.
      Assert.True(reader == null || reader.IsClosed);
      ids.Sort();
      return ids;
    }

    private string InRoot(params string[] names)
    {
      return Path.Combine(m_Fixture.Root, Path.Combine(names));
    }

    [Fact]
    public void BrowseByFolder_ListsTheFolderOrAllFilesForNull()
    {
      // Folder 4 holds files 3 and 6. With null, all six are returned, including the non-browsable
      // Clipart file and the non-template files.
      Assert.Equal(new[] { 3, 6 }, Ids(m_Database.BeginBrowseByFolder(4)));
      Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, Ids(m_Database.BeginBrowseByFolder(null)));
    }

    [Fact]
    public void SingleKeyword_WildcardExtensionIgnoresCaseAndKeepsToFolder()
    {
      // "*.cdt" matches Invoice.CDT despite its case and excludes Cat.png and Notes.txt, giving 1,
      // 2, 3 and 6. Limited to folder 4, only 3 and 6 remain.
      Assert.Equal(new[] { 1, 2, 3, 6 }, Ids(m_Database.SearchBySingleKeyword("*.cdt", null)));
      Assert.Equal(new[] { 3, 6 }, Ids(m_Database.SearchBySingleKeyword("*.cdt", 4)));
    }

    [Fact]
    public void BooleanSearch_JoinsTermsLeftToRight()
    {
      // red matches files {1,3,5} and business matches {2,3,6}, so AND gives {3}.
      Assert.Equal(new[] { 3 }, Ids(m_Database.BeginBooleanSearch(new List<string> { "red", "AND", "business" }, null, null, null)));
      Assert.Equal(new[] { 1, 2 }, Ids(m_Database.BeginBooleanSearch(new List<string> { "brochure", "OR", "letter" }, null, null, null)));
      // {2,3,6} NOT {1,3,5} leaves {2,6}. In the next case, (red OR cat) = {1,3,4,5}, and removing
      // brochure {1} gives {3,4,5}; grouping to the right would keep 1.
      Assert.Equal(new[] { 2, 6 }, Ids(m_Database.BeginBooleanSearch(new List<string> { "business", "NOT", "red" }, null, null, null)));
      // ((red OR cat) AND NOT brochure), not red OR (cat AND NOT brochure)
      Assert.Equal(new[] { 3, 4, 5 }, Ids(m_Database.BeginBooleanSearch(new List<string> { "red", "OR", "cat", "NOT", "brochure" }, null, null, null)));
      // no operator means AND; a phrase matches without its quotes
      Assert.Equal(new[] { 6 }, Ids(m_Database.BeginBooleanSearch(new List<string> { "business", "invoice" }, null, null, null)));
      // Files 1 and 3 contain red but not "big red" as adjacent words, so only file 5 matches the
      // phrase.
      Assert.Equal(new[] { 5 }, Ids(m_Database.BeginBooleanSearch(new List<string> { "\"big red\"" }, null, null, null)));
    }

    [Fact]
    public void BooleanSearch_NarrowsByFolderTypeAndIndustry()
    {
      List<string> tokens = new List<string> { "business", "OR", "red" };
      // business OR red gives {1,2,3,5,6}. Folder 4 narrows it to {3,6}, the Invoice type to {6},
      // and the Retail industry to {1,3}.
      Assert.Equal(new[] { 3, 6 }, Ids(m_Database.BeginBooleanSearch(tokens, 4, null, null)));
      Assert.Equal(new[] { 6 }, Ids(m_Database.BeginBooleanSearch(tokens, null, "Invoice", null)));
      Assert.Equal(new[] { 1, 3 }, Ids(m_Database.BeginBooleanSearch(tokens, null, null, "Retail")));
    }

    [Fact]
    public void TemplateSearch_ByTypeByIndustryOrBoth()
    {
      // An empty industry acts like no filter: file 1's industry is Retail, yet it is still
      // returned.
      Assert.Equal(new[] { 1 }, Ids(m_Database.BeginTemplateSearch("Brochure", "")));
      Assert.Equal(new[] { 2, 6 }, Ids(m_Database.BeginTemplateSearch(null, "Legal")));
      Assert.Equal(new[] { 3 }, Ids(m_Database.BeginTemplateSearch("Business Card", "Retail")));
    }

    [Fact]
    public void GetSearchFolderIDAndGetFullPath()
    {
      // case and either separator are ignored; recursive or unknown gives null
      Assert.Equal(1, m_Database.GetSearchFolderID(m_Fixture.Root, false));
      // The root plus "\templates/BUSINESS" resolves to Templates/Business, ID 3.
      Assert.Equal(3, m_Database.GetSearchFolderID(m_Fixture.Root + "\\templates/BUSINESS", false));
      Assert.Null(m_Database.GetSearchFolderID(InRoot("Templates"), true));
      Assert.Null(m_Database.GetSearchFolderID(InRoot("Missing"), false));

      int browsable;
      // The path joins the root, the folder's RelativePath and the file name, and browsable
      // reports that folder's Browsable flag.
      Assert.Equal(InRoot("Templates", "Business", "Cards", "Card.cdt"), m_Database.GetFullPath("Card.cdt", 4, out browsable));
      Assert.Equal(1, browsable);
      Assert.Equal(InRoot("Clipart", "Cat.png"), m_Database.GetFullPath("Cat.png", 5, out browsable));
      Assert.Equal(0, browsable);
    }

    [Fact]
    public void FindSubFolders_DirectOrRecursiveMatchingTheLastName()
    {
      Regex all = new Regex(".*");
      List<string> paths = new List<string>();
      // A non-recursive search lists only the root's direct children, and Clipart is included even
      // though it is not browsable.
      m_Database.FindSubFolders(m_Fixture.Root, false, all, paths);
      paths.Sort();
      Assert.Equal(new[] { InRoot("Clipart"), InRoot("Templates") }, paths);

      paths.Clear();
      // A recursive search returns every descendant but not the starting folder itself.
      m_Database.FindSubFolders(InRoot("Templates"), true, all, paths);
      paths.Sort();
      Assert.Equal(new[] { InRoot("Templates", "Business"), InRoot("Templates", "Business", "Cards") }, paths);

      // "Business" is only the last name of Templates/Business
      paths.Clear();
      m_Database.FindSubFolders(m_Fixture.Root, true, new Regex("^business$", RegexOptions.IgnoreCase), paths);
      Assert.Equal(new[] { InRoot("Templates", "Business") }, paths);
    }

    [Fact]
    public void TemplateCategorySearch_GivesTheTitleInTheLanguageOrNull()
    {
      List<string> rows = new List<string>();
      // Only files with a Type category appear: 1, 2, 3 and 6. The title is the one in the
      // requested language, or null, as for Letterhead, which has only a German title. The
      // comparison below checks order, so the reader must return the rows in this order.
      DbDataReader reader = m_Database.BeginTemplateCategorySearch(NetworkContentDatabase.TemplateCategory.Type);
      string filePath, categoryName, title;
      while (m_Database.ReadNext(reader, "en", out filePath, out categoryName, out title))
        rows.Add(filePath + "|" + categoryName + "|" + (title ?? "null"));
      Assert.True(reader.IsClosed);

      Assert.Equal(new[] { InRoot("Templates", "Brochure.cdt") + "|Brochure|Spring Brochure",
                           InRoot("Templates", "Business", "Letterhead.cdt") + "|Letterhead|null",
                           InRoot("Templates", "Business", "Cards", "Card.cdt") + "|Business Card|Red Card",
                           InRoot("Templates", "Business", "Cards", "Invoice.CDT") + "|Invoice|null" }, rows);
    }

    [Fact]
    public void IsAvailable_OnlyWhenTheFileExistsAndOpens()
    {
      // A separate instance is used so that changing DatabaseLocation cannot affect the shared
      // m_Database.
      NetworkContentDatabase database = new NetworkContentDatabase { ContentRoot = m_Fixture.Root };
      Assert.Equal(InRoot("Content.db"), database.DatabaseLocation);
      Assert.True(database.IsAvailable);

      database.DatabaseLocation = InRoot("Missing.db");
      Assert.False(database.IsAvailable);
      // On an unavailable database, a browse returns no rows rather than throwing.
      Assert.Empty(Ids(database.BeginBrowseByFolder(null)));

      string notADatabase = InRoot("NotADatabase.db");
      // The file exists but is not SQLite, so IsAvailable is expected to be false: existence alone
      // is not enough.
      File.WriteAllText(notADatabase, "plain text, not SQLite");
      database.DatabaseLocation = notADatabase;
      Assert.False(database.IsAvailable);

      // null goes back to Content.db in the root
      database.DatabaseLocation = null;
      Assert.True(database.IsAvailable);
    }

    [Fact]
    public void KeywordWithAQuote_WorksAndBreaksNothing()
    {
      // A keyword with an apostrophe must match file 5 and leave the queries working. The full
      // browse afterwards confirms that the Files table is still intact.
      Assert.Equal(new[] { 5 }, Ids(m_Database.SearchBySingleKeyword("o'brien", null)));
      Assert.Equal(new[] { 5 }, Ids(m_Database.BeginBooleanSearch(new List<string> { "o'brien", "AND", "\"memo big\"" }, null, null, null)));
      Assert.Null(m_Database.GetSearchFolderID(InRoot("o'brien"), false));

      Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, Ids(m_Database.BeginBrowseByFolder(null)));
    }
  }
}
