/*
 * Exposes one route per public helper of the library, so tests can reach each helper over HTTP and
 * read its result as raw JSON. Every action serializes through JsonContent with Newtonsoft.Json.
 * Each login action passes the injected configuration and the request fields to a helper and
 * returns the helper's tuple as one object, { result, user }. The order actions echo their bodies,
 * so the global filters registered in example/Program.cs decide what the caller sees.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using PrileVan.AspNetCore.Mvc.Attrs;
using PrileVan.AspNetCore.Mvc.Extensions;
using PrileVan.Core.Domain;

namespace Example.Controllers
{
    public class LoginRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Nullable, so a login body without storeId binds to null instead of failing; it is passed
        /// to the login helpers unchanged.
        /// </summary>
        public int? StoreId { get; set; }
    }

    public class OrderRequest
    {
        /// <summary>
        /// FilterTests expects exactly this message back when product is absent from an order.
        /// </summary>
        [Required(ErrorMessage = "商品不能为空")]
        public string Product { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>
    /// 示例：每个动作调用库的一个公开方法，返回其结果
    /// </summary>
    public class ExampleController : ControllerBase
    {
        private readonly IConfiguration _configuration;

        public ExampleController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// JsonConvert keeps the declared property casing, such as Success and UserName, which is
        /// how the tests read the output.
        /// </summary>
        private ContentResult JsonContent(object value)
        {
            return Content(JsonConvert.SerializeObject(value), "application/json");
        }

        [HttpPost("login")]
        public async Task<IActionResult> Login([FromBody] LoginRequest request)
        {
            // The helper returns the gateway answer and the user built from it; both go out
            // together, so a failed login shows a result with a null user.
            var (result, user) = await this.LoginAsync(_configuration, request.UserName, request.Password, request.StoreId);
            return JsonContent(new { result, user });
        }

        [HttpPost("org-login")]
        public async Task<IActionResult> OrgLogin([FromBody] LoginRequest request)
        {
            var (result, user) = await this.LoginOrgAsync(_configuration, request.UserName, request.Password, request.StoreId);
            return JsonContent(new { result, user });
        }

        [HttpGet("me")]
        public IActionResult Me() => JsonContent(this.CurrentUser());

        [HttpGet("org-user")]
        public IActionResult OrgUser() => JsonContent(HttpContext.CurrentOrgUser());

        [HttpGet("mall-user")]
        public IActionResult MallUser() => JsonContent(HttpContext.CurrentMallUser());

        [HttpGet("biz-auth-code")]
        public IActionResult BizAuthCode() => JsonContent(HttpContext.GetBizAuthCode());

        [HttpGet("wxopen/url")]
        public async Task<IActionResult> WxOpenUrl(string callback) => JsonContent(await this.GetWxOpenLoginUrlAsync(_configuration, callback));

        [HttpGet("wxopen/callback")]
        public async Task<IActionResult> WxOpenCallback(string code, string state)
        {
            var (result, user) = await this.WxOpenLoginAsync(_configuration, code, state);
            return JsonContent(new { result, user });
        }

        /// <summary>
        /// Wraps the order in a CallResult, so the first of two identical posts shows Data.Product;
        /// FilterTests expects the anti-shake filter to answer the repeat with a message instead.
        /// </summary>
        [HttpPost("orders")]
        public IActionResult CreateOrder([FromBody] OrderRequest order) => JsonContent(new CallResult<OrderRequest> { Success = true, Data = order });

        /// <summary>
        /// NoAntiShake lets identical posts through repeatedly; this action echoes the bare order
        /// with no CallResult wrapper.
        /// </summary>
        [NoAntiShake]
        [HttpPost("orders/repeatable")]
        public IActionResult CreateRepeatableOrder([FromBody] OrderRequest order) => JsonContent(order);

        /// <summary>
        /// FilterTests expects RefererCheckActionFilter to answer 412 here unless an allowed
        /// Referer is sent.
        /// </summary>
        [HttpGet("referer-checked")]
        public IActionResult RefererChecked() => Content("来源检查通过");
    }
}
