/*
 * Value types that XML-RPC.NET serializes to and from the API's structs, with each XmlRpcMember
 * attribute giving a field's wire name. TestResponse reads the test call's reply, SearchParams
 * carries one page request, and Filters nests inside SearchParams as the content-type switches.
 */
using CookComputing.XmlRpc;

namespace SearchFotolia
{
    public struct TestResponse
    {
        [XmlRpcMemberAttribute("test")]
        public string value;
    }

    public struct SearchParams
    {
        /// <summary>
        /// OnSearch passes a limit of 25 and an offset of 25 × page index.
        /// </summary>
        public SearchParams(string strWords, int langID, int nLimit, int nOffset, Filters sFilter)
        {
            words = strWords;
            language_id = langID;
            limit = nLimit;
            offset = nOffset;
            filters = sFilter;
        }

        [XmlRpcMemberAttribute("words")]
        public string words;

        [XmlRpcMemberAttribute("language_id")]
        public int language_id;

        [XmlRpcMemberAttribute("limit")]
        public int limit;

        [XmlRpcMemberAttribute("offset")]
        public int offset;

        [XmlRpcMemberAttribute("filters")]
        public Filters filters;
    }

    public struct Filters
    {
        /// <summary>
        /// Each flag is sent as the integer 1 or 0. Both are never 0 in a request, because OnSearch
        /// returns before querying in that case.
        /// </summary>
        public Filters(bool bVectorOn, bool bBitmapOn)
        {
            vectorFilter = bVectorOn ? 1 : 0;
            photoFilter = bBitmapOn ? 1 : 0;
        }

        [XmlRpcMemberAttribute("content_type:vector")]
        public int vectorFilter;

        [XmlRpcMemberAttribute("content_type:photo")]
        public int photoFilter;
    }
}
