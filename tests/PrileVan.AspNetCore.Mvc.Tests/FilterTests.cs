/*
 * Checks the five global filters that the example host registers, through HTTP calls against its
 * routes. Each test picks inputs that make one filter answer: repeated identical posts for
 * anti-shake, an unresolved session and a malformed token for the exception filter, a missing
 * required field for model validation, a captured log entry for monitoring, and Referer and
 * content type variants for the referer check. Some filter answers use lower-case keys (success,
 * message), while others and the controllers keep the declared casing.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using PrileVan.Core.Domain;
using Xunit;

namespace PrileVan.AspNetCore.Mvc.Tests
{
    [Collection("example")]
    public class FilterTests
    {
        private readonly ExampleFactory _factory;

        public FilterTests(ExampleFactory factory)
        {
            _factory = factory;
        }

        [Fact]
        public async Task AntiShake_HoldsBackTheSamePost_EvenWithAnotherIgnoredParameter_ButNotANoAntiShakeAction()
        {
            // A random product keeps this body unique, so no earlier identical post can already be
            // held.
            var order = new { product = Guid.NewGuid().ToString("N"), quantity = 2 };

            var first = await _factory.SendAsync(HttpMethod.Post, "/orders?_t=1", order);
            // Only the _t query value differs, and the filter is expected to ignore it and treat
            // this as the same post.
            var second = await _factory.SendAsync(HttpMethod.Post, "/orders?_t=2", order);
            await _factory.SendAsync(HttpMethod.Post, "/orders/repeatable", order);
            // The NoAntiShake route is expected to accept the same body a second time in a row.
            var repeated = await _factory.SendAsync(HttpMethod.Post, "/orders/repeatable", order);

            Assert.Equal(order.product, (string)first["Data"]["Product"]);
            Assert.Equal("请求正在处理，请稍后重试", (string)second["message"]);
            Assert.Equal(order.product, (string)repeated["Product"]);
        }

        [Fact]
        public async Task GlobalException_AnswersPrileVanExceptionWithItsCode_OthersWithInternalServerError()
        {
            var business = await _factory.SendAsync(HttpMethod.Get, "/me");
            // A token that is not a JWT is expected to fail outside the business exception path
            // and be answered as InternalServerError.
            var other = await _factory.SendAsync(HttpMethod.Get, "/mall-user", null, ("authori-zation", "not-a-jwt"));

            Assert.Equal((int)EnumStateCode.未登录或登录已过期, (int)business["Code"]);
            Assert.Equal("当前未登录或登录凭证已过期", (string)business["Message"]);
            Assert.Equal((int)EnumStateCode.InternalServerError, (int)other["Code"]);
            Assert.Equal("服务器内部错误", (string)other["Message"]);
        }

        [Fact]
        public async Task ModelValidate_AnswersTheMessageOfTheMissingField_AlsoWhenTheSamePostIsRetried()
        {
            var result = await _factory.SendAsync(HttpMethod.Post, "/orders", new { quantity = 1 });
            // The identical retry is expected to get the validation message again, not the
            // anti-shake answer.
            var retried = await _factory.SendAsync(HttpMethod.Post, "/orders", new { quantity = 1 });

            Assert.False((bool)result["success"]);
            Assert.Equal("商品不能为空", (string)result["message"]);
            Assert.Equal("商品不能为空", (string)retried["message"]);
        }

        [Fact]
        public async Task MonitorLog_LogsUrlRequestAndResponse_AndMasksAuthorization()
        {
            var product = Guid.NewGuid().ToString("N");

            await _factory.SendAsync(HttpMethod.Post, "/orders/repeatable", new { product, quantity = 1 }, ("Authorization", "Bearer secret-token"));

            // The random product picks out this request's single monitor entry among the entries
            // queued by every test sharing the factory.
            var log = _factory.Logs.Single(l => l.Contains("请求地址") && l.Contains(product));
            Assert.Contains("请求地址: http://localhost/orders/repeatable", log);
            Assert.Contains($"请求内容: {{\"product\":\"{product}\",\"quantity\":1}}", log);
            Assert.Contains($"响应内容: {{\"Product\":\"{product}\",\"Quantity\":1}}", log);
            // The Authorization value is expected to be masked, and the token text must appear
            // nowhere in the entry.
            Assert.Contains("Authorization:******", log);
            Assert.DoesNotContain("secret-token", log);
        }

        [Fact]
        public async Task RefererCheck_RefusesTheAssignedPathWithoutAnAllowedReferer()
        {
            var client = _factory.CreateClient();
            // A JSON content type is expected to turn the refusal into a JSON body containing code
            // 3, instead of the HTML given to the bare request.
            var jsonRequest = new HttpRequestMessage(HttpMethod.Get, "/referer-checked") { Content = new StringContent("", Encoding.UTF8, "application/json") };
            var allowed = new HttpRequestMessage(HttpMethod.Get, "/referer-checked");
            // This Referer is expected to be on the allowed list.
            allowed.Headers.Referrer = new Uri("http://example.com/page");

            var none = await client.GetAsync("/referer-checked");
            var json = await client.SendAsync(jsonRequest);
            var passed = await client.SendAsync(allowed);

            Assert.Equal(412, (int)none.StatusCode);
            Assert.Equal("text/html", none.Content.Headers.ContentType.MediaType);
            Assert.Equal(412, (int)json.StatusCode);
            Assert.Contains("\"code\":3", await json.Content.ReadAsStringAsync());
            Assert.Equal(200, (int)passed.StatusCode);
            // /me is not refused without a Referer, which shows that the check applies only to the
            // assigned path; it answers 200 with a failed body.
            Assert.Equal(200, (int)(await client.GetAsync("/me")).StatusCode);
        }
    }
}
