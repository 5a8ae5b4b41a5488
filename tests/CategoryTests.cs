/*
 * Checks the category handler's tree bookkeeping. Each category stores an IdPath of ancestor ids
 * and a Path of ancestor names, both under a "root" prefix, plus a depth Level. Renames, moves and
 * deletes must rewrite these values for every descendant. The private helper creates categories
 * through ICategoryHandler, optionally under a parent. Further tests cover listing, paging,
 * search, building the nested tree, and linking applications to a category through the mapping
 * table, each on a fresh TestHost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Xunit;
using GALREVAN.APIGateway.Admin.BussinessLogic;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.APIGateway.Admin.Tests
{
    public class CategoryTests
    {
        /// <summary>
        /// Passing no parentId creates a top-level category at Level 1.
        /// </summary>
        private static Task<CategoryModel> CreateAsync(TestHost host, string name, Guid? parentId = null)
        {
            return host.Get<ICategoryHandler>().CreateAsync(new CategoryCreateModel { Name = name, ParentId = parentId });
        }

        [Fact]
        public async Task CreateRenameAndMoveKeepPaths()
        {
            using var host = new TestHost();
            var health = await CreateAsync(host, "Health");
            var finance = await CreateAsync(host, "Finance");
            var clinics = await CreateAsync(host, "Clinics", health.Id);
            var dental = await CreateAsync(host, "Dental", clinics.Id);
            // "Healthy" shares the text prefix "Health", and "Clinics2" sits beside "Clinics"
            // under the same parent; both show that path rewrites reach only true descendants, not
            // rows whose stored path merely begins with the same characters.
            var healthy = await CreateAsync(host, "Healthy");
            var annex = await CreateAsync(host, "Clinics2", health.Id);
            // For example, a top-level node has IdPath "root/{id}", Path "root/Health" and Level
            // 1, while Dental, three levels down, has Level 3.
            Assert.Equal(($"root/{health.Id}", "root/Health", 1), (health.IdPath, health.Path, health.Level));
            Assert.Equal(($"root/{health.Id}/{clinics.Id}/{dental.Id}", "root/Health/Clinics/Dental", 3), (dental.IdPath, dental.Path, dental.Level));

            // The rename must cascade: Dental's Path changes from "root/Health/Clinics/Dental" to
            // "root/Health Care/Clinics/Dental", while its IdPath stays the same.
            await host.Get<ICategoryHandler>().UpdateAsync(health.Id, new CategoryUpdateModel { Name = "Health Care" });
            Assert.Equal("root/Health Care", (await host.Get<ICategoryHandler>().FindAsync(health.Id)).Path);
            Assert.Equal("root/Health Care/Clinics/Dental", (await host.Get<ICategoryHandler>().FindAsync(dental.Id)).Path);

            // Moving Clinics under Finance recomputes its IdPath, Path and Level (2) and carries
            // Dental along with it.
            await host.Get<ICategoryHandler>().UpdateAsync(clinics.Id, new CategoryUpdateModel { Name = "Clinics", ParentId = finance.Id });
            var moved = await host.Get<ICategoryHandler>().FindAsync(clinics.Id);
            Assert.Equal(($"root/{finance.Id}/{clinics.Id}", "root/Finance/Clinics", 2, finance.Id), (moved.IdPath, moved.Path, moved.Level, moved.ParentId.Value));
            var child = await host.Get<ICategoryHandler>().FindAsync(dental.Id);
            Assert.Equal(($"root/{finance.Id}/{clinics.Id}/{dental.Id}", "root/Finance/Clinics/Dental"), (child.IdPath, child.Path));

            // An update with no ParentId detaches the node to the top level, so Clinics drops to
            // Level 1 and Dental to Level 2.
            await host.Get<ICategoryHandler>().UpdateAsync(clinics.Id, new CategoryUpdateModel { Name = "Clinics" });
            moved = await host.Get<ICategoryHandler>().FindAsync(clinics.Id);
            Assert.Equal(($"root/{clinics.Id}", "root/Clinics", 1, null), (moved.IdPath, moved.Path, moved.Level, moved.ParentId));
            child = await host.Get<ICategoryHandler>().FindAsync(dental.Id);
            Assert.Equal(($"root/{clinics.Id}/{dental.Id}", "root/Clinics/Dental", 2), (child.IdPath, child.Path, child.Level));
            Assert.Equal(("root/Healthy", "root/Health Care/Clinics2"), ((await host.Get<ICategoryHandler>().FindAsync(healthy.Id)).Path, (await host.Get<ICategoryHandler>().FindAsync(annex.Id)).Path));
            // All six categories remain; renames and moves never add or remove rows.
            Assert.Equal(6, await host.Get<APIMngDbContext>().AmCategory.CountAsync());
        }

        [Fact]
        public async Task DeleteTakesDescendants()
        {
            using var host = new TestHost();
            var health = await CreateAsync(host, "Health");
            var clinics = await CreateAsync(host, "Clinics", health.Id);
            await CreateAsync(host, "Dental", clinics.Id);
            var finance = await CreateAsync(host, "Finance");
            await CreateAsync(host, "Banks", finance.Id);
            var other = await CreateAsync(host, "Other");
            var app = await host.CreateApplicationAsync("Shop", "/shop");
            await host.Get<ICategoryHandler>().RegisterApplicationAsync(clinics.Id, new List<Guid> { app.Id });

            // Deleting Clinics also removes Dental beneath it and the application mapping that
            // pointed at Clinics, while the other branches stay.
            await host.Get<ICategoryHandler>().DeleteAsync(clinics.Id);
            Assert.Equal(new[] { "Banks", "Finance", "Health", "Other" }, (await host.Get<ICategoryHandler>().GetListAsync(new CategoryQueryModel())).Select(x => x.Name).OrderBy(x => x));
            Assert.Empty(await host.Get<APIMngDbContext>().AmCategoryMapApplication.ToListAsync());

            await host.Get<ICategoryHandler>().DeleteRangeAsync(new List<Guid> { health.Id, finance.Id });
            Assert.Equal(other.Id, Assert.Single(await host.Get<ICategoryHandler>().GetListAsync(new CategoryQueryModel())).Id);
            // Deleting an already removed category reports NotFound, unlike application lookups,
            // which report NotExisted.
            var error = await Assert.ThrowsAsync<CoreExceptionModel>(() => host.Get<ICategoryHandler>().DeleteAsync(health.Id));
            Assert.Equal(Code.NotFound, error.Code);
        }

        [Fact]
        public async Task ListPageTreeAndRegisterApplication()
        {
            using var host = new TestHost();
            var health = await CreateAsync(host, "Health");
            var clinics = await CreateAsync(host, "Clinics", health.Id);
            await CreateAsync(host, "Dental", clinics.Id);
            await CreateAsync(host, "Finance");
            var handler = host.Get<ICategoryHandler>();

            // Sorting by Level then Name puts the two level-1 nodes (Finance, Health) first and
            // Clinics third; four rows at three per page make two pages.
            var page = await handler.GetPageAsync(new CategoryQueryModel { Sort = "+Level,+Name", PageSize = 3, CurrentPage = 1 });
            Assert.Equal((4, 2, "Finance", "Clinics"), (page.TotalRecords, page.TotalPages, page.Content[0].Name, page.Content[2].Name));
            // "dent" matches "Dental" regardless of case.
            Assert.Equal("Dental", Assert.Single(await handler.GetListAsync(new CategoryQueryModel { FullTextSearch = "dent" })).Name);
            Assert.Single(await handler.GetListAsync(new CategoryQueryModel { PageSize = 1 }));
            Assert.Single((await handler.GetPageAsync(new CategoryQueryModel { PageSize = 1 })).Content);

            // GetTreeAsync returns only top-level nodes, with descendants nested under Childs: two
            // roots, and the chain Health, Clinics, Dental.
            var tree = await handler.GetTreeAsync(new CategoryQueryModel());
            var root = tree.Single(x => x.Name == "Health");
            Assert.Equal(2, tree.Count);
            Assert.Equal("Dental", Assert.Single(Assert.Single(root.Childs).Childs).Name);

            var app = await host.CreateApplicationAsync("Shop", "/shop");
            Assert.True(await host.Get<ICategoryHandler>().RegisterApplicationAsync(health.Id, new List<Guid> { app.Id }));
            // Registering the same category and application pair a second time adds no second
            // mapping row, so the count stays at one.
            await host.Get<ICategoryHandler>().RegisterApplicationAsync(health.Id, new List<Guid> { app.Id });
            Assert.Equal(1, await host.Get<APIMngDbContext>().AmCategoryMapApplication.CountAsync());
        }
    }
}
