/*
 * WebItem builds a search result either by copying another SearchResultItem's public fields or
 * from explicit arguments. WebItemFolder extends it into a read-only ISearchFolder whose Path is
 * its URI and which accepts no file drops. Its children come from m_subFolders, which subclasses
 * fill. HasChildren and FindSubfolder both read them through the virtual Subfolders property, so
 * an override there changes both.
 */
using System;

namespace Providers
{
    /// <summary>
    /// Model of an online catalogue item.
    /// </summary>
    public class WebItem : SearchResultItem
    {
        /// <summary>
        /// The copy takes the URIs, not the loaded images, so the new item loads its Thumbnail,
        /// Composite and FullImage again on first read. Setting Title also raises a Title change
        /// notification.
        /// </summary>
        public WebItem(SearchResultItem item)
        {
            Provider = item.Provider;
            Title = item.Title;
            Description = item.Description;
            URI = item.URI;
            CompositeURI = item.CompositeURI;
            ThumbnailURI = item.ThumbnailURI;
            PurchaseURI = item.PurchaseURI;
            NotesURI = item.NotesURI;
            CachedThumbnailTray = item.CachedThumbnailTray;
            IsComp = item.IsComp;
            UniqueName = item.UniqueName;
            WebItem webItem = item as WebItem;
            // Badge stays 0 when the source is a plain SearchResultItem.
            if (webItem != null)
            {
                Badge = webItem.Badge;
            }
        }

        public WebItem(Guid provider, string title, string description, string URL, string compositeURL, string thumbURL,
                       string cachedThumbTray, bool bIsComp, int badge, string uniqueName)
        {
            Provider = provider;
            Title = title;
            Description = description;
            URI = URL;
            CompositeURI = compositeURL;
            ThumbnailURI = thumbURL;
            CachedThumbnailTray = cachedThumbTray;
            IsComp = bIsComp;
            Badge = badge;
            UniqueName = uniqueName;
        }

        /// <summary>
        /// The index of the provider's badge that the item shows.
        /// </summary>
        public int Badge { get; private set; }
    }

    /// <summary>
    /// A folder of an online catalogue; its path is its URI. Subclasses fill m_subFolders.
    /// </summary>
    public class WebItemFolder : WebItem, ISearchFolder
    {
        protected SearchList<ISearchFolder> m_subFolders = new SearchList<ISearchFolder>();

        /// <summary>
        /// Folders are never comps, carry badge 0 and have no unique name; PurchaseURI and NotesURI
        /// stay null.
        /// </summary>
        public WebItemFolder(IProvider provider, string title, string description, string uri, string compositeURI,
                             string thumbURI, string cachedThumbURI)
            : base(provider.Guid, title, description, uri, compositeURI, thumbURI, cachedThumbURI, false, 0, null)
        {
        }

        public string Path
        {
            get { return URI; }
        }

        public virtual string FullDisplayName
        {
            get { return Title; }
        }

        public virtual object Icon
        {
            get { return null; }
        }

        public bool CanAcceptFileDrops
        {
            get { return false; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public virtual bool HasChildren
        {
            get { return Subfolders.Count > 0; }
        }

        public bool LoadChildrenOnDemand
        {
            get { return false; }
        }

        /// <summary>
        /// Stays false unless a subclass sets it.
        /// </summary>
        public bool AreChildrenLoaded { get; protected set; }

        public virtual SearchList<ISearchFolder> Subfolders
        {
            get { return m_subFolders; }
        }

        public virtual ISearchFolder FindSubfolder(string path)
        {
            foreach (ISearchFolder subfolder in Subfolders)
            {
                // Paths are compared ignoring case. The first matching subfolder wins, and null
                // comes back when none matches.
                if (string.Compare(subfolder.Path, path, true) == 0)
                    return subfolder;
            }
            return null;
        }
    }
}
