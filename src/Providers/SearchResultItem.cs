using System;
using System.Windows.Media.Imaging;

using Cyrofen.Utilities;

namespace Providers
{
    /// <summary>
    /// Model of one search result, which the view models wrap. Thumbnail, Composite and FullImage
    /// are loaded on their first read, frozen, and kept until ClearImageMemory.
    /// </summary>
    public class SearchResultItem : PropertyChangeNotifier
    {
        private string m_Title;
        private string m_URI;
        // Held as object so that the model loads where WPF is not present.
        private object m_Thumbnail;
        private object m_Composite;
        private object m_FullImage;

        public virtual string Title
        {
            get { return m_Title; }
            set
            {
                m_Title = value;
                NotifyPropertyChanged("Title");
            }
        }

        public string Description { get; set; }

        public virtual string URI
        {
            get { return m_URI; }
            set { m_URI = value; }
        }

        public string ThumbnailURI { get; set; }
        public string CompositeURI { get; set; }
        public string PurchaseURI { get; set; }
        public string NotesURI { get; set; }
        public string CachedThumbnailTray { get; set; }
        public string UniqueName { get; set; }
        public bool IsComp { get; set; }
        public Guid Provider { get; set; }

        public virtual object Thumbnail
        {
            get
            {
                if (m_Thumbnail == null)
                {
                    m_Thumbnail = LoadImage(ThumbnailURI);
                }
                return m_Thumbnail;
            }
        }

        public object Composite
        {
            get
            {
                if (m_Composite == null)
                {
                    m_Composite = LoadImage(CompositeURI);
                }
                return m_Composite;
            }
            set { m_Composite = value; }
        }

        public object FullImage
        {
            get
            {
                if (m_FullImage == null)
                {
                    m_FullImage = LoadImage(URI);
                }
                return m_FullImage;
            }
        }

        /// <summary>
        /// Drops the loaded images; they are loaded again on their next read.
        /// </summary>
        public void ClearImageMemory()
        {
            m_Thumbnail = null;
            m_Composite = null;
            m_FullImage = null;
        }

        /// <summary>
        /// Null where the URI is empty or names no image that WPF can decode.
        /// </summary>
        private static object LoadImage(string uri)
        {
            if (string.IsNullOrEmpty(uri))
                return null;

            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // Read at once, so that the file is not kept open.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(uri, UriKind.RelativeOrAbsolute);
                image.EndInit();
                // An image still downloading cannot be frozen yet.
                if (image.CanFreeze)
                {
                    image.Freeze();
                }
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Template metadata: what a template's metadata file, or the online catalogue, says of it.
    /// </summary>
    public class CachedMetaData
    {
        public CachedMetaData(string title, string type, string industry, string pageDimensions, string pageSizeName,
                              string pageOrientation, string numPages, string sided, string folds, string pageWidth,
                              string pageHeight, int fileFormatVersion)
        {
            Title = title;
            Type = type;
            Industry = industry;
            PageDimensions = pageDimensions;
            PageSizeName = pageSizeName;
            PageOrientation = pageOrientation;
            NumPages = numPages;
            Sided = sided;
            Folds = folds;
            PageWidth = pageWidth;
            PageHeight = pageHeight;
            FileFormatVersion = fileFormatVersion;
        }

        public string Title { get; private set; }
        public string Type { get; private set; }
        public string Industry { get; private set; }
        public string PageDimensions { get; private set; }
        public string PageSizeName { get; private set; }
        public string PageOrientation { get; private set; }
        public string NumPages { get; private set; }
        public string Sided { get; private set; }
        public string Folds { get; private set; }
        public string PageWidth { get; private set; }
        public string PageHeight { get; private set; }
        public int FileFormatVersion { get; private set; }
    }
}
