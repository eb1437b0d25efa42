/*
 * Lists the state codes carried by call results and exceptions, each with a Description that
 * ToDescription reads.
 */
using System.ComponentModel;

namespace PrileVan.Core.Domain
{
    /// <summary>
    /// 状态码，与HTTP状态码相同含义的取其数值
    /// </summary>
    public enum EnumStateCode
    {
        [Description("出错")]
        出错 = 1,

        [Description("错误")]
        Error = 2,

        [Description("警告")]
        警告 = 3,

        /// <summary>
        /// 401 matches HTTP; 4011 and 4012 are not HTTP codes.
        /// </summary>
        [Description("未登录或登录已过期")]
        未登录或登录已过期 = 401,

        [Description("网关请求用户授权信息不存在")]
        网关请求用户授权信息不存在 = 4011,

        [Description("未找到登录凭证中的用户唯一标识")]
        未找到登录凭证中的用户唯一标识 = 4012,

        [Description("服务器内部错误")]
        InternalServerError = 500
    }
}
