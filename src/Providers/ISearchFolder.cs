
namespace Providers
{
    /// <summary>An abstraction for folders associated with a search provider, primarily for scoping searches.</summary>
    public interface ISearchFolder
    {
        string Title { get; }
        string Path { get; }
        string FullDisplayName { get; }
        object Icon { get; }
        bool CanAcceptFileDrops { get; }
        bool IsReadOnly { get; }
        bool HasChildren { get; }
        /// <summary>
        /// HasChildren can be true while AreChildrenLoaded is false when LoadChildrenOnDemand is
        /// set, so Subfolders may still be empty.
        /// </summary>
        bool LoadChildrenOnDemand { get; }
        bool AreChildrenLoaded { get; }

        SearchList<ISearchFolder> Subfolders { get; }
        /// <summary>
        /// Looks up a descendant folder by path; callers should allow for no match.
        /// </summary>
        ISearchFolder FindSubfolder(string path);
    }
}
