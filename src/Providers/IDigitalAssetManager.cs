/*
 * Declares a digital asset manager that returns category trees, search, browse and ID lookups as
 * XML documents, and downloads one or several assets to a destination path.
 */
using System.Xml;

namespace Providers {
    public interface IDigitalAssetManager {
	    XmlDocument CategoryTree { get;}

	    XmlDocument Search(string searchCriteria, string entitlement, int nStartIndex, int nCount, out int nTotalCount);

	    XmlDocument Browse(string path, string entitlement, int nStartIndex, int nCount, out int nTotalCount);

	    XmlDocument SearchByAssetID(string assetID);

	    bool DownloadAsset(string assetId, bool bSilent, string strDestinationPath);

	    bool DownloadAssets(string assetIdList, bool bSilent, string strDestinationPath);

	    void RefreshInterface();
    }
}
