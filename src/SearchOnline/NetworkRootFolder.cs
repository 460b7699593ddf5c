using Providers;

namespace SearchOnline
{
  /// <summary>
  /// The installed content library's root folder: the content root on disk, titled and owned by
  /// the provider.
  /// </summary>
  class NetworkRootFolder : FileSystemFolder
  {
    public NetworkRootFolder(NetworkProvider provider, NetworkContentDatabase database)
      : base(database.ContentRoot)
    {
      Title = provider.Title;
      Provider = provider.Guid;
    }
  }
}
