/*
 * Exercises IApiHandler through a TestHost that each test builds and disposes on its own. The
 * tests cover creating, updating and reading an API with its JSON-backed detail, deleting one or
 * many APIs, and listing with filters, sorting, paging and field selection. APIs are created under
 * applications made through the same host, and the assertions pin down rules such as the SEQCODE
 * format, case-insensitive filters and the page arithmetic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;
using GALREVAN.APIGateway.Admin.BussinessLogic;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.APIGateway.Admin.Tests
{
    public class ApiTests
    {
        [Fact]
        public async Task CreateUpdateAndFindWithDetail()
        {
            using var host = new TestHost();
            var app = await host.CreateApplicationAsync("Shop", "/shop");
            var policy = await host.Get<IPolicyHandler>().CreateAsync(new PolicyCreateModel { Name = "Strict" });
            var api = await host.CreateApiAsync(app.Id, "Items", "/items", "GET", x =>
            {
                x.PolicyId = policy.Id;
                x.MetadataContent = JsonConvert.SerializeObject(new ThuocTinhLGSP { MaTinh = "01", MauDichVu = new GetMauDichVuResponse { method = "GET" } });
                x.ServiceAuthorization = JsonConvert.SerializeObject(new ApiServiceAuthorizationModel { Scheme = "Basic", Parameter = "abc" });
            });
            // SEQCODE joins the API id, the application BasePath plus the API Path, and the method
            // with underscores; the update below shows it is rebuilt when Path or HTTPMethod
            // change.
            Assert.Equal($"{api.Id}_/shop/items_GET", api.SEQCODE);
            Assert.Equal(ApplicationState.DRAFT, api.TRANGTHAIDANGKY);

            var updated = await host.Get<IApiHandler>().UpdateAsync(api.Id, new ApiUpdateModel { Name = "Goods", Path = "/goods", HTTPMethod = "POST", ApplicationId = app.Id, PolicyId = policy.Id });
            Assert.Equal($"{api.Id}_/shop/goods_POST", updated.SEQCODE);

            await host.Get<IApiHandler>().UpdateAdvancedConfigAsync(api.Id, new ApiAdvancedConfigModel { DownstreamHeaderTransform = new Dictionary<string, string> { ["X-Api"] = "goods" } });
            await host.Get<IApiHandler>().UpdateDocumentConfigAsync(api.Id, new ApiDocumentConfigModel { Summary = "List goods" });
            var handler = host.Get<IApiHandler>();
            var detail = await handler.FindAsync(api.Id);
            // The tuples check several fields in one assertion; the policy name comes from the
            // linked policy, not from the API row.
            Assert.Equal(("Goods", "Strict", "goods", "List goods"), (detail.Name, detail.PolicyModel.Name, detail.ApiAdvancedConfigModel.DownstreamHeaderTransform["X-Api"], detail.ApiDocumentConfigModel.Summary));
            // MetadataContent and ServiceAuthorization are stored as JSON text and come back
            // parsed into their detail models.
            Assert.Equal(("01", "Basic", "abc"), (detail.ThuocTinhLGSPModel.MaTinh, detail.ApiServiceAuthorizationModel.Scheme, detail.ApiServiceAuthorizationModel.Parameter));
            Assert.Equal("List goods", (await handler.FindDocumentConfigAsync(api.Id)).Summary);
            Assert.Equal("goods", (await handler.FindAdvancedConfigAsync(api.Id)).DownstreamHeaderTransform["X-Api"]);

            // An API under an unknown application fails with ServiceUnknowError, unlike a missing
            // API, which gives NotExisted.
            var orphan = await Assert.ThrowsAsync<CoreExceptionModel>(() => host.CreateApiAsync(Guid.NewGuid(), "Orphan", "/orphan"));
            Assert.Equal(Code.ServiceUnknowError, orphan.Code);
            var missing = await Assert.ThrowsAsync<CoreExceptionModel>(() => handler.FindAsync(Guid.NewGuid()));
            Assert.Equal(Code.NotExisted, missing.Code);
        }

        [Fact]
        public async Task DeleteAndDeleteRange()
        {
            using var host = new TestHost();
            var app = await host.CreateApplicationAsync("Shop", "/shop");
            var ids = new List<Guid>();
            foreach (var path in new[] { "/a", "/b", "/c" })
            {
                ids.Add((await host.CreateApiAsync(app.Id, path, path)).Id);
            }
            var handler = host.Get<IApiHandler>();

            // Delete returns the removed row, so its Path can still be read afterwards.
            Assert.Equal("/a", (await handler.DeleteAsync(ids[0])).Path);
            Assert.Equal(2, (await handler.DeleteRangeAsync(ids.Skip(1).ToList())).Count);
            Assert.Empty(await host.Get<IApiHandler>().GetListAsync(new ApiQueryModel()));
            // A second delete of the same id finds nothing and throws NotExisted.
            var error = await Assert.ThrowsAsync<CoreExceptionModel>(() => handler.DeleteAsync(ids[0]));
            Assert.Equal(Code.NotExisted, error.Code);
        }

        [Fact]
        public async Task ListPageAndPageExtendWithFilters()
        {
            using var host = new TestHost();
            var shop = await host.CreateApplicationAsync("Shop", "/shop");
            var blog = await host.CreateApplicationAsync("Blog", "/blog");
            // The fixture is three APIs under Shop, two of them on /items and differing only by
            // method, plus one under Blog.
            await host.CreateApiAsync(shop.Id, "List items", "/items");
            var created = await host.CreateApiAsync(shop.Id, "Add item", "/items", "POST");
            await host.CreateApiAsync(shop.Id, "Orders", "/orders");
            await host.CreateApiAsync(blog.Id, "Posts", "/posts");
            var subscriber = await host.Get<ISubscriberHandler>().CreateAsync(new SubscriberCreateModel { Name = "Reader", Email = "reader@example.org" });
            var handler = host.Get<IApiHandler>();

            Assert.Equal(3, (await handler.GetListAsync(new ApiQueryModel { ApplicationId = shop.Id })).Count);
            // Method filters ignore case: "post" matches the API created with "POST", and "get"
            // below matches the other three.
            Assert.Equal("Add item", Assert.Single(await handler.GetListAsync(new ApiQueryModel { ListHTTPMethod = new List<string> { "post" } })).Name);
            Assert.Equal(3, (await handler.GetListAsync(new ApiQueryModel { HTTPMethod = "get" })).Count);
            // The Path filter also ignores case, so both /items APIs match.
            Assert.Equal(2, (await handler.GetListAsync(new ApiQueryModel { Path = "/ITEMS" })).Count);
            Assert.Equal("Orders", Assert.Single(await handler.GetListAsync(new ApiQueryModel { FullTextSearch = "ORDER" })).Name);
            // The subscriber filter matches only APIs registered to that subscriber, so it stays
            // empty until RegisterApiAsync runs.
            Assert.Empty(await handler.GetListAsync(new ApiQueryModel { SubscriberId = subscriber.Id }));
            await host.Get<ISubscriberHandler>().RegisterApiAsync(subscriber.Id, new RegisterApi { ApiId = created.Id, TokenModel = new TokenCreateModel { Name = "t" } });
            Assert.Equal(created.Id, Assert.Single(await handler.GetListAsync(new ApiQueryModel { SubscriberId = subscriber.Id })).Id);

            // Descending Path, then ascending method, orders the rows /posts, /orders and the two
            // /items rows; PageSize 3 cuts off the last /items.
            var list = await handler.GetListAsync(new ApiQueryModel { Sort = "-Path,+HTTPMethod", PageSize = 3, Fields = "Id,Path,HTTPMethod" });
            Assert.Equal(new[] { "/posts", "/orders", "/items" }, list.Select(x => x.Path));
            // Name is not listed in Fields, so it comes back null.
            Assert.All(list, x => Assert.Null(x.Name));

            // Shop's APIs sorted by Name are Add item, List items and Orders, so page 2 of size 2
            // holds only Orders, and 3 rows make 2 pages.
            var page = await handler.GetPageAsync(new ApiQueryModel { ApplicationId = shop.Id, Sort = "+Name", PageSize = 2, CurrentPage = 2 });
            Assert.Equal((3, 2, 1, 2, "Orders"), (page.TotalRecords, page.TotalPages, page.NumberOfRecords, page.CurrentPage, page.Content[0].Name));
            // With no PageSize, every API comes back in one page.
            Assert.Equal(4, (await handler.GetPageAsync(new ApiQueryModel())).TotalRecords);

            // The extended page adds the owning application's name and base path to each API.
            var extend = await handler.GetPageExtendAsync(new ApiQueryModel { Sort = "+Path", PageSize = 10, Fields = "Id,Name,Path,ApplicationId,SEQCODE" });
            Assert.Equal((4, 1), (extend.TotalRecords, extend.TotalPages));
            var posts = extend.Content.Single(x => x.Path == "/posts");
            Assert.Equal(("Blog", "/blog", "Posts"), (posts.ApplicationName, posts.BasePath, posts.Name));
            Assert.Equal("Blog", Assert.Single((await handler.GetPageExtendAsync(new ApiQueryModel { Path = "/posts" })).Content).ApplicationName);
            // PageSize given without Sort still limits the results to 2 in all three methods.
            Assert.Equal((2, 2, 2), ((await handler.GetListAsync(new ApiQueryModel { PageSize = 2 })).Count, (await handler.GetPageAsync(new ApiQueryModel { PageSize = 2 })).Content.Count, (await handler.GetPageExtendAsync(new ApiQueryModel { PageSize = 2 })).Content.Count));
        }
    }
}
