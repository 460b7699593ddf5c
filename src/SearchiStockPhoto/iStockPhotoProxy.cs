/*
 * Declares the service's test and search calls, each sent as one struct of named parameters, which
 * XmlRpcProxyGen turns into a client proxy.
 */
using CookComputing.XmlRpc;

namespace SearchiStockPhoto
{
    [XmlRpcUrl("http://api.istockphoto.com/webservices/xmlrpc")]
    public interface iStockPhotoProxy : IXmlRpcProxy
    {
        [XmlRpcMethod("istockphoto.test.test", StructParams = true)]
        string Test(string apiKey, string text);

        [XmlRpcMethod("istockphoto.search.search", StructParams = true)]
        string Search(string apiKey, string text, object[] imagePropertyOptions, object[] fileTypeSizePrice, int page, int perPage);
    }
}
