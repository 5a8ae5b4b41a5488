/*
 * Covers the policy, token and global-config handlers and the service registration. The policy
 * test runs create, update, find, search, paging and deletes. The token tests check that a token
 * carries its expiry, that generating a new secret moves the cached entry, that updates refresh it
 * and that deletes clear it. GlobalConfigKeepsOneRow shows SetAsync overwriting a single row, and
 * RegistrationsResolve checks that the PostgreSQL and SQL Server registration paths each resolve
 * their own application handler and database provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;
using GALREVAN.APIGateway.Admin.BussinessLogic;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Business;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.APIGateway.Admin.Tests
{
    public class PolicyTokenConfigTests
    {
        [Fact]
        public async Task PolicyJobs()
        {
            using var host = new TestHost();
            var strict = await host.Get<IPolicyHandler>().CreateAsync(new PolicyCreateModel { Name = "Strict", RatelimitEnabled = true, RatelimitLimit = 5 });
            await host.Get<IPolicyHandler>().CreateAsync(new PolicyCreateModel { Name = "Open", Description = "no limits" });
            await host.Get<IPolicyHandler>().UpdateAsync(strict.Id, new PolicyModel { Name = "Strict", Description = "five a period", RatelimitEnabled = true, RatelimitLimit = 5 });
            var handler = host.Get<IPolicyHandler>();

            var found = await handler.FindAsync(strict.Id);
            Assert.Equal(("five a period", 5L, true), (found.Description, found.RatelimitLimit, found.RatelimitEnabled));
            // "LIMITS" finds Open through its description "no limits", regardless of case;
            // Strict's description does not contain the word.
            Assert.Equal("Open", Assert.Single(await handler.GetListAsync(new PolicyQueryModel { FullTextSearch = "LIMITS" })).Name);
            var page = await handler.GetPageAsync(new PolicyQueryModel { Sort = "-Name", PageSize = 1 });
            // Two policies at one per page make two pages, and descending name order puts "Strict"
            // first.
            Assert.Equal((2, 2, "Strict"), (page.TotalRecords, page.TotalPages, page.Content[0].Name));
            Assert.Single((await handler.GetPageAsync(new PolicyQueryModel { PageSize = 1 })).Content);

            await handler.DeleteAsync(strict.Id);
            // After the single delete only Open remains, so deleting every listed id returns
            // exactly one item.
            Assert.Single(await handler.DeleteRangeAsync((await handler.GetListAsync(new PolicyQueryModel())).Select(x => x.Id).ToList()));
            var error = await Assert.ThrowsAsync<CoreExceptionModel>(() => host.Get<IPolicyHandler>().FindAsync(strict.Id));
            // Looking up a removed policy reports NotFound.
            Assert.Equal(Code.NotFound, error.Code);
        }

        [Fact]
        public async Task TokenJobs()
        {
            using var host = new TestHost();
            var token = await host.Get<ITokenHandler>().CreateAsync(new TokenCreateModel { Name = "Partner", Duration = 60 });
            // The token is Base64 of ASCII text whose second '-'-separated part is the expiry in
            // Unix seconds; Duration 60 places it about 60 seconds ahead, and the range 50 to 61
            // allows for time spent in the call.
            var expiry = long.Parse(System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(token.Token)).Split('-')[1]);
            Assert.InRange(expiry - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 50, 61);

            var cache = host.Get<IDistributedCache>();
            // The cache key joins SecretKey and Token as "TK_{secret}_{token}", so changing either
            // one moves the entry to a new key.
            Task<string> Cached(TokenModel x) => cache.GetStringAsync("TK_" + x.SecretKey + "_" + x.Token);

            // GenerateTokenAsync replaces the secret; the entry under the old key is gone and one
            // under the new key exists.
            var generated = await host.Get<ITokenHandler>().GenerateTokenAsync(token.Id);
            Assert.NotEqual(token.SecretKey, generated.SecretKey);
            Assert.Null(await Cached(token));
            Assert.NotNull(await Cached(generated));

            generated.Description = "renamed";
            // Id is blanked in the body, but the update still reaches the stored token through the
            // id passed as the first argument.
            generated.Id = Guid.Empty;
            await host.Get<ITokenHandler>().UpdateAsync(token.Id, generated);
            var handler = host.Get<ITokenHandler>();
            var found = await handler.FindAsync(token.Id);
            Assert.Equal(("renamed", generated.Token), (found.Description, found.Token));
            // The cached value is rewritten with the new description.
            Assert.Contains("renamed", await Cached(found));
            Assert.Single(await handler.GetListAsync(new TokenQueryModel { FullTextSearch = "partner" }));
            Assert.Equal(1, (await handler.GetPageAsync(new TokenQueryModel { Sort = "+Name", PageSize = 5 })).TotalRecords);

            var other = await handler.CreateAsync(new TokenCreateModel { Name = "Other" });
            Assert.Single(await handler.GetListAsync(new TokenQueryModel { PageSize = 1 }));
            Assert.Single((await handler.GetPageAsync(new TokenQueryModel { PageSize = 1 })).Content);
            await handler.DeleteRangeAsync(new List<Guid> { other.Id });
            await handler.DeleteAsync(token.Id);
            // Both DeleteRangeAsync and DeleteAsync remove the matching cache entries.
            Assert.Null(await Cached(other));
            Assert.Null(await Cached(found));
            await Assert.ThrowsAsync<CoreExceptionModel>(() => handler.FindAsync(token.Id));
            // A range delete that names an already removed token throws.
            await Assert.ThrowsAsync<CoreExceptionModel>(() => handler.DeleteRangeAsync(new List<Guid> { token.Id }));
        }

        [Fact]
        public async Task GlobalConfigKeepsOneRow()
        {
            using var host = new TestHost();
            // Before any Set, GetAsync returns an object whose BaseUrl is null, not null itself.
            Assert.Null((await host.Get<IGlobalConfigHandler>().GetAsync()).BaseUrl);

            await host.Get<IGlobalConfigHandler>().SetAsync(new AmGlobalConfig { BaseUrl = "http://first", RequestIdKey = "Req" });
            // The second Set replaces the first rather than adding a row, as the count of 1 below
            // shows.
            await host.Get<IGlobalConfigHandler>().SetAsync(new AmGlobalConfig { BaseUrl = "http://second" });

            Assert.Equal("http://second", (await host.Get<IGlobalConfigHandler>().GetAsync()).BaseUrl);
            Assert.Equal(1, await host.Get<APIMngDbContext>().AmGlobalConfig.CountAsync());
        }

        [Fact]
        public void RegistrationsResolve()
        {
            using var host = new TestHost();
            // The default TestHost registers the PostgreSQL application handler.
            Assert.IsType<PostgreSqlApplicationHandler>(host.Get<IApplicationHandler>());
            host.Get<IApiHandler>();
            host.Get<ISubscriberHandler>();
            host.Get<ICategoryHandler>();
            host.Get<ILGSPHandler>();
            // The queued background worker is registered as a hosted service.
            Assert.Contains(host.Host.Services.GetServices<IHostedService>(), x => x is BackgroundWoker.QueuedHostedService);

            // A separate generic host built with the SQL Server registration must resolve the MS
            // SQL handler; IsSqlServer checks only the configured provider, so no database
            // connection is needed.
            using var sqlServer = Host.CreateDefaultBuilder()
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureServices((context, services) => services
                    .RegisterAPIGatewayServiceComponents(context.Configuration)
                    .RegisterAPIGatewayServiceUseMSSqlComponents(context.Configuration))
                .Build();
            // Services are resolved inside a scope so that scoped registrations can be created.
            using var scope = sqlServer.Services.CreateScope();
            Assert.IsType<MSSqlApplicationHandler>(scope.ServiceProvider.GetRequiredService<IApplicationHandler>());
            Assert.True(scope.ServiceProvider.GetRequiredService<APIMngDbContext>().Database.IsSqlServer());
        }
    }
}
