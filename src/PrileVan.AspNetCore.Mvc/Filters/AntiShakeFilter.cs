/*
 * Rejects duplicate JSON POST requests that arrive within a time window, so an identical request
 * is not processed twice. In the action phase, a request whose path matches a pattern from
 * antishake_check.json is reduced to a RequestData of URL, client id header and body, with
 * configured query parameters stripped, and its ToMd5 value becomes a memory-cache key. The first
 * such request stores a placeholder "processing" result and a running flag under that key and
 * proceeds. A repeat within LimitTime gets the cached result back as JSON without reaching the
 * action. The RequestData is left in HttpContext.Items so that this filter's result phase and
 * GlobalExceptionFilter can recompute the key and release it when the call fails.
 */
using PrileVan.AspNetCore.Mvc.Attrs;
using PrileVan.AspNetCore.Mvc.Extensions;
using PrileVan.Core.Data;
using PrileVan.Core.Domain;
using PrileVan.Core.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PrileVan.AspNetCore.Mvc.Filters
{
    /// <summary>
    /// 防抖动拦截器
    /// </summary>
    public class AntiShakeFilter : ActionFilterAttribute
    {
        /// <summary>
        /// Guards the lazy loading of both static lists and the check-and-set of the cache entries,
        /// so two concurrent identical requests cannot both find the key missing and both proceed.
        /// </summary>
        private static object _lockObj = new object();

        /// <summary>
        /// 检查url
        /// </summary>
        private static List<string> _checkList = null;

        /// <summary>
        /// 忽略param参数
        /// </summary>
        private static List<string> _ignoreQueryParamList = null;

        /// <summary>
        /// GlobalExceptionFilter removes entries using the same "request:" and "running:" key
        /// scheme, so its cleanup only reaches these entries when both filters receive the same
        /// IMemoryCache instance.
        /// </summary>
        private readonly IMemoryCache _memoryCache;

        /// <summary>
        /// 限制防抖动时间。单位：秒。默认30秒
        /// </summary>
        public int LimitTime { get; set; } = 30;

        /// <summary>
        /// 构造函数
        /// </summary>
        public AntiShakeFilter(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }        

        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var httpContext = context.HttpContext;
            var request = httpContext.Request;

            // The method is compared lower-cased and the content type by substring, so
            // "application/json; charset=utf-8" qualifies; a body with no Content-Length header
            // (null) fails the > 0 test and is not checked.
            if (request.Method.ToLower() == "post" &&
                request.ContentType != null &&
                request.ContentType.ToLower().Contains("application/json") &&
                request.ContentLength > 0)
            {
                lock (_lockObj)
                {
                    // While the file is missing or unreadable the list stays null, so the file is
                    // looked for again on the next qualifying request; once loaded, it is not
                    // reread for the rest of the process.
                    if (_checkList == null)
                    {
                        string antishake_check_config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "json", "antishake_check.json");
                        if (File.Exists(antishake_check_config))
                        {
                            try
                            {
                                _checkList = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(antishake_check_config, Encoding.UTF8));
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("读取防抖动验证请求参数出错：" + ex.Message);
                            }
                        }
                    }
                }

                // Each check-list entry is a regular expression matched case-insensitively against
                // the request path, e.g. "^/api/order/" covers "/api/Order/Create". Unmatched
                // paths, an empty list and actions carrying NoAntiShakeAttribute pass through
                // unchanged.
                if (_checkList == null ||
                    !_checkList.Exists(paramName => Regex.Match(request.Path.Value, paramName, RegexOptions.IgnoreCase).Success) ||
                    _checkList.Count == 0 ||
                    context.ActionDescriptor.EndpointMetadata.Any(t => t is NoAntiShakeAttribute))
                {
                    await base.OnActionExecutionAsync(context, next);
                    return;
                }

                bool isNextStep = false;

                try
                {
                    // Setting Position requires a seekable body stream and throws on one that is
                    // not; the finally block rewinds again so model binding reads the body from
                    // the start.
                    httpContext.Request.Body.Position = 0;
                    var streamReader = new StreamReader(httpContext.Request.Body);

                    // The client id header is looked up ignoring case; when it is absent the
                    // default pair's value is used, so such requests are told apart only by URL
                    // and body.
                    RequestData requestData = new RequestData
                    {
                        Url = request.GetUrlPath(),
                        ClientId = httpContext.Request.Headers.FirstOrDefault(t => t.Key.ToLower() == "anti-shake-client-id").Value,
                        Body = await streamReader.ReadToEndAsync()
                    };

                    lock (_lockObj)
                    {
                        // Unlike the check list, this list is set to an empty list before loading,
                        // so a missing or unreadable file is tried only once and then no
                        // parameters are stripped.
                        if (_ignoreQueryParamList == null)
                        {
                            _ignoreQueryParamList = new List<string>();
                            string antishake_ignore_config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "json", "antishake_queryparam_ignore.json");
                            if (File.Exists(antishake_ignore_config))
                            {
                                try
                                {
                                    _ignoreQueryParamList = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(antishake_ignore_config, Encoding.UTF8));
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("读取防抖动忽略请求参数出错：" + ex.Message);
                                }
                            }
                        }
                    }

                    _ignoreQueryParamList.ForEach((paramName) =>
                    {
                        // Removes the first occurrence of each listed parameter so its value does
                        // not make otherwise identical requests hash differently. For
                        // "/api/x?a=1&ts=99" and paramName "ts" the match is "&ts=99" and the URL
                        // becomes "/api/x?a=1"; for "/api/x?ts=99&a=1" the match "?ts=99" is
                        // trimmed to "ts=99", leaving "/api/x?&a=1".
                        Match matchObj = Regex.Match(requestData.Url, $"[\\?\\&]+{paramName}=[^&]+");
                        if (matchObj.Success)
                        {
                            string paramStr = matchObj.Value.TrimStart('?');
                            requestData.Url = requestData.Url.Replace(paramStr, "");
                        }
                    });

                    var memoryKey = "request:" + requestData.ToMd5();
                    // Stored after stripping, so recomputing ToMd5 on this same object later
                    // yields the same key.
                    httpContext.Items["request-data-item"] = requestData;

                    CallResult result;
                    lock (_lockObj)
                    {
                        // The placeholder is cached for LimitTime seconds and every identical
                        // request in that time receives it. With LimitTime 30, a repeat at 10 s
                        // gets the placeholder, while one at 31 s finds the entry expired and runs
                        // the action again.
                        if (!_memoryCache.TryGetValue(memoryKey, out result))
                        {
                            result = CallResult.Ok(null, "请求正在处理，请稍后重试", EnumStateCode.Error);

                            _memoryCache.Set<CallResult>(memoryKey, result, TimeSpan.FromSeconds(LimitTime));

                            var runningFlagKey = "running:" + memoryKey;
                            // Only a request that also finds no running flag proceeds; if the
                            // result entry has expired but the flag is still present, the newly
                            // stored placeholder is returned instead.
                            if (!_memoryCache.TryGetValue(runningFlagKey, out object runningFlag))
                            {
                                _memoryCache.Set(runningFlagKey, new object(), TimeSpan.FromSeconds(LimitTime));
                                isNextStep = true;
                            }
                        }
                    }

                    // Setting context.Result without awaiting next short-circuits the action;
                    // result filters still run for this result.
                    if (!isNextStep)
                    {
                        context.Result = new JsonResult(result);
                    }
                }
                finally
                {
                    request.Body.Position = 0;
                }

                // next is awaited outside the lock and only after the finally block has rewound
                // the body.
                if (isNextStep)
                {
                    await base.OnActionExecutionAsync(context, next);
                }
                return;
            }

            await base.OnActionExecutionAsync(context, next);
        }

        /// <summary>
        /// Releases the anti-shake entries when the action produced a failure result, so the client
        /// can retry at once instead of waiting out LimitTime; a successful result keeps the keys
        /// until they expire. Only a JsonResult or a non-empty ContentResult with status 200 or no
        /// status is inspected.
        /// </summary>
        public override async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
        {
            var requestDataItem = context.HttpContext.Items.ContainsKey("request-data-item") ? context.HttpContext.Items["request-data-item"] : null;

            if (requestDataItem is RequestData requestData)
            {
                if (context.Result is JsonResult jsonResult && (jsonResult.StatusCode ?? StatusCodes.Status200OK) == StatusCodes.Status200OK)
                {
                    // The value is round-tripped through JSON so that any result object with a
                    // Success member can be read as CallResultBase.
                    var resultBase = JsonConvert.DeserializeObject<CallResultBase>(JsonConvert.SerializeObject(jsonResult.Value));

                    if (resultBase != null && !resultBase.Success)
                    {
                        var memoryKey = "request:" + requestData.ToMd5();
                        _memoryCache.Remove(memoryKey);
                        var runningFlagKey = "running:" + memoryKey;
                        _memoryCache.Remove(runningFlagKey);
                    }
                }
                else if (context.Result is ContentResult contentResult && !string.IsNullOrEmpty(contentResult.Content))
                {
                    if ((contentResult.StatusCode ?? StatusCodes.Status200OK) == StatusCodes.Status200OK)
                    {
                        // The content string is parsed as JSON directly, and a failure removes the
                        // same two keys as in the JsonResult branch.
                        var resultBase = JsonConvert.DeserializeObject<CallResultBase>(contentResult.Content);
                        if (resultBase != null && !resultBase.Success)
                        {
                            var memoryKey = "request:" + requestData.ToMd5();
                            _memoryCache.Remove(memoryKey);
                            var runningFlagKey = "running:" + memoryKey;
                            _memoryCache.Remove(runningFlagKey);
                        }
                    }
                }
            }

            await base.OnResultExecutionAsync(context, next);
        }

    }
}
