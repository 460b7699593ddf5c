using System;
using System.IO;

namespace Providers
{
    /// <summary>
    /// Model of a local file: its path is both URI and thumbnail source, and its file name is title
    /// and unique name.
    /// </summary>
    public class FileSystemItem : SearchResultItem
    {
        public FileSystemItem(string path)
        {
            URI = path;
            ThumbnailURI = path;
            UniqueName = Title;
            Provider = SearchProviders.kFileSystemProviderGuid;
        }

        /// <summary>
        /// The title follows the URI, so a renamed file shows its new name.
        /// </summary>
        public override string URI
        {
            get { return base.URI; }
            set
            {
                base.URI = value;
                Title = TitleOf(value);
            }
        }

        protected virtual string TitleOf(string path)
        {
            return System.IO.Path.GetFileName(path);
        }

        /// <summary>
        /// No thumbnail could be made for the file.
        /// </summary>
        public bool ShowingNoImageThumb
        {
            get { return Thumbnail == null; }
        }

        /// <summary>
        /// The file is empty.
        /// </summary>
        public bool ShowingEmptyThumb
        {
            get { return File.Exists(URI) && new FileInfo(URI).Length == 0; }
        }
    }

    /// <summary>
    /// A folder of the file system. Its visible subfolders are read on first use and kept until
    /// RefreshSubFolders.
    /// </summary>
    public class FileSystemFolder : FileSystemItem, ISearchFolder
    {
        protected SearchList<ISearchFolder> m_subFolders = new SearchList<ISearchFolder>();

        public FileSystemFolder(string path)
            : base(path)
        {
        }

        protected override string TitleOf(string path)
        {
            // A drive root has no name of its own, so it keeps its path, such as "C:\".
            string name = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
            return (name.Length > 0) ? name : path;
        }

        public string Path
        {
            get { return URI; }
        }

        public virtual string FullDisplayName
        {
            get { return Path; }
        }

        public virtual object Icon
        {
            get { return null; }
        }

        public virtual bool CanAcceptFileDrops
        {
            get { return true; }
        }

        public virtual bool IsReadOnly
        {
            get { return false; }
        }

        public virtual bool HasChildren
        {
            get { return Subfolders.Count > 0; }
        }

        public bool LoadChildrenOnDemand
        {
            get { return false; }
        }

        public bool AreChildrenLoaded { get; protected set; }

        public virtual bool IsListenForFolderChangesSupported
        {
            get { return true; }
        }

        public virtual SearchList<ISearchFolder> Subfolders
        {
            get
            {
                if (!AreChildrenLoaded)
                {
                    try
                    {
                        foreach (string directory in Directory.GetDirectories(Path))
                        {
                            // Hidden and system folders are not shown.
                            if ((new DirectoryInfo(directory).Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                            {
                                m_subFolders.Add(new FileSystemFolder(directory));
                            }
                        }
                        m_subFolders.Sort(new SortFoldersByTitle());
                    }
                    catch (Exception) { }
                    AreChildrenLoaded = true;
                }
                return m_subFolders;
            }
        }

        /// <summary>
        /// The descendant folder at the path, ignoring case; null where there is none.
        /// </summary>
        public virtual ISearchFolder FindSubfolder(string path)
        {
            foreach (ISearchFolder subfolder in Subfolders)
            {
                if (string.Compare(subfolder.Path, path, true) == 0)
                    return subfolder;

                string prefix = subfolder.Path.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return subfolder.FindSubfolder(path);
            }
            return null;
        }

        /// <summary>
        /// The subfolders are read again on their next use.
        /// </summary>
        public void RefreshSubFolders()
        {
            m_subFolders.Clear();
            AreChildrenLoaded = false;
            NotifyPropertyChanged("Subfolders");
        }

        /// <summary>
        /// Takes a listing made elsewhere as this folder's subfolders.
        /// </summary>
        public void SetSubfolders(SearchList<ISearchFolder> subfolders)
        {
            m_subFolders.Clear();
            m_subFolders.AddRange(subfolders);
            AreChildrenLoaded = true;
        }
    }
}
