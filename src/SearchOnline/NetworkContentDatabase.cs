using Microsoft.Data.Sqlite;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;


namespace SearchOnline
{
  /// <summary>
  /// Read-only SQLite index of the installed content library (schema in NetworkContentDatabase.sql).
  /// Each Begin or Search method opens its own connection and returns a reader for the matching
  /// ReadNext, which closes the reader and its connection at the end. Every value reaches SQL as a
  /// parameter.
  /// </summary>
  public class NetworkContentDatabase
  {
    public enum TemplateCategory { Type, Industry }

    private string m_ContentRoot;
    private string m_DatabaseLocation;

    static NetworkContentDatabase()
    {
      // point SQLitePCL at the sqlite3 library once per process
      SQLitePCL.Batteries_V2.Init();
    }

    public NetworkContentDatabase()
    {
    }

    #region Properties

    /// <summary>
    /// The folder of the content library.
    /// </summary>
    public string ContentRoot
    {
      get { return m_ContentRoot; }
      set { m_ContentRoot = value; }
    }

    /// <summary>
    /// The database file; while it is null this is Content.db in ContentRoot.
    /// </summary>
    public string DatabaseLocation
    {
      get
      {
        if (m_DatabaseLocation == null && m_ContentRoot != null)
        {
          return Path.Combine(m_ContentRoot, "Content.db");
        }
        return m_DatabaseLocation;
      }
      set { m_DatabaseLocation = value; }
    }

    /// <summary>
    /// True when the database file exists and opens as a SQLite database.
    /// </summary>
    public bool IsAvailable
    {
      get
      {
        try
        {
          using (DbDataReader reader = ExecuteReader("SELECT COUNT(*) FROM sqlite_master", new List<object>()))
          {
            return reader != null && reader.Read();
          }
        }
        catch (SqliteException)
        {
          return false;
        }
      }
    }

    #endregion

    #region Searches

    /// <summary>
    /// Every file with a category of this kind, read by ReadNext with a language.
    /// </summary>
    public DbDataReader BeginTemplateCategorySearch(TemplateCategory category)
    {
      return ExecuteReader("SELECT f.ID, d.RelativePath, f.FileName, c.Name FROM Categories c " +
                           "JOIN Files f ON f.ID = c.FileID JOIN Folders d ON d.ID = f.FolderID " +
                           "WHERE c.Kind = $p0 ORDER BY c.rowid", new List<object> { (int)category });
    }

    /// <summary>
    /// Files of the given type and industry, each only where given.
    /// </summary>
    public DbDataReader BeginTemplateSearch(string type, string industry)
    {
      return BeginFileSearch(null, new List<object>(), null, type, industry);
    }

    /// <summary>
    /// The files of one folder, or all files for null.
    /// </summary>
    public DbDataReader BeginBrowseByFolder(int? folderID)
    {
      return BeginFileSearch(null, new List<object>(), folderID, null, null);
    }

    /// <summary>
    /// Files whose name or keywords hold the word, with '*' and '?' as wildcards.
    /// </summary>
    public DbDataReader SearchBySingleKeyword(string keyword, int? folderID)
    {
      List<object> values = new List<object>();
      return BeginFileSearch(KeywordCondition(keyword, values), values, folderID, null, null);
    }

    /// <summary>
    /// Terms joined left to right by AND, OR and NOT; adjacent terms are joined by AND.
    /// </summary>
    public DbDataReader BeginBooleanSearch(List<string> tokens, int? folderID, string type, string industry)
    {
      List<object> values = new List<object>();
      string condition = null;
      string op = "AND";
      bool bNot = false;

      foreach (string token in tokens)
      {
        if (token == "AND" || token == "OR")
        {
          op = token;
        }
        else if (token == "NOT")
        {
          bNot = true;
        }
        else if (token.Length > 0)
        {
          string term = (bNot ? "NOT " : "") + KeywordCondition(token, values);
          condition = (condition == null) ? term : "(" + condition + " " + op + " " + term + ")";
          op = "AND";
          bNot = false;
        }
      }

      return BeginFileSearch(condition, values, folderID, type, industry);
    }

