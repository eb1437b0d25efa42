/*
 * Rejects POST requests with invalid model state by returning a JSON failure result with code
 * InternalServerError; requests with other methods pass through without this check.
 */
using PrileVan.Core.Domain;
using PrileVan.Core.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Collections.Generic;
using System.Linq;

namespace PrileVan.AspNetCore.Mvc.Filters
{
    /// <summary>
    /// Model参数校验
    /// </summary>
    public class ModelValidateActionFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (context.HttpContext.Request.Method.ToLower() != "post")
            {
                return;
            }

            if (!context.ModelState.IsValid)
            {
                // Only the first error of each invalid entry is kept, joined with "|": two failing
                // fields give e.g. "Name is required|Age must be positive".
                List<string> errlist = (from e in context.ModelState where e.Value.Errors.Count > 0 select e.Value.Errors.First().ErrorMessage).ToList();
                string msg = string.Join("|", errlist);
                context.Result = new JsonResult(CallResult.Fail(msg, EnumStateCode.InternalServerError));
            }
        }
    }
}
