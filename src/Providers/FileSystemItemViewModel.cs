/*
 * Turns a local file or folder path into a search result view model: the constructors choose a
 * folder or file model by checking the disk, and the properties query the file system on every
 * read for size, availability, navigation and dragging. A supplied localized title masks the model
 * title until a new title is set. Two case-insensitive title comparers, one for results and one
 * for folders, follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cyrofen.Utilities;

namespace Providers
{
    public class FileSystemItemViewModel : ItemViewModel
    {
        private string m_LocalizedTitle = null;

        /// <summary>
        /// Uses the shared local search provider; when no shortcut target is given, it is resolved
        /// from the path itself.
        /// </summary>
        public FileSystemItemViewModel(string path, string shortCutTargetPath = null, string localizedTitle = null)
            : base(SearchProviders.Instance.LocalSearchProvider, CreateModel(path))
        {
            if (shortCutTargetPath == null) {
                shortCutTargetPath = FileUtils.GetShortCutTargetPath(path);
            }
            this.ShortCutTargetPath = shortCutTargetPath;
            m_LocalizedTitle = localizedTitle;
        }

        /// <summary>
        /// Stamps the model with the given provider's Guid; no shortcut target is resolved, so
        /// TargetPath falls back to the URI.
        /// </summary>
        public FileSystemItemViewModel(IProvider provider, string path)
            : base(provider, CreateModel(path))
        {
            Model.Provider = provider.Guid;
        }

        /// <summary>
        /// Wraps an existing model instead of building one, and always resolves the shortcut target
        /// from its URI.
        /// </summary>
        public FileSystemItemViewModel(FileSystemItem fsModel)
            : base(SearchProviders.Instance.LocalSearchProvider, fsModel)
        {
            this.ShortCutTargetPath = FileUtils.GetShortCutTargetPath(fsModel.URI);
        }

        /// <summary>
        /// A path that exists as a directory becomes a folder model; anything else, including a
        /// missing path, becomes a file item.
        /// </summary>
        private static SearchResultItem CreateModel(string path)
        {
            if (Directory.Exists(path))
            {
                return new FileSystemFolder(path);
            }

            return new FileSystemItem(path);
        }

        /// <summary>
        /// Whole kilobytes, truncated: 1,500 bytes give "1" and 1,023 give "0"; null for folders
        /// and missing files.
        /// </summary>
        public string FileSize{
            get {
                if (!File.Exists(Model.URI))
                    return null;

                FileInfo objFileInfo = new FileInfo(Model.URI);
                long lngFileSizeBytes = objFileInfo.Length;
                return (lngFileSizeBytes / 1024).ToString();
            }
        }

        public override string Title
        {
            get
            {
                if (m_LocalizedTitle != null) return m_LocalizedTitle;
                return base.Title;
            }
            set
            {
                m_LocalizedTitle = null;
                base.Title = value;
            }
        }

        public override bool IsBorderVisible
        {
            get
            {
                // The model is a FileSystemItem; a folder model is a FileSystemFolder, which is one
                // too.
                FileSystemItem fileSystemItem = Model as FileSystemItem;

                // Example: a loaded .png thumbnail gets a border, but a .ttf gets one only while a
                // no-image or empty placeholder is showing.
                return (fileSystemItem.ShowingNoImageThumb || fileSystemItem.ShowingEmptyThumb) ||
                    (IsCompositeAvailable &&
                     string.Compare(Path.GetExtension(Model.URI), ".ico", true) != 0 &&
                     string.Compare(Path.GetExtension(Model.URI), ".otf", true) != 0 &&
                     string.Compare(Path.GetExtension(Model.URI), ".ttf", true) != 0);
            }
        }

        public override bool IsCompositeAvailable
        {
            get
            {
                // Checks existence first, so a folder or missing file is never composite-capable;
                // the extension match ignores case, so .JPG counts.
                if (!File.Exists(Model.URI))
                    return false;
                string extension = Path.GetExtension(Model.URI);
                return (string.Compare(extension, ".jpg",  true) == 0 ||
                        string.Compare(extension, ".png",  true) == 0 ||
                        string.Compare(extension, ".bmp",  true) == 0 ||
                        string.Compare(extension, ".tif",  true) == 0 ||
                        string.Compare(extension, ".gif",  true) == 0 ||
                        string.Compare(extension, ".ico",  true) == 0 ||
                        string.Compare(extension, ".wdp",  true) == 0 ||
                        string.Compare(extension, ".cdr",  true) == 0 ||
                        string.Compare(extension, ".cdt",  true) == 0 ||
                        string.Compare(extension, ".cmx",  true) == 0 ||
                        string.Compare(extension, ".des",  true) == 0 ||
                        string.Compare(extension, ".cpt",  true) == 0 ||
                        string.Compare(extension, ".otf",  true) == 0 ||
                        string.Compare(extension, ".ttf",  true) == 0);
            }
        }

        public bool IsPathAvailable
        {
            // The path is available if an item is found (either a file or an item) or if
            // a drive is available.
            get
            {
                // A bare UNC server path is always treated as available.
                if (Model.URI.StartsWith(@"\\") && Model.URI.IndexOf("\\", 2) == -1)
                    return true;

                // For a root such as C:\ or \\server\share the root equals the URI, so it counts
                // as available without any existence check.
                string drive = Directory.GetDirectoryRoot(Model.URI);
                if (drive == Model.URI)
                    return true;

                // Otherwise both the root and the item itself must exist.
                return Directory.Exists(drive)
                    && (File.Exists(Model.URI) || Directory.Exists(Model.URI) );
            }
        }

        public override bool CanNavigateTo {
            get {
                // Uses TargetPath, so a shortcut counts when its target exists; the provider must
                // also be available.
                return Provider.IsAvailable && (File.Exists(TargetPath) || Directory.Exists(TargetPath));
            }
        }

        public override bool IsDraggable {
            get {
                return File.Exists(TargetPath) || Directory.Exists(TargetPath);
            }
        }
    }

    public class SortSearchResultsByTitle : IComparer<ISearchResultViewModel>
    {
        /// <summary>
        /// TemplateSearch sorts its merged results with this comparer.
        /// </summary>
        public int Compare(ISearchResultViewModel item1, ISearchResultViewModel item2)
        {
            return String.Compare(item1.Title, item2.Title, true);
        }
    }

    /// <summary>
    /// Orders folders by title, ignoring case.
    /// </summary>
    public class SortFoldersByTitle : IComparer<ISearchFolder>
    {
        public int Compare(ISearchFolder folder1, ISearchFolder folder2)
        {
            return String.Compare(folder1.Title, folder2.Title, true);
        }
    }
}
