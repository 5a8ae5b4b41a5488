/*
 * Exercises the application handler end to end: creating, renaming, storing advanced and document
 * configuration, reading them back, listing with sort, projection, paging and search, and deleting
 * singly and in bulk. Each test builds its own TestHost through a using declaration, so no rows
 * carry over between tests. TestHost.CreateApplicationAsync seeds rows, and host.Get resolves
 * handlers. Unknown ids are expected to surface as CoreExceptionModel carrying Code.NotExisted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using GALREVAN.APIGateway.Admin.BussinessLogic;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.APIGateway.Admin.Tests
{
    public class ApplicationTests
    {
        [Fact]
        public async Task CreateUpdateFindAndConfigs()
        {
            using var host = new TestHost();
            var created = await host.CreateApplicationAsync("Citizens", "/citizens", "north", "public");
            // A newly created application starts in the DRAFT registration state.
            Assert.Equal(ApplicationState.DRAFT, created.TRANGTHAIDANGKY);

            var updated = await host.Get<IApplicationHandler>().UpdateAsync(created.Id, new ApplicationUpdateModel { Name = "People", BasePath = "/people" });
            // The update model sets only Name and BasePath, yet the region given at creation,
            // "north", is still there, so fields absent from the update are kept.
            Assert.Equal(("People", "/people", "north"), (updated.Name, updated.BasePath, updated.Region));

            var advanced = new ApiAdvancedConfigModel { UpstreamHeaderTransform = new Dictionary<string, string> { ["X-App"] = "people" } };
            await host.Get<IApplicationHandler>().UpdateAdvancedConfigAsync(created.Id, advanced);
            await host.Get<IApplicationHandler>().UpdateDocumentConfigAsync(created.Id, new DocumentConfigModel { Title = "People API", Version = "2.0" });

            var handler = host.Get<IApplicationHandler>();
            Assert.Equal("people", (await handler.FindAdvancedConfigAsync(created.Id)).UpstreamHeaderTransform["X-App"]);
            Assert.Equal("2.0", (await handler.FindDocumentConfigAsync(created.Id)).Version);
            // FindAsync with default arguments returns the detail together with both config
            // models; passing false, as below, leaves the document config null.
            var detail = await handler.FindAsync(created.Id);
            Assert.Equal(("People", "people", "People API"), (detail.Name, detail.ApiAdvancedConfigModel.UpstreamHeaderTransform["X-App"], detail.DocumentConfigModel.Title));
            var plain = await handler.FindAsync(created.Id, false);
            Assert.Null(plain.DocumentConfigModel);

            var missing = await Assert.ThrowsAsync<CoreExceptionModel>(() => handler.FindAsync(Guid.NewGuid()));
            Assert.Equal(Code.NotExisted, missing.Code);
        }

        [Fact]
        public async Task ListAndPage()
        {
            using var host = new TestHost();
            foreach (var name in new[] { "Alpha", "Beta", "Gamma" })
            {
                await host.CreateApplicationAsync(name, "/" + name.ToLower());
            }
            var handler = host.Get<IApplicationHandler>();

            // "-Name" sorts descending, PageSize 2 keeps Gamma and Beta, and Fields "Id,Name"
            // projects only those columns, so BasePath comes back null.
            var list = await handler.GetListAsync(new ApplicationQueryModel { Sort = "-Name", PageSize = 2, Fields = "Id,Name" });
            Assert.Equal(new[] { "Gamma", "Beta" }, list.Select(x => x.Name));
            Assert.All(list, x => Assert.Null(x.BasePath));

            var page = await handler.GetPageAsync(new ApplicationQueryModel { Sort = "+Name", PageSize = 2, CurrentPage = 2 });
            // Three rows at two per page make two pages; page 2 holds just the last row by
            // ascending name, Gamma.
            Assert.Equal((3, 2, 1, "Gamma"), (page.TotalRecords, page.TotalPages, page.NumberOfRecords, page.Content[0].Name));

            // The search term "BET" matches "Beta" regardless of case.
            var search = await handler.GetPageAsync(new ApplicationQueryModel { FullTextSearch = "BET" });
            Assert.Equal("Beta", Assert.Single(search.Content).Name);
            Assert.Single(await handler.GetListAsync(new ApplicationQueryModel { PageSize = 1 }));
            Assert.Single((await handler.GetPageAsync(new ApplicationQueryModel { PageSize = 1 })).Content);
        }

        [Fact]
        public async Task DeleteAndDeleteRange()
        {
            using var host = new TestHost();
            var first = await host.CreateApplicationAsync("First", "/first");
            var second = await host.CreateApplicationAsync("Second", "/second");
            var third = await host.CreateApplicationAsync("Third", "/third");
            var handler = host.Get<IApplicationHandler>();

            Assert.Equal("First", (await handler.DeleteAsync(first.Id)).Name);
            // DeleteRangeAsync returns the removed items, so its count equals the two ids passed.
            Assert.Equal(2, (await handler.DeleteRangeAsync(new List<Guid> { second.Id, third.Id })).Count);
            Assert.Empty(await host.Get<IApplicationHandler>().GetListAsync(new ApplicationQueryModel()));

            // A range delete that names an id already removed fails with NotExisted rather than
            // skipping that id.
            var error = await Assert.ThrowsAsync<CoreExceptionModel>(() => handler.DeleteRangeAsync(new List<Guid> { first.Id }));
            Assert.Equal(Code.NotExisted, error.Code);
        }
    }
}
