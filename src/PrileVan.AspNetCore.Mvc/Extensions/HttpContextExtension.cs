/*
 * Extension helpers that read the caller's remote IP as text and the request path joined with its
 * query string.
 */
using Microsoft.AspNetCore.Http;

namespace PrileVan.AspNetCore.Mvc.Extensions
{
    public static class HttpContextExtension
    {
        /// <summary>
        /// 客户端IP地址
        /// </summary>
        public static string GetClientIp(this HttpContext context)
        {
            // Returns null when the connection has no remote address.
            return context.Connection.RemoteIpAddress?.ToString();
        }

        /// <summary>
        /// 请求路径，带查询参数
        /// </summary>
        public static string GetUrlPath(this HttpRequest request)
        {
            // QueryString.Value already begins with '?', so "/orders" and "?page=2" give
            // "/orders?page=2".
            return request.Path.Value + request.QueryString.Value;
        }
    }
}
