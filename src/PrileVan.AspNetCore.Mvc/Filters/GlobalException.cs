/*
 * Catches exceptions from MVC actions, turns them into a JSON CallResult body sent with HTTP 200,
 * and logs them. Its action phase captures request details into a RequestResponseLog stored in
 * HttpContext.Items. The exception phase completes that record with the response and exception
 * before logging it; when the record is absent, it logs controller, action and stack traces
 * instead. It also removes the cache entries AntiShakeFilter created for the request, since they
 * would otherwise block identical retries until they expire.
 */
using PrileVan.AspNetCore.Mvc.Extensions;
using PrileVan.AspNetCore.Mvc.Models;
using PrileVan.Core.Data;
using PrileVan.Core.Domain;
using PrileVan.Core.Exceptions;
using PrileVan.Core.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PrileVan.AspNetCore.Mvc.Filters
{
    /// <summary>
    /// 全局异常Filter
    /// </summary>
    public class GlobalExceptionFilter : ActionFilterAttribute, IAsyncExceptionFilter
    {
        private readonly ILogger<GlobalExceptionFilter> _logger;
        private readonly IMemoryCache _memoryCache;

        /// <summary>
        /// 构造函数
        /// </summary>
        public GlobalExceptionFilter(ILogger<GlobalExceptionFilter> logger,IMemoryCache memoryCache)
        {
            _logger = logger;
            _memoryCache = memoryCache;
        }

        /// <summary>
        /// 监控Log项
        /// </summary>
        const string LogInfoItemName = "GlobalException";
        /// <summary>
        /// 动作拦截处理
        /// </summary>
        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // A record is built for every request, whether or not an exception follows, and left
            // in HttpContext.Items for OnExceptionAsync.
            RequestResponseLog logInfo = new RequestResponseLog();
            var request = context.HttpContext.Request;

            logInfo.Url = new StringBuilder().Append(request.Scheme).Append("://").Append(request.Host).Append(request.PathBase).Append(request.Path).Append(request.QueryString).ToString();
            logInfo.ClientIP = context.HttpContext.GetClientIp();
            // Multiple values of one header are joined with ";".
            logInfo.Headers = request.Headers.ToDictionary(k => k.Key, v => string.Join(";", v.Value.ToList()));
            logInfo.Method = request.Method;
            logInfo.ExcuteStartTime = DateTime.Now;
            // The body is read after rewinding to the start and rewound again afterwards so model
            // binding still sees all of it; this requires a seekable body stream.
            if (request.Method.ToLower().Equals("post"))
            {
                var stream = new StreamReader(request.Body);
                request.Body.Seek(0, SeekOrigin.Begin);
                logInfo.RequestBody = await stream.ReadToEndAsync();
                request.Body.Seek(0, SeekOrigin.Begin);
            }
            context.HttpContext.Items[LogInfoItemName] = logInfo;

            await base.OnActionExecutionAsync(context, next);
        }

        /// <summary>
        /// MVC does not run result filters for a result produced by an exception filter, so
        /// AntiShakeFilter's release on failure never sees this response; the keys are removed here
        /// instead, using the RequestData that filter left in HttpContext.Items.
        /// </summary>
        public async Task OnExceptionAsync(ExceptionContext context)
        {
            var requestDataItem = context.HttpContext.Items.ContainsKey("request-data-item") ? context.HttpContext.Items["request-data-item"] : null;
            if (requestDataItem is RequestData requestData)
            {
                var memoryKey = "request:" + requestData.ToMd5();
                _memoryCache.Remove(memoryKey);
                var runningFlagKey = "running:" + memoryKey;
                _memoryCache.Remove(runningFlagKey);

                _logger.LogInformation("清除缓存：" + memoryKey);
            }

            // An exception already handled by an earlier filter keeps its result and is not logged
            // here.
            if (context.ExceptionHandled == false)
            {
                var result = new ContentResult();
                result.StatusCode = StatusCodes.Status500InternalServerError;
                result.Content = context.Exception.Message;
                var tmpResult = new CallResult();
                // A PrileVanException supplies its own code and message, falling back to the
                // code's description when the message is empty; any other exception is reported as
                // InternalServerError with that code's description, so its message does not reach
                // the client.
                if (context.Exception is PrileVanException businessEx)
                {
                    tmpResult.Code = businessEx.Code;
                    tmpResult.Message = businessEx.Message;
                    if (string.IsNullOrEmpty(tmpResult.Message))
                    {
                        tmpResult.Message = businessEx.Code.ToDescription();
                    }
                }
                else
                {
                    tmpResult.Code = EnumStateCode.InternalServerError;
                    tmpResult.Message = EnumStateCode.InternalServerError.ToDescription();
                }

                // The final status is 200 and the body is the serialized CallResult, replacing the
                // 500 status and raw message set above; clients detect failure from the code in
                // the body.
                result.StatusCode = StatusCodes.Status200OK;
                result.Content = JsonConvert.SerializeObject(tmpResult);
                context.Result = result;

                object logItemInfo = null;
                bool isSuccess = false;
                if (context.HttpContext.Items.TryGetValue(LogInfoItemName, out logItemInfo))
                {
                    if (logItemInfo is RequestResponseLog logInfo)
                    {
                        logInfo.ExcuteEndTime = DateTime.Now;
                        logInfo.ResponseBody = result.Content;
                        logInfo.Exception = context.Exception;
                        _logger.LogError(logInfo.ToString());
                        isSuccess = true;
                    }
                }

                // Fallback for when no log record was stored, e.g. when an exception was raised
                // before this filter's action phase ran.
                if (!isSuccess)
                {
                    var excStr = new StringBuilder();
                    excStr.Append("[ControllerName：").Append(context.RouteData.Values["controller"].ToString());
                    excStr.Append("=>ActionName：").Append(context.RouteData.Values["action"].ToString()).Append("]");
                    excStr.Append("[Exception.Message=>").Append(context.Exception.Message).Append("]");
                    excStr.Append("[Exception.StackTrace=>").Append(context.Exception.StackTrace).Append("]");
                    if (context.Exception.InnerException != null)
                    {
                        excStr.Append("[InnerException.Message=>").Append(context.Exception.InnerException.Message).Append("]");
                        excStr.Append("[InnerException.StackTrace=>").Append(context.Exception.InnerException.StackTrace).Append("]");
                    }

                    _logger.LogError(excStr.ToString());
                }
            }
            // Set unconditionally, so the rest of the pipeline treats the exception as handled
            // even when it was already handled and no result was produced here.
            context.ExceptionHandled = true; // 标记异常已处理
        }
    }
}
