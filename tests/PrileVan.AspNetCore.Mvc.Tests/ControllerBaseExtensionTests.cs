/*
 * Drives the example app's routes end to end through the shared ExampleFactory, so each test
 * exercises one controller helper against Redis and the login gateway. Most tests first log in
 * under a fresh name, then send the issued access token back as a bearer header, an auth query
 * value or a login code, and check what the helper rebuilds from it. Login routes nest the gateway
 * answer under result and the user under user. Failures such as unresolved sessions or a refused
 * login still arrive with status 200, as a CallResult body with Success false.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using PrileVan.Core.Domain;
using Xunit;

namespace PrileVan.AspNetCore.Mvc.Tests
{
    /// <summary>
    /// Shares one ExampleFactory with FilterTests through the example collection, so xUnit does not
    /// run these classes in parallel with each other.
    /// </summary>
    [Collection("example")]
    public class ControllerBaseExtensionTests
    {
        private readonly ExampleFactory _factory;

        public ControllerBaseExtensionTests(ExampleFactory factory)
        {
            _factory = factory;
        }

        private async Task<(string UserName, string Token)> LoginAsync()
        {
            // A fresh name per call keeps the logins of different tests apart; the WxOpen test
            // later sends this name as a code and expects it to count as bound.
            var userName = "user-" + Guid.NewGuid().ToString("N");
            var login = await _factory.SendAsync(HttpMethod.Post, "/login", new { userName, password = "secret", storeId = 3 });
            // The gateway answer is a CallResult whose Data holds the issued token.
            return (userName, (string)login["result"]["Data"]["access_token"]);
        }

        [Fact]
        public async Task Login_GivesTokenAndTheUserStoredForIt()
        {
            var login = await _factory.SendAsync(HttpMethod.Post, "/login", new { userName = "alice", password = "secret", storeId = 3 });

            Assert.True((bool)login["result"]["Success"]);
            Assert.NotEmpty((string)login["result"]["Data"]["access_token"]);
            Assert.Equal("alice", (string)login["user"]["UserName"]);
            // The storeId of 3 sent in the body is expected back on the stored user.
            Assert.Equal(3, (long)login["user"]["StoreId"]);
        }

        [Fact]
        public async Task Login_OfAUserWithoutOrgAccount_StillSucceeds()
        {
            // The test name marks dave as a user without an org account; the plain /login is still
            // expected to succeed, with no storeId sent.
            var login = await _factory.SendAsync(HttpMethod.Post, "/login", new { userName = "dave", password = "secret" });

            Assert.True((bool)login["result"]["Success"]);
            Assert.Equal("dave", (string)login["user"]["UserName"]);
        }

        [Fact]
        public async Task LoginOrg_GivesOrgUserOfTheDefaultCustomer()
        {
            var login = await _factory.SendAsync(HttpMethod.Post, "/org-login", new { userName = "bob", password = "secret" });

            // The request carries no customer header of its own, so OrgId is expected to equal the
            // configured AppSettings:DefaultCustomerId.
            var customerId = _factory.Services.GetRequiredService<IConfiguration>()["AppSettings:DefaultCustomerId"];
            Assert.Equal("bob", (string)login["user"]["UserName"]);
            Assert.Equal(customerId, (string)login["user"]["OrgId"]);
        }

        [Fact]
        public async Task CurrentUser_GivesTheLoggedInUserWithSidAndToken()
        {
            var (userName, token) = await LoginAsync();

            var me = await _factory.SendAsync(HttpMethod.Get, "/me", null, ("Authorization", "Bearer " + token));

            // The Sid claim read straight from the token must equal the Sid that the helper
            // reports.
            var sid = new JwtSecurityTokenHandler().ReadJwtToken(token).Claims.First(c => c.Type == ClaimTypes.Sid).Value;
            Assert.Equal(userName, (string)me["UserName"]);
            Assert.Equal(sid, (string)me["Sid"]);
            // Token is expected to hold the whole header value, Bearer prefix included.
            Assert.Equal("Bearer " + token, (string)me["Token"]);
        }

        [Fact]
        public async Task CurrentOrgUser_FollowsTheLinkOfTheLogin_ByHeaderAndByAuthQuery()
        {
            var (userName, token) = await LoginAsync();

            var byHeader = await _factory.SendAsync(HttpMethod.Get, "/org-user", null, ("Authorization", "Bearer " + token));
            // The same token sent as the auth query value must resolve to the same session as the
            // header.
            var byQuery = await _factory.SendAsync(HttpMethod.Get, "/org-user?auth=" + Uri.EscapeDataString(token));

            Assert.Equal(userName, (string)byHeader["UserName"]);
            Assert.NotNull((string)byHeader["OrgId"]);
            Assert.Equal((string)byHeader["Sid"], (string)byQuery["Sid"]);
        }

        [Fact]
        public async Task CurrentMallUser_ReadsIdFromJtiAndStoreFromShopId_OnlyFromASignedToken()
        {
            // The jti claim carries a JSON object; its id of 42 is expected back as UserId.
            var jti = new Claim("jti", "{\"id\":42,\"username\":\"carol\"}");
            // Signed with AppSettings:MallJwtSigningKey, a setting separate from the JwtSigningKey
            // used for login tokens.
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_factory.Services.GetRequiredService<IConfiguration>()["AppSettings:MallJwtSigningKey"]));
            var token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: new[] { jti }, expires: DateTime.UtcNow.AddMinutes(5), signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256)));

            // The token goes in the authori-zation header and the store in shop-id, which is
            // expected to become StoreId 7.
            var user = await _factory.SendAsync(HttpMethod.Get, "/mall-user", null, ("authori-zation", token), ("shop-id", "7"));
            // The same payload without a valid signature must give a failed result instead of a
            // user.
            var forged = await _factory.SendAsync(HttpMethod.Get, "/mall-user", null, ("authori-zation", ExampleFactory.UnsignedJwt(new { jti = jti.Value })));

            Assert.Equal(42, (long)user["UserId"]);
            Assert.Equal(7, (long)user["StoreId"]);
            Assert.False((bool)forged["Success"]);
        }

        [Fact]
        public async Task GetBizAuthCode_GivesTheHeader()
        {
            var client = _factory.CreateClient();
            client.DefaultRequestHeaders.Add("BL-AUTH-CODE", "code-123");

            // The body is the header value serialized as a JSON string, quotes included.
            Assert.Equal("\"code-123\"", await client.GetStringAsync("/biz-auth-code"));
        }

        private async Task<string> WxOpenStateAsync(string callback)
        {
            var url = await _factory.SendAsync(HttpMethod.Get, "/wxopen/url?callback=" + Uri.EscapeDataString(callback));
            Assert.Contains("callback_uri=" + Uri.EscapeDataString(callback), (string)url["Data"]);
            // Returns the state query value of the login URL, so a callback test can send it back.
            return System.Text.RegularExpressions.Regex.Match((string)url["Data"], "state=(\\w+)").Groups[1].Value;
        }

        [Fact]
        public async Task GetWxOpenLoginUrl_CarriesTheCallback()
        {
            // The callback contains ? and =, so the check in WxOpenStateAsync shows that it was
            // escaped rather than passed raw.
            Assert.NotEmpty(await WxOpenStateAsync("http://example.com/callback?x=1"));
        }

        [Fact]
        public async Task WxOpenLogin_BoundCodeGivesTheUser_UnboundCodeNone()
        {
            var (userName, _) = await LoginAsync();

            // The name logged in above is sent as the code and is expected to count as bound; each
            // callback fetches its own state.
            var bound = await _factory.SendAsync(HttpMethod.Get, $"/wxopen/callback?code={userName}&state={await WxOpenStateAsync("http://example.com/cb")}");
            var unbound = await _factory.SendAsync(HttpMethod.Get, $"/wxopen/callback?code=nobody-{Guid.NewGuid():N}&state={await WxOpenStateAsync("http://example.com/cb")}");

            Assert.Equal(userName, (string)bound["user"]["UserName"]);
            Assert.False((bool)unbound["result"]["Data"]["is_bind"]);
            // An unbound code gives is_bind false, and the user serializes as a JSON null token.
            Assert.Equal(JTokenType.Null, unbound["user"].Type);
        }

        /// <summary>
        /// Covers three session failures: no Authorization header, a token without a sid claim, and
        /// a sid with no stored session; each is expected to map to its own EnumStateCode.
        /// </summary>
        [Theory]
        [InlineData(null, EnumStateCode.网关请求用户授权信息不存在)]
        [InlineData("{}", EnumStateCode.未找到登录凭证中的用户唯一标识)]
        [InlineData("{\"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid\":\"no-such-session\"}", EnumStateCode.未登录或登录已过期)]
        public async Task CurrentUser_WithoutAValidSession_AnswersItsStateCode(string payload, EnumStateCode expected)
        {
            // Unsigned tokens are used here, and the test expects /org-user to report the sid and
            // session errors from their payloads.
            var headers = payload == null ? new (string, string)[0] : new[] { ("Authorization", ExampleFactory.UnsignedJwt(JObject.Parse(payload))) };

            var result = await _factory.SendAsync(HttpMethod.Get, "/org-user", null, headers);

            Assert.False((bool)result["Success"]);
            // Code is compared with the enum member's numeric value.
            Assert.Equal((int)expected, (int)result["Code"]);
        }

        [Fact]
        public async Task Login_RefusedByTheGateway_PassesItsMessageOn()
        {
            // An empty password makes the gateway refuse the login; its message is expected
            // unchanged at the top level, not nested under result.
            var result = await _factory.SendAsync(HttpMethod.Post, "/login", new { userName = "alice", password = "" });

            Assert.False((bool)result["Success"]);
            Assert.Equal("用户名或密码不能为空", (string)result["Message"]);
        }
    }
}
