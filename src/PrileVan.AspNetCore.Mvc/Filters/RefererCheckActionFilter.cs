/*
 * An MVC action filter that rejects requests whose Referer header does not name a configured host,
 * answering with status 412 before the action runs. Settings are read once in the constructor;
 * each request then passes through checks in a fixed order: the global switch, the ajax exemption,
 * the ignore list, the assign list, and finally the host match. Any request that passes a check is
 * handed to the base filter, and any request that fails every check gets the rejection result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using PrileVan.Core.Domain;

namespace PrileVan.AspNetCore.Mvc.Filters
{
    public class RefererCheckActionFilter : ActionFilterAttribute
    {
        readonly bool _isRefererCheckEnabled;
        readonly List<string> _refererHosts;
        readonly List<string> _refererIgnoreUrlPaths;
        readonly List<string> _refererAssignUrlPaths;
        readonly bool _isIgnoreAjaxRequest;
        /// <summary>
        /// A missing bool key reads as false, so the check stays off unless it is configured. Each
        /// list value is split on ';' and lowercased. A trailing ';' adds an empty entry, for
        /// example "a.com;" gives "a.com" and "".
        /// </summary>
        public RefererCheckActionFilter(IConfiguration configuration)
        {
            _isRefererCheckEnabled = configuration.GetValue<bool>("AppSettings:RefererCheckEnabled");
            
            _refererHosts = new List<string>();
            string refererHosts = configuration.GetValue<string>("AppSettings:RefererHost");
            if (!string.IsNullOrEmpty(refererHosts))
                _refererHosts = refererHosts.Split(';').Select(x => x.ToLower()).ToList();

            _refererIgnoreUrlPaths = new List<string>();
            string refererIgnoreUrlPaths = configuration.GetValue<string>("AppSettings:RefererIgnoreUrlPaths");
            if (!string.IsNullOrEmpty(refererIgnoreUrlPaths))
                _refererIgnoreUrlPaths = refererIgnoreUrlPaths.Split(';').Select(x => x.ToLower()).ToList();

            _refererAssignUrlPaths = new List<string>();
            string refererAssignUrlPaths = configuration.GetValue<string>("AppSettings:RefererAssignUrlPaths");
            if (!string.IsNullOrEmpty(refererAssignUrlPaths))
                _refererAssignUrlPaths = refererAssignUrlPaths.Split(';').Select(x => x.ToLower()).ToList();

            _isIgnoreAjaxRequest = configuration.GetValue<bool>("AppSettings:RefererIgnoreAjaxRequest");
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (!_isRefererCheckEnabled)
            {
                base.OnActionExecuting(context);
                return;
            }

            // The ajax exemption needs both the header equal to XMLHttpRequest, in any case, and
            // the RefererIgnoreAjaxRequest setting.
            var request = context.HttpContext.Request;
            // 忽略ajax请求
            if (request.Headers.ContainsKey("X-Requested-With")
                && string.Equals(request.Headers["X-Requested-With"], "XMLHttpRequest", StringComparison.OrdinalIgnoreCase)
                && this._isIgnoreAjaxRequest)
            {
                base.OnActionExecuting(context);
                return;
            }

            // Builds the rejection result but is only invoked at the end, after every check has
            // failed. Requests sent as JSON get a JSON body; all others get a small HTML page.
            Action act = () => {
                if (!string.IsNullOrEmpty(request.ContentType) && request.ContentType.ToLower().Contains("application/json"))
                {
                    context.Result = new JsonResult(new CallResultBase() { Message = "不支持的打开方式", Code = EnumStateCode.警告, Success = false })
                    {
                        StatusCode = StatusCodes.Status412PreconditionFailed,
                        ContentType="application/json"
                    };
                    return;
                }
                context.Result = new ContentResult
                {
                    StatusCode = StatusCodes.Status412PreconditionFailed,
                    Content = "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" /></head><body><h2>不支持的打开方式</h2></body></html>",
                    ContentType = "text/html"
                };
            };
            
            // 忽略项
            if (_refererIgnoreUrlPaths.Count > 0)
            {
                // The ignore list is checked before the assign list. With ignore ["/a"] and assign
                // ["/a","/b"], a request for "/a" passes and "/c" passes because it is not
                // assigned. Only "/b" reaches the referer check.
                if (_refererIgnoreUrlPaths.IndexOf(context.HttpContext.Request.Path.Value.ToLower()) != -1)
                {
                    base.OnActionExecuting(context);
                    return;
                }
            }

            // 分配到的
            if (_refererAssignUrlPaths.Count > 0)
            {
                // A non-empty assign list limits checking to exactly those paths. An empty list
                // checks every path that is not ignored.
                if (_refererAssignUrlPaths.IndexOf(context.HttpContext.Request.Path.Value.ToLower()) == -1)
                {
                    base.OnActionExecuting(context);
                    return;
                }
            }

            // A missing Referer header, or a value that is not an absolute URI, falls through to
            // rejection.
            var referer = context.HttpContext.Request.Headers.FirstOrDefault(x => x.Key.ToLower() == "referer");
            if (!string.IsNullOrEmpty(referer.Key)
                && Uri.TryCreate(referer.Value.ToString(), UriKind.Absolute, out Uri refererUri))
            {
                string refererHost = refererUri.Host.ToLower();
                string refererAuthority = refererUri.Authority.ToLower();
                foreach (var item in _refererHosts)
                {
                    if (item == refererHost || item == refererAuthority)
                    {
                        base.OnActionExecuting(context);
                        return;
                    }
                }
            }
            act();
            return;
        }
    }
}