    /// <summary>
    /// Reads the next row of BeginTemplateCategorySearch; title is null where the file has none in
    /// this language.
    /// </summary>
    public bool ReadNext(DbDataReader reader, string language, out string filePath, out string categoryName, out string title)
    {
      filePath = null;
      categoryName = null;
      title = null;

      if (reader == null || !reader.Read())
      {
        if (reader != null) reader.Dispose(); // closes the connection too
        return false;
      }

      filePath = FullPath(reader.GetString(1), reader.GetString(2));
      categoryName = reader.GetString(3);

      // the language is only known here, so look the title up beside the category reader
      if (language != null)
      {
        using (DbDataReader titles = ExecuteReader("SELECT Title FROM Titles WHERE FileID = $p0 AND Language = $p1 COLLATE NOCASE",
                                                   new List<object> { reader.GetInt32(0), language }))
        {
          title = (titles != null && titles.Read()) ? titles.GetString(0) : null;
        }
      }
      return true;
    }

    /// <summary>
    /// Reads the next file row of the other searches.
    /// </summary>
    public bool ReadNext(DbDataReader reader, out int fileID, out string fileName, out int folderID)
    {
      fileID = 0;
      fileName = null;
      folderID = 0;

      if (reader == null || !reader.Read())
      {
        if (reader != null) reader.Dispose(); // closes the connection too
        return false;
      }

      fileID = reader.GetInt32(0);
      fileName = reader.GetString(1);
      folderID = reader.GetInt32(2);
      return true;
    }

    #endregion

    #region Folders

    /// <summary>
    /// The ID of the folder at path for a search that isn't recursive; null for a recursive search
    /// or a path the index lacks.
    /// </summary>
    public int? GetSearchFolderID(string path, bool recursive)
    {
      string relativePath = RelativePath(path);
      if (recursive || relativePath == null)
      {
        return null;
      }

      using (DbDataReader reader = ExecuteReader("SELECT ID FROM Folders WHERE replace(RelativePath, '\\', '/') = $p0 COLLATE NOCASE",
                                                 new List<object> { relativePath }))
      {
        return (reader != null && reader.Read()) ? reader.GetInt32(0) : (int?)null;
      }
    }

    /// <summary>
    /// The file's full path and its folder's Browsable flag; null and 0 for an unknown folder.
    /// </summary>
    public string GetFullPath(string fileName, int folderID, out int browsable)
    {
      browsable = 0;
      using (DbDataReader reader = ExecuteReader("SELECT RelativePath, Browsable FROM Folders WHERE ID = $p0",
                                                 new List<object> { folderID }))
      {
        if (reader == null || !reader.Read())
        {
          return null;
        }
        browsable = reader.GetInt32(1);
        return FullPath(reader.GetString(0), fileName);
      }
    }

    /// <summary>
    /// Adds the full paths of the folders below path (direct children, or all descendants when
    /// recursive) whose last name the regex matches.
    /// </summary>
    public void FindSubFolders(string path, bool recursive, Regex regex, List<string> paths)
    {
      string relativePath = RelativePath(path);
      if (relativePath == null)
      {
        return;
      }

      string prefix = (relativePath.Length > 0) ? relativePath + "/" : "";
      using (DbDataReader reader = ExecuteReader("SELECT RelativePath FROM Folders WHERE replace(RelativePath, '\\', '/') LIKE $p0 ESCAPE '\\'",
                                                 new List<object> { EscapeLike(prefix) + "_%" }))
      {
        while (reader != null && reader.Read())
        {
          string folder = reader.GetString(0).Replace('\\', '/');
          string name = folder.Substring(folder.LastIndexOf('/') + 1);

          // a direct child has no '/' after the prefix
          if ((recursive || folder.IndexOf('/', prefix.Length) < 0) && (regex == null || regex.IsMatch(name)))
          {
            paths.Add(FullPath(folder, null));
          }
        }
      }
    }

