// A plain stand-in for the content service's digital asset manager. The real one is a client of
// the online content service; this one reads a local catalog folder instead: catalog.xml (the
// category tree under "nodes" and the assets as the service's "multiRef" elements) with the asset
// files beside it. The service's query language is not evaluated beyond "asset_type:<type>" terms,
// since that would outgrow its callers.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace ContentService
{
    /// <summary>
    /// Serves the category tree, asset searches and downloads from a catalog folder. The catalog is
    /// loaded once, in the constructor.
    /// </summary>
    public class CatalogAssetManager : Providers.IDigitalAssetManager
    {
        private static readonly Regex m_AssetTypeTerm = new Regex(@"asset_type:(\w+)", RegexOptions.IgnoreCase);

        private readonly string m_CatalogFolder;
        private readonly XmlDocument m_CategoryTree = new XmlDocument();
        private readonly List<XmlElement> m_Assets = new List<XmlElement>();

        /// <summary>
        /// Loads catalogFolder\catalog.xml. A catalog without a "nodes" element gives an empty tree.
        /// </summary>
        public CatalogAssetManager(string catalogFolder)
        {
            m_CatalogFolder = catalogFolder;
            XmlDocument catalog = new XmlDocument();
            catalog.Load(Path.Combine(catalogFolder, "catalog.xml"));

            XmlNode nodes = catalog.DocumentElement.SelectSingleNode("nodes");
            m_CategoryTree.AppendChild(nodes != null ? m_CategoryTree.ImportNode(nodes, true) : m_CategoryTree.CreateElement("nodes"));
            foreach (XmlElement asset in catalog.SelectNodes("//multiRef"))
            {
                m_Assets.Add(asset);
            }
        }

        /// <summary>
        /// The catalog's "nodes" element as the document element, so "nodes/node" finds the top nodes.
        /// </summary>
        public XmlDocument CategoryTree
        {
            get { return m_CategoryTree; }
        }

        /// <summary>
        /// The assets whose asset_type the criteria name as "asset_type:type" and, when entitlement
        /// is not empty, whose entitlement equals it; the page of nCount from the 1-based nStartIndex.
        /// </summary>
        public XmlDocument Search(string searchCriteria, string entitlement, int nStartIndex, int nCount, out int nTotalCount)
        {
            HashSet<string> assetTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in m_AssetTypeTerm.Matches(searchCriteria ?? ""))
            {
                assetTypes.Add(match.Groups[1].Value);
            }

            List<XmlElement> matches = m_Assets.FindAll(asset =>
                assetTypes.Contains(GetAttributeValue(asset, "asset_type") ?? "")
                && (string.IsNullOrEmpty(entitlement) || GetAttributeValue(asset, "entitlement") == entitlement));
            nTotalCount = matches.Count;

            int nFirst = Math.Max(nStartIndex, 1) - 1;
            return ResultDocument(matches.GetRange(Math.Min(nFirst, matches.Count), Math.Max(0, Math.Min(nCount, matches.Count - nFirst))));
        }

        /// <summary>
        /// Nothing in the providers calls Browse.
        /// </summary>
        public XmlDocument Browse(string path, string entitlement, int nStartIndex, int nCount, out int nTotalCount)
        {
            throw new NotSupportedException("CatalogAssetManager does not support Browse; nothing in the providers calls it.");
        }

        /// <summary>
        /// A document holding the asset whose assetId is assetID; empty when there is none.
        /// </summary>
        public XmlDocument SearchByAssetID(string assetID)
        {
            return ResultDocument(m_Assets.FindAll(asset =>
            {
                XmlNode id = asset.SelectSingleNode("assetId");
                return id != null && id.InnerText == assetID;
            }));
        }

        /// <summary>
        /// assetId is the asset's URL. Copies the catalog file named like the URL's last path segment
        /// into strDestinationPath, overwriting; false when the catalog has no such file.
        /// bSilent is ignored: there is no UI to show.
        /// </summary>
        public bool DownloadAsset(string assetId, bool bSilent, string strDestinationPath)
        {
            string url = assetId ?? "";
            int nQuery = url.IndexOf('?');
            url = (nQuery > -1) ? url.Remove(nQuery) : url;
            string fileName = Uri.UnescapeDataString(url.Substring(url.LastIndexOf('/') + 1));
            if (fileName.Length == 0 || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }

            string source = Path.Combine(m_CatalogFolder, fileName);
            if (!File.Exists(source))
            {
                return false;
            }
            Directory.CreateDirectory(strDestinationPath);
            File.Copy(source, Path.Combine(strDestinationPath, fileName), true);
            return true;
        }

        /// <summary>
        /// DownloadAsset for each of the '|'-joined URLs; true only if all were copied.
        /// </summary>
        public bool DownloadAssets(string assetIdList, bool bSilent, string strDestinationPath)
        {
            bool bAllCopied = true;
            foreach (string assetId in (assetIdList ?? "").Split('|'))
            {
                bAllCopied &= DownloadAsset(assetId, bSilent, strDestinationPath);
            }
            return bAllCopied;
        }

        /// <summary>
        /// Nothing to refresh: the catalog is read once.
        /// </summary>
        public void RefreshInterface()
        {
        }

        /// <summary>
        /// The value paired with name in the asset's parallel attributeNames/attributeValues lists.
        /// </summary>
        private static string GetAttributeValue(XmlNode asset, string name)
        {
            XmlNodeList names = asset.SelectNodes("attributeNames/attributeNames");
            XmlNodeList values = asset.SelectNodes("attributeValues/attributeValues");
            for (int nIndex = 0; nIndex < names.Count && nIndex < values.Count; ++nIndex)
            {
                if (names[nIndex].InnerText == name)
                {
                    return values[nIndex].InnerText;
                }
            }
            return null;
        }

        /// <summary>
        /// A "results" document holding copies of the given multiRef elements.
        /// </summary>
        private static XmlDocument ResultDocument(List<XmlElement> assets)
        {
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("results");
            document.AppendChild(root);
            foreach (XmlElement asset in assets)
            {
                root.AppendChild(document.ImportNode(asset, true));
            }
            return document;
        }
    }
}
