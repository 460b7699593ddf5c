/*
 * View model for a web result: it wraps or builds a WebItem model and adds purchase and notes
 * links and a settable logo. Its rules keep folders and fonts borderless, and stop folders and
 * rejected font downloads from being dragged.
 */
using System;
using System.IO;

using Cyrofen.Utilities;

namespace Providers {
    public class WebItemViewModel : ItemViewModel {

        private Uri m_Logo = null;

        /// <summary>
        /// Copies the source model into a new WebItem, then carries its PurchaseURI across
        /// explicitly.
        /// </summary>
        public WebItemViewModel(IProvider provider, SearchResultItem itemModel)
            : base(provider, new WebItem(itemModel)) {
            Model.PurchaseURI = itemModel.PurchaseURI;
        }

        public WebItemViewModel(IProvider provider, string title, string description, string URL, string compositeURL,
                                string thumbURL, string cachedThumbTray, bool bIsComp = true, int badge = 0, string uniqueName = null)
            : base(provider, new WebItem(provider.Guid, title, description, URL, compositeURL, thumbURL, cachedThumbTray, bIsComp, badge, uniqueName)) {
        }

        /// <summary>
        /// Uses the given WebItem as is, without copying it.
        /// </summary>
        public WebItemViewModel(IProvider provider, WebItem itemModel)
            : base(provider, itemModel) {
        }

        public Uri Logo {
            get { return m_Logo; }
            set { m_Logo = value; }
        }

        public override string PurchaseURI
        {
            get
            {
                return Model.PurchaseURI;
            }
        }

        public override string NotesURI
        {
            get
            {
                return Model.NotesURI;
            }
        }

        public override bool IsBorderVisible {
            get {
                // Folders never get a border, and neither do fonts, unlike the file-system view
                // model, which still draws one for placeholder font thumbnails.
                if (Model is WebItemFolder)
                    return false;

                string extension = Path.GetExtension(Model.URI);
                if (string.Compare(extension, ".ttf", true) == 0 || string.Compare(extension, ".otf", true) == 0) {
                    return false;
                }

                return true;
            }
        }

        public bool IsContentOnlineIconVisible
        {
            get
            {
                // Lower-cases the extension, so .CDT also counts.
                return (System.IO.Path.GetExtension(Model.URI).ToLower() == ".cdt");
            }
        }

        public override bool CanNavigateTo {
            get {
                //No navigation in web provider, unless you are in a child folder.
                return Provider.IsAvailable && Provider != SearchProviders.Instance.CyrofenContentSearchProvider;
            }
        }

        public override bool IsDraggable {
            get {

                //Not draggable if it is a folder
                if (Model is WebItemFolder)
                    return false;

                //Not draggable if asset is font and cannot be installed
                if (Model.IsComp && FontUtils.IsFontFile(Model.UniqueName)) {
                    // Asks the provider whether font downloads are rejected, passing the default
                    // bAutoWarn of true.
                    if(Provider.RejectDownloadRequestAndWarn(AssetType.Font))
                        return false;
                }

                //Draggable, by default
                return true;
            }
        }
    }
}
