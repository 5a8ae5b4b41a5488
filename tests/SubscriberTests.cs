/*
 * xUnit tests that drive the subscriber handler against a fresh database per test, using TestHost
 * to build applications and APIs first. Each test creates subscribers and registers them directly,
 * to an application, an API, a group or a custom code list. It then checks both the database rows
 * and the JSON registration list that is kept in the distributed cache under
 * Helper.RegisterCollectionKey. Every service is resolved through host.Get, so each call runs in
 * its own scope and reads what earlier calls persisted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using Xunit;
using GALREVAN.APIGateway.Admin.BussinessLogic;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.APIGateway.Admin.Tests
{
    public class SubscriberTests
    {
        /// <summary>
        /// Reads the registration list from the distributed cache as a JSON string and deserializes
        /// it, so tests can check what the handler wrote there rather than what it returns.
        /// </summary>
        private static async Task<List<RegisterApiCustom>> CollectionAsync(TestHost host)
        {
            return JsonConvert.DeserializeObject<List<RegisterApiCustom>>(await host.Get<IDistributedCache>().GetStringAsync(Helper.RegisterCollectionKey));
        }

        private static Task<SubscriberModel> CreateAsync(TestHost host, string name)
        {
            return host.Get<ISubscriberHandler>().CreateAsync(new SubscriberCreateModel { Name = name, Email = name + "@example.org", AllowedHost = name + ".example.org" });
        }

        [Fact]
        public async Task CreateUpdateFindListAndDelete()
        {
            using var host = new TestHost();
            var app = await host.CreateApplicationAsync("Shop", "/shop");
            var api = await host.CreateApiAsync(app.Id, "Items", "/items");
            var alice = await CreateAsync(host, "alice");
            var bob = await CreateAsync(host, "bob");
            var carol = await CreateAsync(host, "carol");
            // Alice is tied to the application and bob to the API, while carol stays unregistered;
            // the filtered queries below depend on this split.
            await host.Get<ISubscriberHandler>().RegisterApplicationAsync(alice.Id, new RegisterApplication { ApplicationId = app.Id, TokenModel = new TokenCreateModel { Name = "a" } });
            await host.Get<ISubscriberHandler>().RegisterApiAsync(bob.Id, new RegisterApi { ApiId = api.Id, TokenModel = new TokenCreateModel { Name = "b" } });

            // Mutates the model returned by create and sends it back; FindAsync then runs in a new
            // scope, so it sees only persisted values.
            alice.AllowAll = true;
            alice.Description = "first";
            await host.Get<ISubscriberHandler>().UpdateAsync(alice.Id, alice);
            var handler = host.Get<ISubscriberHandler>();
            var found = await handler.FindAsync(alice.Id);
            Assert.Equal(("first", true), (found.Description, found.AllowAll));

            // Filtering by ApplicationId is expected to yield only alice, and filtering by ApiId
            // only bob, each through a different query method.
            Assert.Equal("alice", Assert.Single(await handler.GetListAsync(new SubscriberQueryModel { ApplicationId = app.Id })).Name);
            Assert.Equal("bob", Assert.Single((await handler.GetPageAsync(new SubscriberQueryModel { ApiId = api.Id })).Content).Name);
            Assert.Empty(await handler.GetListAsync(new SubscriberQueryModel { ApiId = Guid.NewGuid() }));
            // "-Name" sorts descending, so with three subscribers and PageSize 2 there are two
            // pages (3 / 2 rounded up), and page 1 holds carol then bob; Name must survive the
            // "Id,Name" field selection.
            var page = await handler.GetPageAsync(new SubscriberQueryModel { Sort = "-Name", PageSize = 2, CurrentPage = 1, Fields = "Id,Name" });
            Assert.Equal((3, 2, "carol", "bob"), (page.TotalRecords, page.TotalPages, page.Content[0].Name, page.Content[1].Name));
            // With PageSize 1 and no CurrentPage, the page still holds exactly one subscriber.
            Assert.Single((await handler.GetPageAsync(new SubscriberQueryModel { PageSize = 1 })).Content);

            // Deleting subscribers is expected to remove their cache entries: two remain after
            // carol goes, and none after the range delete.
            await handler.DeleteAsync(carol.Id);
            Assert.Equal(2, (await CollectionAsync(host)).Count);
            await handler.DeleteRangeAsync(new List<Guid> { alice.Id, bob.Id });
            Assert.Empty(await CollectionAsync(host));
            // A lookup of a deleted subscriber is expected to throw CoreExceptionModel with
            // Code.NotFound rather than return null.
            var error = await Assert.ThrowsAsync<CoreExceptionModel>(() => handler.FindAsync(alice.Id));
            Assert.Equal(Code.NotFound, error.Code);
        }

        [Fact]
        public async Task RegisterAndUnregisterApplicationsAndApis()
        {
            using var host = new TestHost();
            var shop = await host.CreateApplicationAsync("Shop", "/shop");
            var items = await host.CreateApiAsync(shop.Id, "Items", "/items");
            var blog = await host.CreateApplicationAsync("Blog", "/blog");
            var posts = await host.CreateApiAsync(blog.Id, "Posts", "/posts");
            var alice = await CreateAsync(host, "alice");
            // A token made independently of any registration, passed by TokenId below to show
            // reuse of an existing token.
            var token = await host.Get<ITokenHandler>().CreateAsync(new TokenCreateModel { Name = "shared" });

            // Shop and posts are each registered twice, once with a new TokenModel and once with
            // an existing TokenId, in opposite orders.
            await host.Get<ISubscriberHandler>().RegisterApplicationAsync(alice.Id, new RegisterApplication { ApplicationId = shop.Id, TokenModel = new TokenCreateModel { Name = "new", Duration = 100 } });
            await host.Get<ISubscriberHandler>().RegisterApplicationAsync(alice.Id, new RegisterApplication { ApplicationId = shop.Id, TokenId = token.Id });
            await host.Get<ISubscriberHandler>().RegisterApiAsync(alice.Id, new RegisterApi { ApiId = posts.Id, TokenId = token.Id });
            await host.Get<ISubscriberHandler>().RegisterApiAsync(alice.Id, new RegisterApi { ApiId = posts.Id, TokenModel = new TokenCreateModel { Name = "again" } });

            var handler = host.Get<ISubscriberHandler>();
            // The repeated registrations are expected to collapse to one registered application
            // and one registered API.
            Assert.Equal("Shop", Assert.Single(await handler.GetRegisteredApplicationAsync(alice.Id)).Name);
            Assert.Equal("Posts", Assert.Single(await handler.GetRegisteredApiAsync(alice.Id)).Name);
            var newToken = await host.Get<APIMngDbContext>().AmToken.SingleAsync(x => x.Name == "new");
            // IssuedDate is expected to be stamped at registration time, within the last five
            // minutes.
            Assert.InRange(newToken.IssuedDate, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow);
            // Only "shared" and "new" should exist, so the repeated posts registration with
            // TokenModel "again" creates no token.
            Assert.Equal(2, await host.Get<APIMngDbContext>().AmToken.CountAsync());
            // One cache entry for alice: appname comes from the subscriber name and domains from
            // its allowed host. seq_codes merges the shop's Items API with Posts, and both sides
            // are sorted because order is not asserted.
            var entry = Assert.Single(await CollectionAsync(host));
            Assert.Equal(("alice", "alice.example.org"), (entry.appname, entry.domains));
            Assert.Equal(new[] { items.SEQCODE, posts.SEQCODE }.OrderBy(x => x), entry.seq_codes.OrderBy(x => x));

            // Unregistering shop drops the Items code; unregistering posts then empties seq_codes,
            // but alice's entry stays in the list.
            await handler.UnRegisterApplicationAsync(alice.Id, shop.Id);
            Assert.Equal(new[] { posts.SEQCODE }, (await CollectionAsync(host))[0].seq_codes);
            await handler.UnRegisterApiAsync(alice.Id, posts.Id);
            Assert.Empty((await CollectionAsync(host))[0].seq_codes);
            Assert.Empty(await handler.GetRegisteredApiAsync(alice.Id));
        }

        [Fact]
        public async Task RegisterCustomCreatesThenEdits()
        {
            using var host = new TestHost();
            var app = await host.CreateApplicationAsync("Shop", "/shop");
            var items = await host.CreateApiAsync(app.Id, "Items", "/items");
            var orders = await host.CreateApiAsync(app.Id, "Orders", "/orders");
            // A code that matches no API created here, sent alongside "none" to check that
            // unmatched codes are dropped.
            var unknown = $"{Guid.NewGuid()}_/shop/none_GET";

            var first = await host.Get<ISubscriberHandler>().RegisterCustomAsync(new RegisterApiCustom { appname = "partner", domains = "a.org", seq_codes = new List<string> { items.SEQCODE, unknown, "none" } });
            Assert.Equal(new[] { items.SEQCODE }, first.seq_codes);
            // Sending the same appname again edits the existing registration instead of adding
            // one: a single subscriber row with the new host and AllowAll, a single token, and a
            // single cache entry.
            var second = await host.Get<ISubscriberHandler>().RegisterCustomAsync(new RegisterApiCustom { appname = "partner", domains = "b.org", allowAll = true, seq_codes = new List<string> { items.SEQCODE, orders.SEQCODE } });
            Assert.Equal(2, second.seq_codes.Count);

            var subscriber = await host.Get<APIMngDbContext>().AmSubscriber.SingleAsync();
            Assert.Equal(("b.org", true), (subscriber.AllowedHost, subscriber.AllowAll));
            var token = await host.Get<APIMngDbContext>().AmToken.SingleAsync();
            Assert.InRange(token.IssuedDate, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow);
            Assert.Equal(2, Assert.Single(await CollectionAsync(host)).seq_codes.Count);
        }

        [Fact]
        public async Task RegisterGroupByRegionTypeAndCategory()
        {
            using var host = new TestHost();
            // North and NorthPrivate share a region; North and South share the "public" type. Only
            // South joins the category, and only North has an API.
            var north = await host.CreateApplicationAsync("North", "/north", "north", "public");
            await host.CreateApiAsync(north.Id, "Map", "/map");
            var northPrivate = await host.CreateApplicationAsync("NorthPrivate", "/np", "north", "private");
            var south = await host.CreateApplicationAsync("South", "/south", "south", "public");
            var category = await host.Get<ICategoryHandler>().CreateAsync(new CategoryCreateModel { Name = "Health" });
            await host.Get<ICategoryHandler>().RegisterApplicationAsync(category.Id, new List<Guid> { south.Id });
            var byRegion = await CreateAsync(host, "region");
            var byType = await CreateAsync(host, "type");
            var byCategory = await CreateAsync(host, "category");

            // Each group registration selects applications by a single criterion: region, type or
            // category.
            await host.Get<ISubscriberHandler>().RegisterGroupAsync(byRegion.Id, new RegisterGroup { Region = "north", TokenModel = new TokenCreateModel { Name = "g" } });
            await host.Get<ISubscriberHandler>().RegisterGroupAsync(byType.Id, new RegisterGroup { Type = "public", TokenModel = new TokenCreateModel { Name = "g" } });
            await host.Get<ISubscriberHandler>().RegisterGroupAsync(byCategory.Id, new RegisterGroup { CategoryId = category.Id, TokenModel = new TokenCreateModel { Name = "g" } });

            var handler = host.Get<ISubscriberHandler>();
            Assert.Equal(new[] { "North", "NorthPrivate" }, (await handler.GetRegisteredApplicationAsync(byRegion.Id)).Select(x => x.Name).OrderBy(x => x));
            Assert.Equal(new[] { "North", "South" }, (await handler.GetRegisteredApplicationAsync(byType.Id)).Select(x => x.Name).OrderBy(x => x));
            Assert.Equal("South", Assert.Single(await handler.GetRegisteredApplicationAsync(byCategory.Id)).Name);
            // The region subscriber gets one seq code because Map is the only API under the north
            // applications.
            Assert.Single((await CollectionAsync(host)).Single(x => x.appname == "region").seq_codes);
            var tokens = await host.Get<APIMngDbContext>().AmToken.ToListAsync();
            // One token per group registration, even though all three share the name "g".
            Assert.Equal(3, tokens.Count);
            Assert.All(tokens, x => Assert.True(x.IssuedDate > DateTimeOffset.UtcNow.AddMinutes(-5)));
        }
    }
}
