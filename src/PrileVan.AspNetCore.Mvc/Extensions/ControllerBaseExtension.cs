/*
 * Extension methods that resolve the current caller from a request and run logins against remote
 * gateways. The current user comes from the Authorization header, or else from an `auth` query
 * parameter. Its payload claims are read by decoding the token's middle segment. The Sid claim
 * then keys a cached user model under "u-login:{sid}" in RedisHelper. The login methods post
 * credentials to a gateway, parse the returned token for its Sid and return the model cached under
 * that key. LoginAsync also logs into the operation gateway and stores a link from the primary sid
 * to the org sid, which CurrentOrgUser later follows. CurrentMallUser instead validates the
 * token's signature against a configured symmetric key.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PrileVan.AspNetCore.Mvc.Models;
using PrileVan.Core.Domain;
using PrileVan.Core.Exceptions;
using PrileVan.Core.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;

namespace PrileVan.AspNetCore.Mvc.Extensions
{
    public static class ControllerBaseExtension
    {
        /// <summary>
        /// Builds the cache key for a session's user model, e.g. sid "abc" gives "u-login:abc";
        /// both primary and org sessions are stored under this same prefix.
        /// </summary>
        private static string GetLoginKey(string sid)
        {
            return $"u-login:{sid}";
        }

        /// <summary>
        ///     虚拟登录账号
        /// </summary>
        private static string GetLoginLinkOrgLoginKey(string sid)
        {
            // Key under which LoginAsync stores the org sid for a primary sid, with the primary
            // token's lifetime; CurrentOrgUser reads it back.
            return $"u-login-link-org-login:{sid}";
        }

        /// <summary>
        ///     获取当前用户登录状态
        /// </summary>
        /// <param name="controllerBase"></param>
        /// <returns></returns>
        public static CurrentLoginUserModel CurrentUser(this ControllerBase controllerBase)
        {
            var claimsPrincipal = controllerBase.HttpContext.User;
            // Rejects requests the authentication middleware did not mark as authenticated; the
            // overload called next reads the raw token itself rather than these claims.
            if (claimsPrincipal == null || claimsPrincipal.Identity == null ||
                !claimsPrincipal.Identity.IsAuthenticated ||
                claimsPrincipal.Claims == null) throw new PrileVanException("当前未登录或登录凭证已过期", EnumStateCode.未登录或登录已过期);

            return CurrentUser(controllerBase.HttpContext);
        }

        /// <summary>
        /// Takes the second dot-separated segment (the payload), base64url-decodes it and turns
        /// each top-level JSON property into a claim whose value is the property's ToString().
        /// Nested objects therefore become JSON text. The signature segment is never consulted. A
        /// string with no '.' throws IndexOutOfRangeException.
        /// </summary>
        private static IEnumerable<Claim> ParseClaimsFromJwt(string jwt)
        {
            var payloadBase64 = jwt.Split('.')[1];
            var payload = ParseBase64WithoutPadding(payloadBase64);
            var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
            // Claim types are the raw JSON keys, so the Sid lookup in CurrentUser(claims) only
            // matches if the payload uses the full ClaimTypes.Sid URI as its key.
            return dict.Select(kvp => new Claim(kvp.Key, kvp.Value.ToString()));
        }

        /// <summary>
        /// Converts base64url to standard base64 and restores padding, e.g. a 10-character segment
        /// has length % 4 == 2, gets "==" and becomes 12 characters. A remainder of 1 can never
        /// come from valid base64url and throws.
        /// </summary>
        private static byte[] ParseBase64WithoutPadding(string input)
        {
            var base64 = input;
            base64 = base64.Replace('-', '+'); // 62nd char of encoding
            base64 = base64.Replace('_', '/'); // 63rd char of encoding

            switch (base64.Length % 4) // Pad with trailing '='s
            {
                case 0: break; // No pad chars in this case
                case 2:
                    base64 += "==";
                    break; // Two pad chars
                case 3:
                    base64 += "=";
                    break; // One pad char
                default:
                    throw new ArgumentOutOfRangeException(nameof(input), "Illegal base64url string!");
            }

            return Convert.FromBase64String(base64); // Standard base64 decoder
        }

        public static CurrentLoginUserModel CurrentUser(this HttpContext context)
        {
            // Stays empty unless the header or query string supplies a token; an empty value ends
            // in the exception below.
            var authorization = string.Empty;
            //先读取headers
            var authorizationHeader = context.Request.Headers.FirstOrDefault(x => x.Key.ToLower() == "authorization");
            // FirstOrDefault on the header collection yields a default pair with a null Key when
            // no header matches, which is what this tests.
            if (authorizationHeader.Key == null)
                //若没有从headers读取，则读取url的参数
                if (context.Request.QueryString.HasValue)
                {
                    // Captures everything after "auth=" up to the next '&'. The value is
                    // URL-decoded because query strings arrive encoded.
                    var query = Regex.Match(context.Request.QueryString.Value!,
                        @"[\&\?]?auth=([^&]+)");

                    if (query.Success && query.Groups != null && query.Groups.Count > 1)
                    {
                        authorization = query.Groups[1].Value;
                        authorization = System.Web.HttpUtility.UrlDecode(authorization);
                    }
                }

            // A non-empty header value always wins; the query string is only searched when no
            // authorization header key exists at all.
            if (!string.IsNullOrEmpty(authorizationHeader.Value)) authorization = authorizationHeader.Value;

            if (string.IsNullOrEmpty(authorization))
                throw new PrileVanException("未找到授权信息", EnumStateCode.网关请求用户授权信息不存在);

            // The raw token is kept on the model so callers can forward it downstream.
            var user = CurrentUser(ParseClaimsFromJwt(authorization));
            user.Token = authorization;
            return user;
        }

        public static CurrentOrgLoginUserModel CurrentOrgUser(this HttpContext context)
        {
            // Depends on an earlier LoginAsync having written the link key for this sid. The org
            // model is then loaded under the ordinary login-key prefix.
            var currentLoginSid = context.CurrentUser().Sid;
            var orgSid = RedisHelper.Get(GetLoginLinkOrgLoginKey(currentLoginSid));
            return RedisHelper.Get<CurrentOrgLoginUserModel>(GetLoginKey(orgSid));
        }

        public static string GetBizAuthCode(this HttpContext context)
        {
            // Compares upper-cased header names with RequestHeaderDefines.AUTH_CODE_HEADER and
            // returns null when no header matches.
            var authCodeHeader = context.Request.Headers.FirstOrDefault(x => x.Key.ToUpper() == RequestHeaderDefines.AUTH_CODE_HEADER);

            return authCodeHeader.Key == null ? null : (string) authCodeHeader.Value;
        }

        public static CurrentLoginUserModel CurrentMallUser(this HttpContext context)
        {
            // Uses its own header name, "authori-zation", so tokens sent under "authorization" are
            // not seen here.
            var authorizationHeader = context.Request.Headers.FirstOrDefault(x => x.Key.ToLower() == "authori-zation");
            if (authorizationHeader.Key == null) throw new PrileVanException("未找到授权信息", EnumStateCode.网关请求用户授权信息不存在);
            var shopIdHeader = context.Request.Headers.FirstOrDefault(x => x.Key.ToLower() == "shop-id");


            // Validates the signature with the key at AppSettings:MallJwtSigningKey, skipping
            // issuer and audience checks; ValidateToken throws on an invalid token. The jti
            // claim's value is parsed as JSON carrying id and username. When jti is missing, "{}"
            // is parsed and id keeps its default of 0.
            var result = JsonConvert.DeserializeAnonymousType(
                new JwtSecurityTokenHandler().ValidateToken(authorizationHeader.Value, new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(context.RequestServices.GetRequiredService<IConfiguration>().GetValue<string>("AppSettings:MallJwtSigningKey")))
                }, out _).Claims.FirstOrDefault(x => x.Type.ToLower() == JwtRegisteredClaimNames.Jti)?.Value ?? "{}",
                new {id = 0, username = ""});

            var user = new CurrentLoginUserModel();
            if (result != null) user.UserId = result.id;
            // Only UserId and StoreId are filled. A non-numeric shop-id header makes
            // Convert.ToInt64 throw FormatException.
            if (shopIdHeader.Key != null) user.StoreId = Convert.ToInt64((string) shopIdHeader.Value);

            return user;
        }

        /// <summary>
        /// Shared by both token paths: the Sid claim is required, and a cache miss is treated as an
        /// expired login. Sid is stamped onto the model after loading so callers get it even if the
        /// cached object lacks it.
        /// </summary>
        private static CurrentLoginUserModel CurrentUser(IEnumerable<Claim> claims)
        {
            var claimIdentitySid = claims
                .FirstOrDefault(x => x.Type == ClaimTypes.Sid)?.Value;
            if (string.IsNullOrEmpty(claimIdentitySid)) throw new PrileVanException("登录凭证无效", EnumStateCode.未找到登录凭证中的用户唯一标识);

            var currentUser = RedisHelper.Get<CurrentLoginUserModel>(GetLoginKey(claimIdentitySid));
            if (currentUser == null) throw new PrileVanException("当前未登录或登录凭证已过期", EnumStateCode.未登录或登录已过期);

            currentUser.Sid = claimIdentitySid;
            return currentUser;
        }

        /// <summary>
        ///     登录
        /// </summary>
        public static async Task<Tuple<CallResult<object>, CurrentLoginUserModel?>> LoginAsync(
            this ControllerBase that, IConfiguration configuration,
            string userName,
            string password, int? store_id = null)
        {
            // Each call creates its own HttpClient and disposes it when the method returns. The
            // client IP is forwarded in a request header.
            using var httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(configuration.GetSection("AppSettings:ServiceGateWayDomain").Value);
            httpClient.DefaultRequestHeaders.Add("BL-CIP", that.HttpContext.GetClientIp());

            var loginResponse = await httpClient.PostAsync("auth/login",
                new StringContent(
                    JsonConvert.SerializeObject(new
                    {
                        username = userName,
                        password = password,
                        store_id = store_id
                    }), Encoding.UTF8,
                    "application/json"));

            // The HTTP status is cast straight into EnumStateCode, e.g. a 401 response yields
            // (EnumStateCode)401.
            if (!loginResponse.IsSuccessStatusCode)
                throw new PrileVanException("登录出错", (EnumStateCode) loginResponse.StatusCode.ToInt());
            var loginContent = await loginResponse.Content.ReadAsStringAsync();
            if (string.IsNullOrEmpty(loginContent))
                throw new PrileVanException("响应为空", EnumStateCode.出错);

            // Data is dynamic; access_token and expires_in are read by name, and expires_in is
            // used as seconds for cache lifetimes.
            var loginResult = JsonConvert.DeserializeObject<CallResult<dynamic>>(loginContent);
            if (!loginResult.Success) throw new PrileVanException(loginResult.Message, loginResult.Code);
            if (loginResult.Data == null || loginResult.Data.access_token == null)
                throw new PrileVanException("响应内容为空", EnumStateCode.出错);


            var token = Convert.ToString(loginResult.Data.access_token);
            var expireAt = Convert.ToInt64(loginResult.Data.expires_in);


            var handler = new JwtSecurityTokenHandler();
            var jwtToken = handler.ReadToken(token) as JwtSecurityToken;
            // ReadToken only parses the token; the Sid is taken without validating the token.
            var sid = jwtToken.Claims
                .FirstOrDefault(claim => claim.Type == ClaimTypes.Sid)
                ?.Value;

            //尝试公司登录
            if (loginResult.Success)
            {
                // Reuses the same credentials against the operation gateway. An org result with
                // Success false returns a null model and leaves the primary login intact. An HTTP
                // error or empty body from that call throws and aborts the whole login.
                var loginOrgResult = await that.LoginOrgAsync(configuration, userName, password, store_id);

                if (loginOrgResult.Item1.Success)
                {
                    var orgResult = Convert.ToString(loginOrgResult.Item1.Data.access_token);
                    var expireOrgAt = Convert.ToInt64(loginOrgResult.Item1.Data.expires_in);

                    var handlerOrg = new JwtSecurityTokenHandler();
                    var jwtTokenOrg = handlerOrg.ReadToken(orgResult) as JwtSecurityToken;
                    var sidOrg = jwtTokenOrg.Claims
                        .FirstOrDefault(claim => claim.Type == ClaimTypes.Sid)
                        ?.Value;

                    // The org model cached under the org sid is updated with its token and sid and
                    // written back with the org token's lifetime. The link key is then written
                    // with the primary token's lifetime, e.g. expires_in 7200 keeps the link for
                    // two hours.
                    var currentOrgUser = RedisHelper.Get<CurrentOrgLoginUserModel>(GetLoginKey(sidOrg));
                    currentOrgUser.Token = orgResult;
                    currentOrgUser.Sid = sidOrg;
                    RedisHelper.Set(GetLoginKey(sidOrg), currentOrgUser,
                        TimeSpan.FromSeconds(expireOrgAt));
                    RedisHelper.Set(GetLoginLinkOrgLoginKey(sid), sidOrg,
                        TimeSpan.FromSeconds(expireAt));
                }
            }

            //role here
            return new Tuple<CallResult<object>, CurrentLoginUserModel?>(loginResult,
                RedisHelper.Get<CurrentLoginUserModel>(GetLoginKey(sid)));
        }

        public static async Task<Tuple<CallResult<dynamic>, CurrentOrgLoginUserModel?>> LoginOrgAsync(
            this ControllerBase that, IConfiguration configuration, string userName,
            string password, int? store_id = null)
        {
            // Mirrors LoginAsync against AppSettings:OperationGateWayDomain with two differences.
            // It also sends a customer id header, and an unsuccessful result is returned with a
            // null model instead of throwing.
            using var httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(configuration.GetSection("AppSettings:OperationGateWayDomain").Value);

            //后台接口过滤器使用
            httpClient.DefaultRequestHeaders.Add("BL-CIP", that.HttpContext.GetClientIp());

            // Falls back to a fixed constant when AppSettings:DefaultCustomerId is not configured.
            httpClient.DefaultRequestHeaders.Add("brivelin-customer-id", configuration.GetValue<string>("AppSettings:DefaultCustomerId") ?? "00000000-0000-0000-0000-000000000000");

            var loginResponse = await httpClient.PostAsync("auth/login",
                new StringContent(
                    JsonConvert.SerializeObject(
                        new
                        {
                            username = userName,
                            password = password,
                            store_id = store_id
                        }), Encoding.UTF8,
                    "application/json"));

            if (!loginResponse.IsSuccessStatusCode)
                throw new PrileVanException("登录出错", (EnumStateCode) loginResponse.StatusCode.ToInt());
            var loginContent = await loginResponse.Content.ReadAsStringAsync();
            if (string.IsNullOrEmpty(loginContent))
                throw new PrileVanException("响应为空", EnumStateCode.出错);

            var loginResult = JsonConvert.DeserializeObject<CallResult<dynamic>>(loginContent);
            // Returning instead of throwing lets LoginAsync treat a failed org login as optional.
            if (!loginResult.Success) return new Tuple<CallResult<dynamic>, CurrentOrgLoginUserModel?>(loginResult, null);

            if (loginResult.Data == null || loginResult.Data.access_token == null)
                throw new PrileVanException("响应内容为空", EnumStateCode.出错);
            var token = Convert.ToString(loginResult.Data.access_token);
            var expireAt = Convert.ToInt64(loginResult.Data.expires_in);
            var handler = new JwtSecurityTokenHandler();
            var jwtToken = handler.ReadToken(token) as JwtSecurityToken;
            var sid = jwtToken.Claims
                .FirstOrDefault(claim => claim.Type == ClaimTypes.Sid)
                ?.Value;

            //role here
            return new Tuple<CallResult<dynamic>, CurrentOrgLoginUserModel?>(loginResult,
                RedisHelper.Get<CurrentOrgLoginUserModel>(GetLoginKey(sid)));
        }

        /// <summary>
        /// First of two steps: posts the callback URI to auth/wxopen/login/init and returns the
        /// gateway's result unchanged. WxOpenLoginAsync completes the flow with the code and state.
        /// </summary>
        public static async Task<CallResult<object>> GetWxOpenLoginUrlAsync(this ControllerBase that,
            IConfiguration configuration,
            string callbackUrl)
        {
            using var httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(configuration.GetSection("AppSettings:ServiceGateWayDomain").Value);

            var loginResponse = await httpClient.PostAsync("auth/wxopen/login/init",
                new StringContent(
                    JsonConvert.SerializeObject(new
                    {
                        callback_uri = callbackUrl
                    }), Encoding.UTF8,
                    "application/json"));

            if (!loginResponse.IsSuccessStatusCode)
                throw new PrileVanException("获取code url出错", (EnumStateCode) loginResponse.StatusCode.ToInt());
            var loginContent = await loginResponse.Content.ReadAsStringAsync();
            if (string.IsNullOrEmpty(loginContent))
                throw new PrileVanException("响应为空", EnumStateCode.出错);

            var loginResult = JsonConvert.DeserializeObject<CallResult<object>>(loginContent);
            if (!loginResult.Success) throw new PrileVanException(loginResult.Message, loginResult.Code);

            return loginResult;
        }

        /// <summary>
        /// Second step: posts code and state to auth/wxopen/login/complete. A successful result is
        /// returned even when no local model is found, so callers can tell a bound account from an
        /// unbound one.
        /// </summary>
        public static async Task<Tuple<CallResult<object>, CurrentLoginUserModel?>> WxOpenLoginAsync(
            this ControllerBase that, IConfiguration configuration,
            string code, string state)
        {
            using var httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(configuration.GetSection("AppSettings:ServiceGateWayDomain").Value);
            httpClient.DefaultRequestHeaders.Add("BL-CIP", that.HttpContext.GetClientIp());

            var loginResponse = await httpClient.PostAsync("auth/wxopen/login/complete",
                new StringContent(
                    JsonConvert.SerializeObject(new
                    {
                        code = code,
                        state = state
                    }), Encoding.UTF8,
                    "application/json"));

            if (!loginResponse.IsSuccessStatusCode)
                throw new PrileVanException("登录出错", (EnumStateCode) loginResponse.StatusCode.ToInt());
            var loginContent = await loginResponse.Content.ReadAsStringAsync();
            if (string.IsNullOrEmpty(loginContent))
                throw new PrileVanException("响应为空", EnumStateCode.出错);

            var loginResult = JsonConvert.DeserializeObject<CallResult<dynamic>>(loginContent);
            if (!loginResult.Success) throw new PrileVanException(loginResult.Message, loginResult.Code);
            if (loginResult.Data == null)
                throw new PrileVanException("响应内容为空", EnumStateCode.出错);

            CurrentLoginUserModel result = null;
            // is_bind is converted through its string form, so values whose text is "true" or
            // "True" parse. Any text that is not a boolean throws FormatException.
            if (Convert.ToBoolean(loginResult.Data.is_bind.ToString()))
            {
                // Here the token sits under Data.token, unlike LoginAsync where access_token is
                // directly on Data.
                var token = Convert.ToString(loginResult.Data.token.access_token);
                var expireAt = Convert.ToInt64(loginResult.Data.token.expires_in);
                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadToken(token) as JwtSecurityToken;

                var sid = jwtToken.Claims
                .FirstOrDefault(claim => claim.Type == ClaimTypes.Sid)
                ?.Value;
                // Only bound accounts get a cached model; otherwise result stays null.
                result = RedisHelper.Get<CurrentLoginUserModel>(GetLoginKey(sid));
            }

            return new Tuple<CallResult<object>, CurrentLoginUserModel?>(loginResult, result);
        }
    }
}
