/*
 * Hosts the example app in memory for the tests and captures its log output, so a test can call
 * routes and then inspect what was logged. The factory acts as its own logger provider and logger:
 * every log call, at any category or level, is formatted and queued into Logs. SendAsync sends an
 * optional JSON body with any headers, requires status 200 and parses the reply as a JObject.
 * UnsignedJwt builds tokens that carry a payload but cannot pass signature validation.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrileVan.AspNetCore.Mvc.Tests
{
    /// <summary>
    /// 以示例应用为宿主，连接 .ci/run 启动的 Redis 与登录网关替身
    /// </summary>
    public class ExampleFactory : WebApplicationFactory<Program>, ILoggerProvider, ILogger
    {
        public ConcurrentQueue<string> Logs { get; } = new ConcurrentQueue<string>();

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureLogging(logging => logging.AddProvider(this));
        }

        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Logs.Enqueue(formatter(state, exception));

        public async Task<JObject> SendAsync(HttpMethod method, string url, object body = null, params (string Name, string Value)[] headers)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // TryAddWithoutValidation lets names such as authori-zation and raw token values
            // through without header format checks.
            foreach (var header in headers) request.Headers.TryAddWithoutValidation(header.Name, header.Value);
            // A new client per call, so no cookies or default headers carry over between requests.
            var response = await CreateClient().SendAsync(request);
            Assert.Equal(200, (int)response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// 未签名的JWT，只有载荷
        /// </summary>
        public static string UnsignedJwt(object payload)
        {
            var json = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));
            // The payload is made base64url by dropping = padding and swapping + and / for - and
            // _; with a fixed header and x as the signature, the token parses but cannot verify.
            return "e30." + json.TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".x";
        }
    }

    /// <summary>
    /// Binds the example collection name to one ExampleFactory, shared by every class marked with
    /// that collection.
    /// </summary>
    [CollectionDefinition("example")]
    public class ExampleCollection : ICollectionFixture<ExampleFactory>
    {
    }
}
