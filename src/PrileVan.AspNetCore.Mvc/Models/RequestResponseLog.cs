/*
 * Collects one request's details and renders them as readable multi-line log text, masking the
 * values of credential-bearing headers. The filters fill its fields during the action phase and
 * then the result or exception phase, and log the output of ToString.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrileVan.AspNetCore.Mvc.Models
{
    /// <summary>
    /// 请求响应日志记录实体
    /// </summary>
    public class RequestResponseLog
    {
        /// <summary>
        /// 访问地址
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 完整请求头
        /// </summary>
        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// 访问客户端IP地址
        /// </summary>
        public string ClientIP { get; set; }
        /// <summary>
        /// 请求类型
        /// </summary>
        public string Method { get; set; }
        /// <summary>
        /// 请求内容体
        /// </summary>
        public string RequestBody { get; set; }
        /// <summary>
        /// 响应内容
        /// </summary>
        public string ResponseBody { get; set; }
        /// <summary>
        /// 执行开始时间
        /// </summary>
        public DateTime ExcuteStartTime { get; set; }
        /// <summary>
        /// 执行结束时间
        /// </summary>
        public DateTime ExcuteEndTime { get; set; }
        /// <summary>
        /// 异常Exception
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// The duration is end minus start in milliseconds: start 10:00:00.000 and end 10:00:01.250
        /// give 1250. If ExcuteEndTime was never set, it is DateTime.MinValue and the duration
        /// comes out negative. Only one level of inner exception is written.
        /// </summary>
        public override string ToString()
        {
            var sbText = new System.Text.StringBuilder();
            sbText.AppendLine($"请求地址: {this.Url}\r\n客户端IP: {this.ClientIP}\r\n开始时间: {this.ExcuteStartTime.ToString("yyyy-MM-dd HH:mm:ss.fff")}\r\n结束时间: {this.ExcuteEndTime.ToString("yyyy-MM-dd HH:mm:ss.fff")}\r\n耗时: {(this.ExcuteEndTime - this.ExcuteStartTime).TotalMilliseconds}毫秒\r\n请求头:");
            Headers.ToList().ForEach((header) => {
                // Every header is listed, but sensitive ones show "******" in place of their
                // value.
                sbText.AppendLine(header.Key + ":" + (IsSensitiveHeader(header.Key) ? "******" : header.Value));
            });
            sbText.AppendLine($"请求类型: {this.Method}\r\n请求内容: {this.RequestBody}\r\n响应内容: {this.ResponseBody}");

            if (this.Exception != null)
            {
                sbText.AppendLine("异常消息：" + this.Exception.Message);
                sbText.AppendLine("异常堆栈：" + this.Exception.StackTrace);
                if (this.Exception.InnerException != null)
                {
                    sbText.AppendLine("内部异常消息：" + this.Exception.InnerException.Message);
                    sbText.AppendLine("内部异常堆栈：" + this.Exception.InnerException.StackTrace);
                }
            }

            return sbText.ToString();
        }

        /// <summary>
        /// Matches Authorization, Cookie and the auth-code header name, ignoring case; any other
        /// header is written in plain text.
        /// </summary>
        private static bool IsSensitiveHeader(string key)
        {
            return string.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Cookie", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, RequestHeaderDefines.AUTH_CODE_HEADER, StringComparison.OrdinalIgnoreCase);
        }
    }

}
