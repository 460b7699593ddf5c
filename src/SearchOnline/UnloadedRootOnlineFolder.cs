using Providers;

using System;


namespace SearchOnline
{
  /// <summary>
  /// This will give us a root folder we can take out of the normal ProviderProxy folder 
  /// enumeration, because we want that synchronous call to return root folders leaving it up to
  /// the UI to insert us at some later date ... for performance reasons.
  /// 
  /// Children of this folder return AreChildrenLoaded == false and we check that before we call
  /// subfolders here.
  /// </summary>
  class UnloadedRootOnlineFolder : ISearchFolder
  {
    public UnloadedRootOnlineFolder()
      : base()
    {
    }

    public string Title
    {
      get { return string.Format(Providers.Resources.RootFolderName, "Cyrofen"); }
    }

    public string FullDisplayName
    {
      get { return Path; }
    }

    public string Path
    {
      // Path is the formatted title, so it depends on the current resource strings.
      get { return Title; } // sorry, doesn't respect localization
    }

    public override string ToString()
    {
      return Title;
    }

    public object Icon
    {
      get { return new Uri("pack://application:,,,/SearchOnline;component/CyrofenIcon.png", UriKind.Absolute); }
    }

    public bool LoadChildrenOnDemand
    {
      // prevents normal UI folder enumeration ... we will add these to the UI separately so the rest of the UI isn't tanked by our network performance
      get { return true; }
    }

    /// <summary>
    /// Reports children as loaded and HasChildren false so the tree shows no expander and never
    /// asks this folder for Subfolders.
    /// </summary>
    public bool AreChildrenLoaded
    {
      // we are empty forever
      get { return true; }
    }
    public bool HasChildren
    {
      get
      {
        // definitely so we do not inherit the + from the default provider "Browse Content" folder
        return false;
      }
    }

    public bool CanAcceptFileDrops
    {
      get { return false; }
    }

    public bool IsReadOnly
    {
      get { return true; }
    }

    public SearchList<ISearchFolder> Subfolders
    {
      // Callers must check AreChildrenLoaded or HasChildren first; this is null, not an empty
      // list.
      get { return null; }
    }

    public ISearchFolder FindSubfolder(string pathToFind)
    {
      return null; // indicates not found
    }
  }
}
