/*
 * Logs request and response details for an action at debug level when IsEnabled or the
 * AppSettings:IsMonitorLog setting turns it on. The action phase fills a RequestResponseLog with
 * URL, client IP, headers, method, start time and POST body, and stores it in HttpContext.Items.
 * The result phase adds the end time and the serialized response, then writes the record out.
 */
using PrileVan.Core.Dependency;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System;
using PrileVan.AspNetCore.Mvc.Models;
using PrileVan.AspNetCore.Mvc.Extensions;

namespace PrileVan.AspNetCore.Mvc.Filters
{
    public class MonitorLogFilterAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// 监控Log项
        /// </summary>
        const string LogInfoItemName = "MonitorLog";
        /// <summary>
        /// 记录监控日志
        /// </summary>
        readonly ILogger<MonitorLogFilterAttribute> _logger;
        
        /// <summary>
        /// Turns logging on for this attribute instance whatever the configuration says; either
        /// this or the setting is enough.
        /// </summary>
        public bool IsEnabled { get; set; } = false;

        public MonitorLogFilterAttribute()
        {
            // The logger comes from IocManager rather than constructor injection, so the attribute
            // can be created without arguments; IocManager must be able to resolve it when the
            // attribute is constructed.
            _logger = IocManager.Resolve<ILogger<MonitorLogFilterAttribute>>();
        }

        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var configuration = (IConfiguration)context.HttpContext.RequestServices.GetService(typeof(IConfiguration));
            // A missing setting reads as false, leaving logging to IsEnabled alone.
            var isMonitorLog = configuration.GetValue<bool>("AppSettings:IsMonitorLog");
            if (!this.IsEnabled && !isMonitorLog)
            {
                await base.OnActionExecutionAsync(context, next);
                return;
            }

            RequestResponseLog logInfo = new RequestResponseLog();
            var request = context.HttpContext.Request;

            logInfo.Url = new StringBuilder().Append(request.Scheme).Append("://").Append(request.Host).Append(request.PathBase).Append(request.Path).Append(request.QueryString).ToString();
            logInfo.ClientIP = context.HttpContext.GetClientIp();
            logInfo.Headers = request.Headers.ToDictionary(k => k.Key, v => string.Join(";", v.Value.ToList()));
            logInfo.Method = request.Method;
            logInfo.ExcuteStartTime = DateTime.Now;
            if (request.Method.ToLower().Equals("post"))
            {
                var stream = new StreamReader(request.Body);
                // Rewinding before and after reading requires a seekable body and lets model
                // binding read it again.
                request.Body.Position = 0;
                logInfo.RequestBody = await stream.ReadToEndAsync();
                request.Body.Position = 0;
            }
            context.HttpContext.Items[LogInfoItemName] = logInfo;

            await base.OnActionExecutionAsync(context, next);
        }

        /// <summary>
        /// Only ObjectResult, ContentResult and JsonResult responses are logged, and only when the
        /// action phase stored a record; a redirect, or a request made while logging was off,
        /// writes nothing.
        /// </summary>
        public override async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
        {
            object logItemInfo = null;

            ObjectResult result = context.Result as ObjectResult;
            ContentResult contentResult = context.Result as ContentResult;
            JsonResult jsonResult = context.Result as JsonResult;

            if (result != null || contentResult!=null || jsonResult != null)
            {
                if (context.HttpContext.Items.TryGetValue(LogInfoItemName, out logItemInfo))
                {
                    if (logItemInfo is RequestResponseLog logInfo)
                    {
                        logInfo.ExcuteEndTime = DateTime.Now;
                        // ObjectResult is tested first; JsonResult does not derive from it, so it
                        // needs its own branch.
                        if (result != null)
                        {
                            logInfo.ResponseBody = JsonConvert.SerializeObject(result.Value);
                        }
                        else if (contentResult != null)
                        {
                            logInfo.ResponseBody = contentResult.Content;
                        }
                        else if (jsonResult != null)
                        {
                            logInfo.ResponseBody = JsonConvert.SerializeObject(jsonResult.Value);
                        }

                        _logger.LogDebug(logInfo.ToString());
                    }
                }
            }

            await base.OnResultExecutionAsync(context, next);
        }
    }
}
