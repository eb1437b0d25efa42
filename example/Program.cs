/*
 * Builds the example host: Redis via RedisHelper, JWT bearer authentication keyed by the
 * JwtSigningKey setting, and controllers with five global filters. After Build,
 * IocManager.ServiceProvider is assigned the app's services, and request bodies are made
 * rereadable ahead of authentication and routing.
 */
using System.Text;
using CSRedis;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using PrileVan.AspNetCore.Mvc.Filters;
using PrileVan.Core.Dependency;

var builder = WebApplication.CreateBuilder(args);
RedisHelper.Initialization(new CSRedisClient(builder.Configuration["Redis"]));

builder.Services.AddMemoryCache();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
{
    // Issuer and audience are not checked; the signature and, by default, the lifetime still are.
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuer = false,
        ValidateAudience = false,
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(builder.Configuration["JwtSigningKey"]))
    };
});
builder.Services.AddControllers(options =>
{
    options.Filters.Add<GlobalExceptionFilter>();
    options.Filters.Add<AntiShakeFilter>();
    options.Filters.Add<ModelValidateActionFilter>();
    options.Filters.Add<RefererCheckActionFilter>();
    options.Filters.Add<MonitorLogFilterAttribute>();
});

var app = builder.Build();
IocManager.ServiceProvider = app.Services;

// 过滤器会重读请求体
app.Use((context, next) =>
{
    // This is registered before MapControllers, so each body is already seekable when the filters
    // read it.
    context.Request.EnableBuffering();
    return next();
});
app.UseAuthentication();
app.MapControllers();
app.Run();
