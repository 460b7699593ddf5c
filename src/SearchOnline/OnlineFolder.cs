using System;
using System.IO;

using System.Xml;

using Providers;

namespace SearchOnline
{
  /// <summary>
  /// For representing Cyrofen Content folders.
  /// </summary>
  class OnlineFolder : WebItemFolder
  {
    private OnlineProvider m_ProviderInstance = null;
    private XmlNode m_XmlNode = null;
    private OnlineFolder m_ParentFolder = null;

    // empty root
    public OnlineFolder(OnlineProvider provider, OnlineFolder parentFolder, XmlNode node)
      : base(provider, null, null, null, null, null, null)
    {
      m_ProviderInstance = provider;
      m_XmlNode = node;
      m_ParentFolder = parentFolder;
      AreChildrenLoaded = false;

      // Only the root gets a fixed title; children read theirs from XML on demand.
      if (m_ParentFolder == null)
      {
        Title = string.Format(Providers.Resources.RootFolderName, "Cyrofen");
      }
    }

    // initializing contructor used for preview generation
    // For now, folders created for the preview feature of the help dialog use the parent provider Guid
    public OnlineFolder(IProvider provider, string title, string description, string uri, string compositeURI, string thumbURI, string cachedThumbURI)
      : base(provider, title, description, uri, compositeURI, thumbURI, cachedThumbURI)
    {
    }

    override public bool HasChildren
    {
      get 
      {
        if (! AreChildrenLoaded)
        {
          // Before loading, children are guessed from the XML node count, which can count nodes
          // that Subfolders later filters out.
          return (m_XmlNode != null) && (m_XmlNode.SelectNodes("node").Count > 0);
        }
        else
          return Subfolders.Count > 0; 
      }
    }
    override public ISearchFolder FindSubfolder(string pathToFind)
    {
      foreach (ISearchFolder subfolder in Subfolders)
      {
        // Case-insensitive match against this folder's path joined with the relative path.
        if (String.Compare(subfolder.Path, System.IO.Path.Combine(Path, pathToFind), true) == 0)
          return subfolder;
      }
      return null;
    }
    override public SearchList<ISearchFolder> Subfolders
    {
      get
      {
        if (!AreChildrenLoaded)
        {
          try
          {
            // When unavailable nothing is added but AreChildrenLoaded is still set, so the empty
            // list sticks.
            if (m_ProviderInstance.IsAvailable)
            {
              XmlNodeList node_list = m_XmlNode.SelectNodes("node");
              foreach (XmlNode child_node in node_list)
              {
                // comedy central of a filter ... none of the Cyrofen folders have path as an attribute but there are
                // numerous DCP only entries in the database.  Filtering these out is overkill and only there for performance reasons in some special search cases.
                // The right answer is to get the data where out of the stored procedure and then down to here.
                XmlAttribute preview_url = (XmlAttribute)child_node.Attributes.GetNamedItem("preview_image_url");

                // Only nodes with a preview image become folders.
                if (preview_url != null)
                {
                  OnlineFolder item = new OnlineFolder(m_ProviderInstance, this, child_node);
                  m_subFolders.Add(item);
                }
              }

              m_subFolders.Sort(new SortFoldersByTitle());
            }

            // Any exception leaves AreChildrenLoaded false, so the next read tries again; the
            // children added before it are dropped so that none is listed twice.
            AreChildrenLoaded = true;
          }
          catch (Exception)
          {
            m_subFolders.Clear();
          }
        }

        return m_subFolders;
      }
    }

    public override string Title
    {
      get
      {
        if (base.Title == null)
        {
          // Language-specific label first, then the name attribute; an empty result is looked up
          // again on the next read.
          base.Title = GetAttribute("label_" + m_ProviderInstance.Language.ToLower());

          // use the id
          if (base.Title == null || base.Title.Length == 0)
          {
            base.Title = GetAttribute("name");
          }
        }

        return base.Title;
      }
    }

    public override object Icon
    {
      get 
      {
        string iconUrl;
        iconUrl = GetAttribute("icon_image_url");

        // no icon for item, go with the parent
        if (iconUrl != null && iconUrl.Length > 0)
        {
          // A locally cached copy is preferred; otherwise the remote URL itself is returned.
          string thumbnailPath = m_ProviderInstance.GetCachedThumbnailURL(iconUrl);

          // use the cached thumb
          if (thumbnailPath != null)
          {
            return thumbnailPath;
          }

          // use the URI straight up
          return iconUrl;
        }
        else if (m_ParentFolder == null) // default Cyrofen Content Icon
        {
          return new Uri("pack://application:,,,/SearchOnline;component/CyrofenIcon.png", UriKind.Absolute);
        }

        return base.Icon; 
      }
    }

    /// <summary>
    /// Calculate on demand the full path
    /// </summary>
    public override string URI
    {
      get 
      {
        if (base.URI == null)
        {
          // A node with no path attribute has no URI; " >> " separators become backslashes, e.g.
          // "A >> B" gives "A\B".
          string path = GetAttribute("path");
          base.URI = (path != null) ? path.Replace(" >> ", "\\") : null;
        }
        
        return base.URI; 
      }
    }

    public override string FullDisplayName
    {
      get
      {
        if (m_ParentFolder == null) return Title;
        return System.IO.Path.Combine(m_ParentFolder.FullDisplayName, Title);
      }
    }

    public override object Thumbnail
    {
      get 
      {
        if (ThumbnailURI == null)
        {
          ThumbnailURI = GetAttribute("preview_image_url");
          Composite = ThumbnailURI;
        }

        string thumbnailPath = m_ProviderInstance.GetCachedThumbnailURL(ThumbnailURI);

        // return the local thumb
        if (thumbnailPath != null)
        {
          return thumbnailPath;
        }

        // return the online version of the thumb
        return ThumbnailURI;
      }
    }

    public int CategoryID
    {
      get
      {
        string value = GetAttribute("categoryId");
        if (value == null)
        {
          // this should always come back from the web server, but the fallback code is in place
          value = "1";
        }

        // A missing attribute defaults to 1; a non-numeric value throws.
        return Convert.ToInt32(value);
      }
    }

    /// <summary>
    /// Returns null when there is no node, no such attribute, or any lookup error.
    /// </summary>
    private string GetAttribute(string attribute)
    {
      if (m_XmlNode != null)
      {
        try
        {
          XmlAttribute xmlAttribute = (XmlAttribute)m_XmlNode.Attributes.GetNamedItem(attribute);
          if (xmlAttribute != null)
          {
            return xmlAttribute.Value;
          }
        }
        catch(Exception)
        {}
      }
      return null;
    }
  }
}
