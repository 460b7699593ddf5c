/*
 * Exercises file helpers of Cyrofen.Utilities against real files in a temporary folder. It covers
 * reading a shortcut's target from hand-built shell link bytes and loading metadata from an .xml
 * file beside a file. It also covers opening zip tray entries through temporary access files, the
 * native STRRET layout, and where a download is saved. xUnit makes a new instance per test, so
 * each test gets its own folder, which Dispose deletes with everything in it.
 */
using Cyrofen.Utilities;
using Cyrofen.Utilities.NativeTypes;

using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace SearchProviders.Tests
{
  /// <summary>
  /// The file rules of Cyrofen.Utilities that the providers rest on.
  /// </summary>
  public class UtilitiesTests : IDisposable
  {
    /// <summary>
    /// The Guid in "N" format (32 hex digits) keeps each instance's folder name unique.
    /// </summary>
    private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "UtilitiesTests_" + Guid.NewGuid().ToString("N"));

    public UtilitiesTests()
    {
      Directory.CreateDirectory(m_Folder);
    }

    public void Dispose()
    {
      Directory.Delete(m_Folder, true);
    }

    /// <summary>
    /// A shortcut as the shell link format lays it out: the header, then a LinkInfo holding the
    /// local base path and an empty path suffix.
    /// </summary>
    private static void WriteShortcut(string path, string target)
    {
      // The path is encoded in the default code page and null terminated, as the LocalBasePath
      // field holds it.
      byte[] basePath = Encoding.Default.GetBytes(target + "\0");
      using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
      {
        writer.Write(0x4C);
        writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        writer.Write(0x02);                     // HasLinkInfo
        // HeaderSize, the CLSID and LinkFlags already take 4 + 16 + 4 = 24 bytes, so 52 zero bytes
        // fill the header out to 76.
        writer.Write(new byte[0x4C - 24]);      // the rest of the header
        // This is LinkInfoSize: the 28-byte LinkInfo header, then the base path, then one byte for
        // the empty suffix. A 40-byte base path gives 28 + 40 + 1 = 69.
        writer.Write(0x1C + basePath.Length + 1);
        writer.Write(0x1C);                     // LinkInfoHeaderSize
        writer.Write(0x01);                     // VolumeIDAndLocalBasePath
        writer.Write(0);                        // VolumeIDOffset, not read
        writer.Write(0x1C);                     // LocalBasePathOffset
        writer.Write(0);                        // CommonNetworkRelativeLinkOffset
        writer.Write(0x1C + basePath.Length);   // CommonPathSuffixOffset
        writer.Write(basePath);
        writer.Write((byte)0);
      }
    }

    [Fact]
    public void ShortcutsGiveTheTargetTheyRecord()
    {
      string target = Path.Combine(m_Folder, "target.cdt");
      string shortcut = Path.Combine(m_Folder, "link.lnk");
      WriteShortcut(shortcut, target);
      string other = Path.Combine(m_Folder, "other.lnk");
      // The text is longer than a header, so the null below cannot come from the file being too
      // short.
      File.WriteAllText(other, "not a shell link, but long enough to hold a whole shortcut header of seventy-six bytes");

      Assert.Equal(target, FileUtils.GetShortCutTargetPath(shortcut));
      Assert.Null(FileUtils.GetShortCutTargetPath(other));
      // A folder and a null path also yield null rather than a target.
      Assert.Null(FileUtils.GetShortCutTargetPath(m_Folder));
      Assert.Null(FileUtils.GetShortCutTargetPath(null));
    }

    [Fact]
    public void MetadataIsTheXmlFileBesideAFile()
    {
      string file = Path.Combine(m_Folder, "a.cdt");
      FileUtils.MetaData metaData = new FileUtils.MetaData();
      Assert.False(metaData.Load(file));

      File.WriteAllText(file + ".xml", "not xml");
      // A sidecar that is not well-formed XML also fails to load.
      Assert.False(metaData.Load(file));

      File.WriteAllText(file + ".xml", "<Template Type=\"flyer\" />");
      Assert.True(metaData.Load(file));
      Assert.Equal("flyer", metaData.GetAttribute("Type", "notset"));
      // A missing attribute returns the default that was passed in.
      Assert.Equal("notset", metaData.GetAttribute("Industry", "notset"));
    }

    [Fact]
    public void TrayEntriesAreReadThroughAccessFiles()
    {
      string tray = Path.Combine(m_Folder, "tray.zip");
      using (ZipArchive archive = ZipFile.Open(tray, ZipArchiveMode.Create))
      using (StreamWriter writer = new StreamWriter(archive.CreateEntry("Files/a.cdt").Open()))
      {
        writer.Write("template");
      }

      Assert.True(FileUtils.PackageTrayIO.Exists(tray, "Files/a.cdt"));
      Assert.False(FileUtils.PackageTrayIO.Exists(tray, "Files/b.cdt"));
      Assert.Null(FileUtils.PackageTrayIO.GetAccessFilename(tray, "Files/b.cdt"));

      string accessFile = FileUtils.PackageTrayIO.GetAccessFilename(tray, "Files/a.cdt");
      // The access name carries no backslash, yet it still reads back the entry's text.
      Assert.DoesNotContain("\\", accessFile);
      Assert.Equal("template", File.ReadAllText(accessFile));
      FileUtils.PackageTrayIO.CloseAccessFile(accessFile);
      // Closing an access file deletes it, and closing null is accepted without throwing.
      Assert.False(File.Exists(accessFile));
      FileUtils.PackageTrayIO.CloseAccessFile(null);
    }

    [Fact]
    public void ShellStringResultsHaveTheNativeLayout()
    {
      // the union follows uType at pointer alignment and holds MAX_PATH bytes of inline text
      Assert.Equal(IntPtr.Size, Marshal.OffsetOf(typeof(STRRET), "Data").ToInt32());
      // Traced: on 64-bit, uType plus padding is 8 bytes, and 8 + 260 = 268, rounded up to 272 for
      // 8-byte alignment. On 32-bit, 4 + 260 = 264.
      Assert.Equal(IntPtr.Size == 8 ? 272 : 264, Marshal.SizeOf(typeof(STRRET)));
    }

    [Fact]
    public void DownloadsGoToTheFolderOfTheirKind()
    {
      // This sets the content folder on the shared AppBoxInfo instance, so later calls in the same
      // process see it too.
      AppBoxInfo.GetInstance().AppUserContentDir = m_Folder;
      // The query string is dropped and a .ttf goes under Fonts. A .CDT goes under Templates, and
      // a .jpg goes to the temp folder.
      Assert.Equal(Path.Combine(m_Folder, "Fonts", "sans.ttf"), FileUtils.DownloadContentFileName("http://content.example/assets/sans.ttf?user=1"));
      Assert.Equal(Path.Combine(m_Folder, "Templates", "flyer.CDT"), FileUtils.DownloadContentFileName("http://content.example/flyer.CDT"));
      Assert.Equal(Path.Combine(Path.GetTempPath(), "photo.jpg"), FileUtils.DownloadContentFileName("http://content.example/photo.jpg"));
    }
  }
}