    #endregion

    #region Implementation

    /// <summary>
    /// Opens a connection and runs sql with values as $p0, $p1, ...; the reader closes the
    /// connection. Null when the database file does not exist.
    /// </summary>
    private DbDataReader ExecuteReader(string sql, List<object> values)
    {
      string location = DatabaseLocation;
      if (!File.Exists(location))
      {
        return null;
      }

      SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
      builder.DataSource = location;
      builder.Mode = SqliteOpenMode.ReadOnly;

      SqliteConnection connection = new SqliteConnection(builder.ToString());
      try
      {
        connection.Open();
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        for (int i = 0; i < values.Count; i++)
        {
          command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
        }
        return command.ExecuteReader(CommandBehavior.CloseConnection);
      }
      catch
      {
        connection.Dispose();
        throw;
      }
    }

    /// <summary>
    /// Selects the files matching condition (null for all), narrowed by folder, type and industry
    /// where given.
    /// </summary>
    private DbDataReader BeginFileSearch(string condition, List<object> values, int? folderID, string type, string industry)
    {
      List<string> conditions = new List<string>();
      if (condition != null)
      {
        conditions.Add(condition);
      }
      if (folderID.HasValue)
      {
        conditions.Add("f.FolderID = " + Parameter(values, folderID.Value));
      }
      if (!String.IsNullOrEmpty(type))
      {
        conditions.Add("EXISTS (SELECT 1 FROM Categories c WHERE c.FileID = f.ID AND c.Kind = " +
                       Parameter(values, (int)TemplateCategory.Type) + " AND c.Name = " + Parameter(values, type) + ")");
      }
      if (!String.IsNullOrEmpty(industry))
      {
        conditions.Add("EXISTS (SELECT 1 FROM Categories c WHERE c.FileID = f.ID AND c.Kind = " +
                       Parameter(values, (int)TemplateCategory.Industry) + " AND c.Name = " + Parameter(values, industry) + ")");
      }

      string where = (conditions.Count > 0) ? " WHERE " + String.Join(" AND ", conditions) : "";
      return ExecuteReader("SELECT f.ID, f.FileName, f.FolderID FROM Files f" + where + " ORDER BY f.ID", values);
    }

    /// <summary>
    /// FileName or Keywords holding the word (a phrase without its quotes), ignoring case, with '*'
    /// and '?' as wildcards.
    /// </summary>
    private static string KeywordCondition(string keyword, List<object> values)
    {
      string pattern = "%" + EscapeLike(keyword.Replace("\"", "")).Replace('*', '%').Replace('?', '_') + "%";
      string p = Parameter(values, pattern);
      return "(f.FileName LIKE " + p + " ESCAPE '\\' OR f.Keywords LIKE " + p + " ESCAPE '\\')";
    }

    // adds a value and gives its parameter name
    private static string Parameter(List<object> values, object value)
    {
      values.Add(value);
      return "$p" + (values.Count - 1);
    }

    // makes '\', '%' and '_' literal in a LIKE pattern with ESCAPE '\'
    private static string EscapeLike(string text)
    {
      return text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
    }

    /// <summary>
    /// The part of a full path below ContentRoot with '/' between names ("" for the root), or null
    /// for a path outside it.
    /// </summary>
    private string RelativePath(string path)
    {
      if (path == null || m_ContentRoot == null)
      {
        return null;
      }

      string root = m_ContentRoot.Replace('\\', '/').TrimEnd('/');
      string full = path.Replace('\\', '/').TrimEnd('/');
      if (String.Compare(full, root, true) == 0)
      {
        return "";
      }
      if (full.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
      {
        return full.Substring(root.Length + 1);
      }
      return null;
    }

    // ContentRoot joined with a relative folder path and, where given, a file name
    private string FullPath(string relativePath, string fileName)
    {
      string folder = Path.Combine(m_ContentRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
      return (fileName == null) ? folder : Path.Combine(folder, fileName);
    }

    #endregion
  }
}
