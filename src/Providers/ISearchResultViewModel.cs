using System.Windows;

namespace Providers
{
    /// <summary>A display version of a SearchResultItem, which is a model class.</summary>
    public interface ISearchResultViewModel
    {
        // Model properties
        IProvider Provider { get; }
        SearchResultItem Model { get; }
        string Title { get; }
        string Description { get; }
        string URI { get; set; }
        string CompositeURI { get; }
        string ThumbnailURI { get; }
        string PurchaseURI { get; }
        string NotesURI { get; }
        /// <summary>
        /// Settable so a cached thumbnail location can be recorded once the image has been stored.
        /// </summary>
        string CachedThumbnailTray { get; set; }
        string ShortCutTargetPath { get; }
        string TargetPath { get; }

        // Handles to cached thumbnail and composite
        object Thumbnail { get; }
        /// <summary>
        /// Refreshes Thumbnail after the cached image changes; Thumbnail is an object so the
        /// display layer chooses the image type.
        /// </summary>
        void UpdateThumbnail();
        object Composite { get; }
        /// <summary>
        /// Check this before using Composite, which may not be ready.
        /// </summary>
        bool IsCompositeAvailable { get; }

        // Some browser behavior properties
        Visibility Visible { get; set; }
        bool IsRenaming { get; set; }
        bool IsBeingCut { get; set; }
        bool IsBorderVisible { get; }
        bool CanNavigateTo { get; }
        bool IsDraggable { get; }

        /// <summary>
        /// Called when the display font changes so text-dependent presentation can be refreshed.
        /// </summary>
        void NotifyFontChange();
    }
}
