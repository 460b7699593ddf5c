using System;
using System.Collections.Generic;
using System.Windows;

namespace Providers
{
    /// <summary> Interface for a template search provider. Extends IProvider with items specific to template search. </summary>
    public interface ITemplateProvider : IProvider
    {
        // Template specific search and miscellaneous methods.
        ITemplateSearch NewTemplateSearch(ISearchFolder searchScope = null);

        // Operations on the metadata cache
        List<string> GetTemplateTypes();
        List<string> GetTemplateIndustries();
        /// <summary>
        /// Takes a file path and returns the cached metadata held for that file.
        /// </summary>
        CachedMetaData GetCachedMetaData(string filePath);

        /// <summary> The File Format Version of metadata supported by this provider. </summary>
        int FileFormatVersionSupported { get; set; }

        /// <summary> Cached categories of search results, keyed by category name. </summary>
        Dictionary<string, SearchList<ISearchResultViewModel>> CategoryDictionary { get; }

        /// <summary> Returns a progress ratio (0.0 - 1.0) on cache build. </summary>
        double CategoryCacheProgress { get; }
    }
}
