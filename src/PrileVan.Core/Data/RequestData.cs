/*
 * Holds a request's URL, client id and body as plain strings.
 */
namespace PrileVan.Core.Data
{
    /// <summary>
    /// 请求数据
    /// </summary>
    public class RequestData
    {
        public string Url { get; set; }
        public string ClientId { get; set; }
        public string Body { get; set; }
    }
}
