/*
 * Declares the Fotolia XML-RPC endpoint; XmlRpcProxyGen generates an implementation that posts
 * each call to this URL.
 */
using CookComputing.XmlRpc;

namespace SearchFotolia
{
    [XmlRpcUrl("http://api.fotolia.com/Xmlrpc/rpc")]
    public interface FotoliaProxy : IXmlRpcProxy
    {
        /// <summary>
        /// With StructParams set, the API key is sent inside a single struct member named after the
        /// parameter, not as a positional argument.
        /// </summary>
        [XmlRpcMethod("xmlrpc.test", StructParams = true)]
        TestResponse Test(string apiKey);

        [XmlRpcMethod("xmlrpc.getSearchResults")]
        XmlRpcStruct Search(string apiKey, SearchParams searchParams);
    }
}
