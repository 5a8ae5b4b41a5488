/*
 * Verifies how the admin side turns stored applications, APIs, policies and global settings into
 * an Ocelot FileConfiguration, and how it pushes that configuration to a running gateway.
 * StartGatewayAsync launches an in-process GatewayStub on a free port. WaitForApplyAsync polls the
 * handler's apply status until it leaves "RUNNING", because DeployAsync and ApplyConfigAsync
 * return before the push finishes. The last test checks OpenAPI 3 and Swagger 2 exports built from
 * application and API document settings, using the configured gateway host as the server address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ocelot.Configuration.File;
using Xunit;
using GALREVAN.APIGateway.Admin.BussinessLogic;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common.Responses;
using Stubs.Gateway;

namespace GALREVAN.APIGateway.Admin.Tests
{
    public class DeployTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS choose a free port; app.Urls then reports the bound
        /// address, which is returned so the admin host can target it.
        /// </summary>
        private static async Task<(GatewayStub Gateway, WebApplication App, string Url)> StartGatewayAsync()
        {
            var gateway = new GatewayStub();
            var app = gateway.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await app.StartAsync();
            return (gateway, app, app.Urls.First());
        }

        /// <summary>
        /// Polls up to 100 times with 100 ms between checks, about ten seconds in all, and returns
        /// the first status other than "RUNNING", or "RUNNING" if the apply never settles in that
        /// time.
        /// </summary>
        private static async Task<string> WaitForApplyAsync(IApplicationHandler handler)
        {
            for (var i = 0; i < 100; i++)
            {
                var state = await handler.GetApplyConfigProcessAsync();
                if (state != "RUNNING")
                {
                    return state;
                }
                await Task.Delay(100);
            }
            return "RUNNING";
        }

        [Fact]
        public async Task DeployConfigBuildsRoutesAggregatesAndGlobalConfig()
        {
            using var host = new TestHost();
            var shop = await host.CreateApplicationAsync("Shop", "/shop");
            // The application-level transform sets X-App and X-Both; the API below overrides
            // X-Both, so the deployed route should carry the API's value.
            await host.Get<IApplicationHandler>().UpdateAdvancedConfigAsync(shop.Id, new ApiAdvancedConfigModel { UpstreamHeaderTransform = new Dictionary<string, string> { ["X-App"] = "shop", ["X-Both"] = "app" } });
            var blog = await host.CreateApplicationAsync("Blog", "/blog");
            var full = await host.Get<IPolicyHandler>().CreateAsync(new PolicyCreateModel
            {
                Name = "Full", AuthEnabled = true, AuthScheme = "Bearer", AuthAllowedScopes = "read, write", AuthClaimsRequirement = "{\"role\":\"admin\"}",
                RatelimitEnabled = true, RatelimitClientWhitelist = "ops", RatelimitPeriod = "1m", RatelimitPeriodTimespan = 30, RatelimitLimit = 10,
                QOSEnabled = true, QOSExceptionsAllowedBeforeBreaking = 3, QOSDurationOfBreak = 1000, QOSTimeoutValue = 5000,
                SecurityEnabled = true, SecurityIPAllowedList = "127.0.0.1", SecurityIPBlockedList = "127.0.0.2,127.0.0.3",
                CacheEnabled = true, CacheTtlSeconds = 15, CacheRegion = "items"
            });
            // This policy enables only caching, so its route should carry cache options while
            // auth, rate limit, QoS and security options are null.
            var cacheOnly = await host.Get<IPolicyHandler>().CreateAsync(new PolicyCreateModel { Name = "Cache", CacheEnabled = true, CacheTtlSeconds = 60, AuthEnabled = false, AuthScheme = "Bearer" });
            var items = await host.CreateApiAsync(shop.Id, "Items", "/items", "GET", x =>
            {
                x.PolicyId = full.Id;
                x.Priority = 2;
                (x.ServicePath, x.ServiceHTTPMethod, x.ServiceScheme, x.ServiceHostAndPorts) = ("/v1/items", "POST", "https", "items.local:8080, backup.local:8081");
                // Service authorization is stored as serialized JSON; on deploy it becomes an
                // Authorization header of the form "scheme parameter", here "Bearer secret".
                x.ServiceAuthorization = JsonConvert.SerializeObject(new ApiServiceAuthorizationModel { Scheme = "Bearer", Parameter = "secret" });
            });
            await host.Get<IApiHandler>().UpdateAdvancedConfigAsync(items.Id, new ApiAdvancedConfigModel { UpstreamHeaderTransform = new Dictionary<string, string> { ["X-Both"] = "api" } });
            var posts = await host.CreateApiAsync(blog.Id, "Posts", "/posts", "GET", x => (x.PolicyId, x.ServicePath, x.ServiceHostAndPorts) = (cacheOnly.Id, "/posts", "blog.local:80"));
            // An aggregate API lists its member API ids, separated by commas; deploy turns it into
            // an aggregate keyed by those APIs' SEQCODEs instead of a route.
            await host.CreateApiAsync(shop.Id, "All", "/all", "GET", x => (x.IsAggregate, x.AggregateFromIds, x.Aggregator) = (true, $"{items.Id},{posts.Id}", "Merger"));
            await host.Get<IGlobalConfigHandler>().SetAsync(new AmGlobalConfig { BaseUrl = "http://gateway.local", RequestIdKey = "X-Request" });

            // DeployConfigAsync only builds the configuration; nothing is sent to a gateway here.
            var config = await host.Get<IApplicationHandler>().DeployConfigAsync();

            Assert.Equal(("http://gateway.local", "X-Request"), (config.GlobalConfiguration.BaseUrl, config.GlobalConfiguration.RequestIdKey));
            var aggregate = Assert.Single(config.Aggregates);
            // Upstream templates join the application BasePath and the API path, so "/shop" plus
            // "/all" gives "/shop/all".
            Assert.Equal(("/shop/all", "Merger"), (aggregate.UpstreamPathTemplate, aggregate.Aggregator));
            Assert.Equal(new[] { items.SEQCODE, posts.SEQCODE }.OrderBy(x => x), aggregate.RouteKeys.OrderBy(x => x));
            // The aggregate API produces no route of its own, so only Items and Posts appear.
            Assert.Equal(2, config.Routes.Count);

            // Routes are keyed by the API's SEQCODE, the same key the aggregate refers to.
            var route = config.Routes.Single(x => x.Key == items.SEQCODE);
            Assert.Equal(("/shop/items", "GET", "/v1/items", "POST", "https", 2), (route.UpstreamPathTemplate, route.UpstreamHttpMethod.Single(), route.DownstreamPathTemplate, route.DownstreamHttpMethod, route.DownstreamScheme, route.Priority));
            // The host list "items.local:8080, backup.local:8081" is split on commas and trimmed
            // into two host and port entries, kept in order.
            Assert.Equal(new[] { "items.local:8080", "backup.local:8081" }, route.DownstreamHostAndPorts.Select(x => $"{x.Host}:{x.Port}"));
            // Scopes "read, write" come back trimmed, and the claims requirement JSON becomes a
            // dictionary keyed by claim name.
            Assert.Equal(("Bearer", "read,write", "admin"), (route.AuthenticationOptions.AuthenticationProviderKey, string.Join(",", route.AuthenticationOptions.AllowedScopes), route.RouteClaimsRequirement["role"]));
            Assert.Equal((true, "1m", 30d, 10L, "ops"), (route.RateLimitOptions.EnableRateLimiting, route.RateLimitOptions.Period, route.RateLimitOptions.PeriodTimespan, route.RateLimitOptions.Limit, route.RateLimitOptions.ClientWhitelist.Single()));
            Assert.Equal((3, 1000, 5000), (route.QoSOptions.ExceptionsAllowedBeforeBreaking, route.QoSOptions.DurationOfBreak, route.QoSOptions.TimeoutValue));
            Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, route.SecurityOptions.IPBlockedList);
            Assert.Equal((15, "items"), (route.FileCacheOptions.TtlSeconds, route.FileCacheOptions.Region));
            // Header transforms merge three sources: X-App from the application, X-Both overridden
            // by the API, and Authorization built from the service authorization.
            Assert.Equal(("shop", "api", "Bearer secret"), (route.UpstreamHeaderTransform["X-App"], route.UpstreamHeaderTransform["X-Both"], route.UpstreamHeaderTransform["Authorization"]));

            var cached = config.Routes.Single(x => x.Key == posts.SEQCODE);
            Assert.Equal(60, cached.FileCacheOptions.TtlSeconds);
            Assert.Null(cached.AuthenticationOptions);
            Assert.Null(cached.RateLimitOptions);
            Assert.Null(cached.QoSOptions);
            Assert.Null(cached.SecurityOptions);
        }

        [Fact]
        public async Task ApplyReachesGatewayAndRecordsFailures()
        {
            var (gateway, gatewayApp, url) = await StartGatewayAsync();
            // await using disposes the gateway stub however the test exits.
            await using var _ = gatewayApp;
            // Command-line style arguments override the admin host's configuration, here pointing
            // Gateway:Host at the stub.
            using var host = new TestHost("--Gateway:Host=" + url);
            // Starting the host runs its registered hosted services, including the queued
            // background worker, before any apply is requested.
            await host.Host.StartAsync();
            var app = await host.CreateApplicationAsync("Shop", "/shop");
            await host.CreateApiAsync(app.Id, "Items", "/items", "GET", x => x.ServiceHostAndPorts = "items.local:80");

            var handler = host.Get<IApplicationHandler>();
            // DeployAsync returns true once the work is accepted; the actual outcome is read by
            // polling the apply status.
            Assert.True(await handler.DeployAsync(app.Id));
            Assert.Equal("DONE", await WaitForApplyAsync(handler));
            Assert.Equal("/shop/items", Assert.Single(gateway.Configuration.Routes).UpstreamPathTemplate);

            // The stub rejects a configuration with null Routes, and the recorded status begins
            // with "FAILED: 400", carrying the HTTP status code.
            Assert.True(await handler.ApplyConfigAsync(new FileConfiguration { Routes = null }));
            Assert.StartsWith("FAILED: 400", await WaitForApplyAsync(handler));

            // Starting and then stopping a listener on port 0 yields a local port with nothing
            // listening on it, so the push below cannot connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The optional second argument replaces the configured gateway address for this call
            // only.
            await handler.ApplyConfigAsync(new FileConfiguration(), $"http://127.0.0.1:{closedPort}");
            Assert.StartsWith("FAILED", await WaitForApplyAsync(handler));

            // Pushing an empty configuration to the live stub succeeds and replaces the route set
            // deployed earlier.
            await handler.ApplyConfigAsync(new FileConfiguration(), url);
            Assert.Equal("DONE", await WaitForApplyAsync(handler));
            Assert.Empty(gateway.Configuration.Routes);

            // An unknown application id is rejected with NotExisted.
            var error = await Assert.ThrowsAsync<CoreExceptionModel>(() => handler.DeployAsync(Guid.NewGuid()));
            Assert.Equal(Code.NotExisted, error.Code);
            await host.Host.StopAsync();
        }

        [Fact]
        public async Task ExportOpenApiAndSwagger()
        {
            // No gateway runs in this test; the configured host only feeds the server address
            // written into the exported documents.
            using var host = new TestHost("--Gateway:Host=http://127.0.0.1:5200");
            var app = await host.CreateApplicationAsync("Shop", "/shop");
            await host.Get<IApplicationHandler>().UpdateDocumentConfigAsync(app.Id, new DocumentConfigModel { Title = "Shop API", Version = "2.1" });
            // Two APIs share the path "/items" with GET and POST, so both become operations under
            // one path entry.
            var items = await host.CreateApiAsync(app.Id, "Items", "/items");
            await host.Get<IApiHandler>().UpdateDocumentConfigAsync(items.Id, new ApiDocumentConfigModel { Summary = "List items", Description = "All items" });
            await host.CreateApiAsync(app.Id, "Add item", "/items", "POST");
            var handler = host.Get<IApplicationHandler>();

            var openApi = JObject.Parse(await handler.ExportOpenApiAsync(app.Id));
            Assert.StartsWith("3.0", (string)openApi["openapi"]);
            // The server URL is the configured gateway host followed by the application BasePath.
            Assert.Equal(("Shop API", "2.1", "http://127.0.0.1:5200/shop"), ((string)openApi["info"]["title"], (string)openApi["info"]["version"], (string)openApi["servers"][0]["url"]));
            Assert.Equal(("List items", "All items", "Add item"), ((string)openApi["paths"]["/items"]["get"]["summary"], (string)openApi["paths"]["/items"]["get"]["description"], (string)openApi["paths"]["/items"]["post"]["summary"]));
            // The POST API has no document config of its own, yet it still gets a "200" response
            // entry.
            Assert.NotNull(openApi["paths"]["/items"]["post"]["responses"]["200"]);

            var swagger = JObject.Parse(await handler.ExportSwaggerAsync(app.Id));
            // Swagger 2 splits the same address into a host without its scheme and a separate
            // basePath.
            Assert.Equal(("2.0", "127.0.0.1:5200", "/shop", "Shop API"), ((string)swagger["swagger"], (string)swagger["host"], (string)swagger["basePath"], (string)swagger["info"]["title"]));
            Assert.Equal("Add item", (string)swagger["paths"]["/items"]["post"]["summary"]);

            var error = await Assert.ThrowsAsync<CoreExceptionModel>(() => handler.ExportSwaggerAsync(Guid.NewGuid()));
            Assert.Equal(Code.NotExisted, error.Code);
        }
    }
}
