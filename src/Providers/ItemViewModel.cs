/*
 * Base view model for one search result: it keeps the provider and model, passes most display
 * properties straight through to the model, and re-raises the model's Title and Thumbnail changes
 * as its own. It adds UI-only state (renaming, cut, visibility) and font-install status, and
 * raises IsBorderVisible whenever Thumbnail is read or refreshed, so derived border rules are
 * re-evaluated. Disposing unhooks the model event and disposes the model.
 */
using System.Windows;

using Cyrofen.Utilities;

namespace Providers {
    public abstract class ItemViewModel : Cyrofen.Utilities.PropertyChangeNotifier, ISearchResultViewModel {

        private SearchResultItem m_Model;
        private IProvider m_provider;
        private bool m_IsRenaming = false;
        private bool m_IsBeingCut = false;
        private Visibility m_Visibility = Visibility.Visible;
        private string m_ShortCutTargetPath;
        private bool m_bIsFontFile = false;


        public ItemViewModel(IProvider provider, SearchResultItem model) {
            this.Provider = provider;
            m_Model = model;

            // Decided once: null models and folders are never font files, so later
            // NotifyFontChange calls do nothing for them.
            m_bIsFontFile = model != null && !(model is ISearchFolder) && FontUtils.IsFontFile(model.URI);

            if (m_Model != null) {
                m_Model.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(ModelPropertyChanged);
            }
        }

        //Destructor
        ~ItemViewModel()
        {

        }

        /// <summary>
        /// Removing a new delegate instance works because delegate equality compares target and
        /// method, so this detaches the handler added in the constructor.
        /// </summary>
        protected override void OnDispose() {
            base.OnDispose();
            Model.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(ModelPropertyChanged);
            Model.Dispose();
        }

        public IProvider Provider {
            get { return m_provider; }
            private set { m_provider = value; }
        }

        public SearchResultItem Model
        {
            get
            {
                return m_Model;
            }
        }

        /// <summary>
        /// Reading also copies the model title into DisplayName, so DisplayName is only current
        /// after Title has been read.
        /// </summary>
        public virtual string Title
        {
            get
            {
                DisplayName = Model.Title;
                return DisplayName;
            }
            set
            {
                Model.Title = value;
                NotifyPropertyChanged("Title");
            }
        }

        public string Description
        {
            get
            {
                return Model.Description;
            }
        }

        public string URI
        {
            get
            {
                return Model.URI;
            }
            set
            {
                Model.URI = value;
                // Title is raised as well, so anything bound to it re-reads the model.
                NotifyPropertyChanged("URI");
                NotifyPropertyChanged("Title");
            }
        }

        public virtual string ThumbnailURI
        {
            get
            {
                return Model.ThumbnailURI;
            }
        }

        public virtual string CompositeURI
        {
            get
            {
                return Model.CompositeURI;
            }
        }

        public virtual string PurchaseURI
        {
            // Returns the PurchaseURI for stock models.  Local assets have no PurchaseURI.
            get
            {
                return null;
            }
        }

        public virtual string NotesURI
        {
            // Returns the NotesURI for stock models.  Local assets have no NotesURI.
            get
            {
                return null;
            }
        }

        public virtual string CachedThumbnailTray
        {
            get { return Model.CachedThumbnailTray; }
            set { Model.CachedThumbnailTray = value; }
        }

        /// <summary>
        /// This is not part of ISearchResultViewModel, but is useful for external clients.
        /// It the shortcut target is non-null, this will return that, otherwise the URI.
        /// </summary>
        public string ShortCutTargetPath {
            get { return m_ShortCutTargetPath; }
            protected set { m_ShortCutTargetPath = value; }
        }
        public string TargetPath {
            get {
                return (ShortCutTargetPath != null) ? ShortCutTargetPath : URI;
            }
        }

        public object Thumbnail {
            get
            {
                if (Model == null)
                    return null;

                object thumbnail = Model.Thumbnail;
                // Derived border rules depend on whether a placeholder thumbnail is showing, so
                // each read prompts bindings to re-check the border.
                NotifyPropertyChanged("IsBorderVisible");
                return thumbnail;
            }
        }

        public object Composite
        {
            get
            {
                return Model.Composite;
            }
        }

        /// <summary>
        /// Derived classes narrow this; the base treats every item as having a composite.
        /// </summary>
        public virtual bool IsCompositeAvailable
        {
            get
            {
                return true;
            }
        }


        public object FullImage
        {
            get
            {
                return Model.FullImage;
            }
        }

        public bool IsRenaming
        {
            get
            {
                return m_IsRenaming;
            }
            
            set
            {
                m_IsRenaming = value;
                NotifyPropertyChanged("IsRenaming");
            }
        }

        public bool IsBeingCut
        {
            get
            {
                return m_IsBeingCut;
            }

            set
            {
                m_IsBeingCut = value;
                NotifyPropertyChanged("IsBeingCut");
            }
        }

        public Visibility Visible
        {
            get
            {
                return m_Visibility;
            }

            set
            {
                // Hidden or Collapsed frees the model's images; no property change is raised for
                // Visible itself.
                m_Visibility = value;

                // Clear memory of all loaded images if the item is not visible
                if (m_Visibility != Visibility.Visible)
                {
                    Model.ClearImageMemory();
                }
            }
        }

        /// <summary>
        /// Base items show a border, are draggable and cannot be navigated into; subclasses
        /// override these.
        /// </summary>
        public virtual bool IsBorderVisible {
            get {
                return true;
            }
        }

        public virtual bool CanNavigateTo {
            get {
                return false;
            }
        }

        public virtual bool IsDraggable {
            get {
                return true;
            }
        }

        /// <summary>
        /// Only font-file items raise IsInstalledIconVisible; for any other item this does nothing.
        /// </summary>
        public void NotifyFontChange() {
            if (m_bIsFontFile) {
                NotifyPropertyChanged("IsInstalledIconVisible");
            }
        }

        public bool IsInstalledIconVisible {
            get {
                if (Model is ISearchFolder)
                    return false;

                // Navigable items check their own URI; others check the path
                // FileUtils.DownloadContentFileName derives from it, and either path must be a
                // font file that is installed.
                string fontFilePath = CanNavigateTo ? Model.URI : FileUtils.DownloadContentFileName(Model.URI);
                return FontUtils.IsFontFile(fontFilePath) && FontUtils.IsFontFileInstalled(fontFilePath);
            }
        }

        /// <summary>
        /// Drops cached images, then raises Thumbnail so bindings read it again, plus
        /// IsBorderVisible for the border rule.
        /// </summary>
        public void UpdateThumbnail() {
            Model.ClearImageMemory();
            NotifyPropertyChanged("Thumbnail");
            NotifyPropertyChanged("IsBorderVisible");
        }

        /// <summary>
        /// Forwards only Title and Thumbnail changes from the model; other model properties are not
        /// re-raised.
        /// </summary>
        private void ModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Title")
            {
                NotifyPropertyChanged("Title");
            }

            if (e.PropertyName == "Thumbnail")
            {
                NotifyPropertyChanged("Thumbnail");
            }
        }
    }
}
