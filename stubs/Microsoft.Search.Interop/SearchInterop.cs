// Stand-in for the Windows Search SDK's interop assembly (Microsoft.Search.Interop). Windows Search
// is a host service that this machine lacks: creating a CSearchManager throws the COMException of
// an unregistered COM class, as on a Windows without the index, so callers fall back to walking
// folders. The other classes carry only the members the search providers call.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Search.Interop
{
    public class CSearchManager
    {
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

        public CSearchManager()
        {
            throw new COMException("Class not registered: the Windows Search service is not available.", REGDB_E_CLASSNOTREG);
        }

        public CSearchCatalogManager GetCatalog(string catalogName)
        {
            throw new NotSupportedException();
        }
    }

    public class CSearchCatalogManager
    {
        public CSearchCrawlScopeManager GetCrawlScopeManager()
        {
            throw new NotSupportedException();
        }

        public CSearchQueryHelper GetQueryHelper()
        {
            throw new NotSupportedException();
        }
    }

    public class CSearchCrawlScopeManager
    {
        public int IncludedInCrawlScope(string url)
        {
            throw new NotSupportedException();
        }
    }

    public class CSearchQueryHelper
    {
        public string ConnectionString { get; set; }
        public string QuerySelectColumns { get; set; }
        public string QueryWhereRestrictions { get; set; }

        public string GenerateSQLFromUserQuery(string userQuery)
        {
            throw new NotSupportedException();
        }
    }
}
