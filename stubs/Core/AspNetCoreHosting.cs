// Stand-in for the ASP.NET Core 6+ minimal-hosting members that Relay calls and that ASP.NET Core
// 2.3 (the last release for .NET Framework) lacks. Each member hands its work to 2.3's own
// WebHostBuilder, Kestrel and WebSockets middleware. Compiled for net48 only.
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Microsoft.AspNetCore.Builder
{
    public sealed class WebApplicationBuilder
    {
        sealed class LoggingBuilder(IServiceCollection services) : ILoggingBuilder
        {
            public IServiceCollection Services => services;
        }

        readonly ServiceCollection services = new();
        public WebApplicationBuilder() => Logging = new LoggingBuilder(services);
        public ILoggingBuilder Logging { get; }
        public IWebHostBuilder WebHost { get; } = new WebHostBuilder().UseKestrel();

        public WebApplication Build()
        {
            WebHost.ConfigureServices(target => { foreach (var service in services) target.Add(service); });
            return new WebApplication(WebHost);
        }
    }

    public sealed class WebApplication(IWebHostBuilder builder) : IAsyncDisposable
    {
        readonly List<Action<IApplicationBuilder>> pipeline = [];
        IWebHost? host;

        public static WebApplicationBuilder CreateSlimBuilder() => new();

        public ICollection<string> Urls => host?.ServerFeatures.Get<IServerAddressesFeature>()?.Addresses ?? [builder.GetSetting(WebHostDefaults.ServerUrlsKey)];

        public void UseWebSockets(WebSocketOptions options) => pipeline.Add(app => app.UseWebSockets(options));

        /// <summary>
        /// Both MapGet and Map hand the path to 2.3's Map branch, which matches by path prefix, so
        /// requests below that path also reach the handler. The MapGet and Map of ASP.NET Core 6+
        /// route to the exact path.
        /// </summary>
        public void MapGet(string path, Func<IResult> handler) =>
            pipeline.Add(app => app.Map(path, branch => branch.Run(ctx =>
            {
                if (ctx.Request.Method is "GET" or "HEAD") return handler().ExecuteAsync(ctx);
                ctx.Response.StatusCode = 405;
                return Task.CompletedTask;
            })));

        public void Map(string path, RequestDelegate handler) => pipeline.Add(app => app.Map(path, branch => branch.Run(handler)));

        public Task StartAsync(CancellationToken ct = default)
        {
            host = builder.Configure(app => { foreach (var step in pipeline) step(app); }).Build();
            return host.StartAsync(ct);
        }

        public async Task StopAsync(TimeSpan timeout)
        {
            if (host == null) return;
            using var cancel = new CancellationTokenSource(timeout);
            await host.StopAsync(cancel.Token);
        }

        public ValueTask DisposeAsync()
        {
            host?.Dispose();
            return default;
        }
    }

    public static class WebSocketOptionsCompat
    {
        // 2.3's middleware has no keep-alive timeout; its keep-alive interval still applies.
        extension(WebSocketOptions options)
        {
            public TimeSpan KeepAliveTimeout { get => Timeout.InfiniteTimeSpan; set { } }
        }
    }
}

namespace Microsoft.AspNetCore.Http
{
    public interface IResult
    {
        Task ExecuteAsync(HttpContext context);
    }

    public static class Results
    {
        sealed class TextResult(string text) : IResult
        {
            public Task ExecuteAsync(HttpContext context)
            {
                context.Response.ContentType = "text/plain; charset=utf-8";
                return context.Response.WriteAsync(text);
            }
        }

        public static IResult Text(string text) => new TextResult(text);
    }

    public static class HeaderCompat
    {
        extension(IHeaderDictionary headers)
        {
            public StringValues Origin => headers["Origin"];
        }
    }
}
