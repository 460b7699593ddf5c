using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Cyrofen.Utilities
{
    public static class FileUtils
    {
        private static readonly Guid kShellLinkClsid = new Guid("00021401-0000-0000-C000-000000000046");
        private static readonly List<string> m_DeleteOnShutdown = new List<string>();

        /// <summary>
        /// The target that a Windows shortcut (.lnk) records, read from the shortcut file's binary
        /// format: its LinkInfo holds the local base path, or the network share name, and the path
        /// suffix. Null for null, folders, other files and shortcuts without a LinkInfo.
        /// </summary>
        public static string GetShortCutTargetPath(string path)
        {
            try
            {
                if (path == null || !File.Exists(path))
                    return null;

                byte[] link = File.ReadAllBytes(path);
                // The header is 0x4C bytes and names the shell link class.
                if (link.Length < 0x4C || BitConverter.ToInt32(link, 0) != 0x4C)
                    return null;
                byte[] clsid = new byte[16];
                Array.Copy(link, 4, clsid, 0, 16);
                if (new Guid(clsid) != kShellLinkClsid)
                    return null;

                int flags = BitConverter.ToInt32(link, 20);
                int offset = 0x4C;
                // HasLinkTargetIDList: an ID list, preceded by its size, comes before the LinkInfo.
                if ((flags & 0x01) != 0)
                    offset += 2 + BitConverter.ToUInt16(link, offset);
                // HasLinkInfo
                if ((flags & 0x02) == 0)
                    return null;

                int headerSize = BitConverter.ToInt32(link, offset + 4);
                int infoFlags = BitConverter.ToInt32(link, offset + 8);
                bool bUnicode = headerSize >= 0x24;
                string suffix = bUnicode && BitConverter.ToInt32(link, offset + 0x20) != 0
                    ? ReadString(link, offset + BitConverter.ToInt32(link, offset + 0x20), true)
                    : ReadString(link, offset + BitConverter.ToInt32(link, offset + 0x18), false);

                // VolumeIDAndLocalBasePath
                if ((infoFlags & 0x01) != 0)
                {
                    string basePath = bUnicode && BitConverter.ToInt32(link, offset + 0x1C) != 0
                        ? ReadString(link, offset + BitConverter.ToInt32(link, offset + 0x1C), true)
                        : ReadString(link, offset + BitConverter.ToInt32(link, offset + 0x10), false);
                    return basePath + suffix;
                }

                // CommonNetworkRelativeLinkAndPathSuffix: the share's name, then the suffix.
                if ((infoFlags & 0x02) != 0)
                {
                    int network = offset + BitConverter.ToInt32(link, offset + 0x14);
                    int netNameOffset = BitConverter.ToInt32(link, network + 8);
                    string netName = netNameOffset > 0x14
                        ? ReadString(link, network + BitConverter.ToInt32(link, network + 0x14), true)
                        : ReadString(link, network + netNameOffset, false);
                    return suffix.Length > 0 ? netName + "\\" + suffix : netName;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Reads a NUL-terminated string: UTF-16 when bUnicode, else in the system's ANSI code page.
        /// </summary>
        private static string ReadString(byte[] data, int start, bool bUnicode)
        {
            int end = start;
            if (bUnicode)
            {
                while (data[end] != 0 || data[end + 1] != 0)
                    end += 2;
                return Encoding.Unicode.GetString(data, start, end - start);
            }

            while (data[end] != 0)
                end++;
            return Encoding.Default.GetString(data, start, end - start);
        }

        /// <summary>
        /// The local path that the download of the URI is saved under: fonts in the user content's
        /// Fonts folder, templates in its Templates folder, anything else in the temp folder.
        /// </summary>
        public static string DownloadContentFileName(string uri)
        {
            if (uri == null)
                return null;

            int nHasURLParam = uri.IndexOf('?');
            string fileName = Path.GetFileName((nHasURLParam > -1) ? uri.Remove(nHasURLParam) : uri);

            string folder = Path.GetTempPath();
            if (FontUtils.IsFontFile(fileName))
            {
                folder = Path.Combine(AppBoxInfo.GetInstance().AppUserContentDir, "Fonts");
            }
            else if (string.Compare(Path.GetExtension(fileName), ".CDT", true) == 0)
            {
                folder = Path.Combine(AppBoxInfo.GetInstance().AppUserContentDir, "Templates");
            }
            return Path.Combine(folder, fileName);
        }

        /// <summary>
        /// The file is deleted when the process exits.
        /// </summary>
        public static void AddToDeleteOnShutdownList(string path)
        {
            lock (m_DeleteOnShutdown)
            {
                if (m_DeleteOnShutdown.Count == 0)
                {
                    AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
                }
                if (!m_DeleteOnShutdown.Contains(path))
                {
                    m_DeleteOnShutdown.Add(path);
                }
            }
        }

        private static void OnProcessExit(object sender, EventArgs e)
        {
            lock (m_DeleteOnShutdown)
            {
                foreach (string path in m_DeleteOnShutdown)
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (Exception)
                    {
                    }
                }
                m_DeleteOnShutdown.Clear();
            }
        }

        /// <summary>
        /// The metadata of a file X is the XML file X + ".xml" beside it; the root element carries
        /// the values as attributes.
        /// </summary>
        public class MetaData
        {
            private XmlElement m_Root;

            /// <summary>
            /// False where there is no metadata file or it isn't XML.
            /// </summary>
            public bool Load(string filePath)
            {
                m_Root = null;
                try
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(filePath + ".xml");
                    m_Root = document.DocumentElement;
                }
                catch (Exception)
                {
                }
                return m_Root != null;
            }

            public string GetAttribute(string name, string defaultValue)
            {
                if (m_Root == null || !m_Root.HasAttribute(name))
                    return defaultValue;

                return m_Root.GetAttribute(name);
            }
        }

        /// <summary>
        /// A tray is a zip package of downloaded content; its entries are read through temporary
        /// access files.
        /// </summary>
        public static class PackageTrayIO
        {
            public static bool Exists(string tray, string entry)
            {
                using (ZipArchive archive = ZipFile.OpenRead(tray))
                {
                    return archive.GetEntry(entry) != null;
                }
            }

            /// <summary>
            /// Extracts the entry to a temporary file and returns its path, written with '/'; null
            /// where the tray has no such entry.
            /// </summary>
            public static string GetAccessFilename(string tray, string entry)
            {
                using (ZipArchive archive = ZipFile.OpenRead(tray))
                {
                    ZipArchiveEntry zipEntry = archive.GetEntry(entry);
                    if (zipEntry == null)
                        return null;

                    string accessFile = Path.GetTempFileName();
                    zipEntry.ExtractToFile(accessFile, true);
                    return accessFile.Replace('\\', '/');
                }
            }

            /// <summary>
            /// Deletes the access file; null is accepted.
            /// </summary>
            public static void CloseAccessFile(string accessFile)
            {
                if (accessFile != null)
                {
                    File.Delete(accessFile);
                }
            }
        }
    }
}
