// 登录网关的替身（stand-in）：代替厂商的登录网关服务，供本库的 ControllerBaseExtension 在本机调用。
// 服务网关在 /service/，运营网关在 /operation/，应答为 CallResult 形状的 JSON，登录用户以 RedisHelper 存于 u-login:{sid}。
using System;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CSRedis;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrileVan.AspNetCore.Mvc.Models;
using PrileVan.Core.Domain;

var app = WebApplication.CreateBuilder(args).Build();
RedisHelper.Initialization(new CSRedisClient(app.Configuration["Redis"]));
var expiresIn = app.Configuration.GetValue<int>("ExpiresIn");
var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(app.Configuration["JwtSigningKey"])), SecurityAlgorithms.HmacSha256);
// 曾经登录过的用户名（微信扫码时视为已绑定）与已发出的 state
var loggedIn = new ConcurrentDictionary<string, CurrentLoginUserModel>();
var states = new ConcurrentDictionary<string, bool>();
// 没有公司账号的用户名，运营网关拒绝其登录
var usersWithoutOrgAccount = app.Configuration.GetSection("UsersWithoutOrgAccount").Get<string[]>() ?? new string[0];

async Task<JObject> ReadBody(HttpRequest request)
{
    return JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
}

IResult Answer(bool success, string message, object data = null)
{
    return Results.Content(JsonConvert.SerializeObject(new { success, code = success ? 200 : (int)EnumStateCode.出错, message, data }), "application/json");
}

object Issue(CurrentLoginUserModel user)
{
    var sid = Guid.NewGuid().ToString("N");
    var token = new JwtSecurityToken(claims: new[] { new Claim(ClaimTypes.Sid, sid) }, expires: DateTime.UtcNow.AddSeconds(expiresIn), signingCredentials: credentials);
    RedisHelper.Set($"u-login:{sid}", user, expiresIn);
    return new { access_token = new JwtSecurityTokenHandler().WriteToken(token), expires_in = expiresIn };
}

async Task<IResult> Login(HttpRequest request, Func<JObject, CurrentLoginUserModel> create)
{
    var body = await ReadBody(request);
    var userName = (string)body["username"];
    if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty((string)body["password"]))
        return Answer(false, "用户名或密码不能为空");

    var user = create(body);
    if (user == null)
        return Answer(false, "该用户没有公司账号");
    user.UserId = BitConverter.ToInt32(MD5.HashData(Encoding.UTF8.GetBytes(userName))) & int.MaxValue;
    user.UserName = userName;
    user.StoreId = (long?)body["store_id"];
    return Answer(true, "登录成功", Issue(user));
}

app.MapPost("/service/auth/login", (HttpRequest request) => Login(request, body => loggedIn[(string)body["username"]] = new CurrentLoginUserModel()));

app.MapPost("/operation/auth/login", (HttpRequest request) => Login(request, body => Array.IndexOf(usersWithoutOrgAccount, (string)body["username"]) >= 0 ? null : new CurrentOrgLoginUserModel
{
    OrgId = Guid.Parse(request.Headers["brivelin-customer-id"]),
    LimitUseQty = app.Configuration.GetValue<int>("LimitUseQty")
}));

app.MapPost("/service/auth/wxopen/login/init", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    var state = Guid.NewGuid().ToString("N");
    states[state] = true;
    return Answer(true, "ok", $"{request.Scheme}://{request.Host}/service/auth/wxopen/authorize?callback_uri={Uri.EscapeDataString((string)body["callback_uri"])}&state={state}");
});

app.MapPost("/service/auth/wxopen/login/complete", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    if (!states.TryRemove((string)body["state"] ?? "", out _))
        return Answer(false, "state无效");

    var bound = loggedIn.TryGetValue((string)body["code"] ?? "", out var user);
    return Answer(true, "ok", new { is_bind = bound, token = bound ? Issue(user) : null });
});

app.Run();
