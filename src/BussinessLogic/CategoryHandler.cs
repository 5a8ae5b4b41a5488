/*
 * Manages a category tree stored as flat rows, where each row carries a slash-joined IdPath of
 * ancestor ids, a matching Path of names and a depth Level, both paths starting with "root".
 * Create derives these columns from the parent row. Update recomputes them, saves, then rewrites
 * the descendants with raw SQL matched by IdPath prefix; deletes likewise remove descendants by
 * prefix after the tracked save. The list, page and tree reads share one predicate builder with
 * optional sorting, paging and field projection, and the tree view nests a flat list by ParentId.
 * Raw SQL runs through the application handler against the same context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Responses;
using LinqKit;
using System.Linq.Expressions;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class CategoryHandler : ICategoryHandler
    {
        private readonly APIMngDbContext _context;
        private readonly IApplicationHandler _applicationHandler;

        public CategoryHandler(APIMngDbContext context, IApplicationHandler applicationHandler)
        {
            _context = context;
            _applicationHandler = applicationHandler;
        }

        /// <summary>
        /// Looks the row up by primary key and throws NotFound when it is absent; the entity is
        /// detached so the context stops tracking it before it is mapped to the returned model.
        /// </summary>
        public async Task<CategoryModel> FindAsync(Guid id)
        {
            var entity = await _context.AmCategory.FindAsync(id);
            if (entity == null) throw new CoreExceptionModel(string.Format("{0} not found", id), Code.NotFound);
            _context.Entry(entity).State = EntityState.Detached;
            return AutoMapperUtils.AutoMap<AmCategory, CategoryModel>(entity);
        }

        public async Task<CategoryModel> CreateAsync(CategoryCreateModel request)
        {
            var model = AutoMapperUtils.AutoMap<CategoryCreateModel, AmCategory>(request);
            // The id is assigned before the paths are built because it forms the last IdPath
            // segment.
            model.Id = Guid.NewGuid();
            model.InitCreate();

            // A parent extends its own paths by one segment: parent IdPath "root/A", Path
            // "root/Tools", Level 1 gives the child "root/A/B", "root/Tools/Hammers", Level 2.
            if (request.ParentId != null)
            {
                var parent = await _context.AmCategory.FindAsync(request.ParentId.Value);
                if (parent == null) throw new CoreExceptionModel("Parent not found", Code.NotFound);

                model.IdPath = string.Format("{0}/{1}", parent.IdPath, model.Id);
                model.Path = string.Format("{0}/{1}", parent.Path, model.Name);
                model.Level = parent.Level + 1;
            }
            else
            {
                // Without a parent the category sits directly under root at Level 1.
                model.IdPath = string.Format("root/{0}", model.Id);
                model.Path = string.Format("root/{0}", model.Name);
                model.Level = 1;
            }

            _context.AmCategory.Add(model);
            await _context.SaveChangesAsync();

            return AutoMapperUtils.AutoMap<AmCategory, CategoryModel>(model);
        }

        /// <summary>
        /// Replaces the row with a freshly mapped instance and keeps the tree columns consistent;
        /// descendants are fixed only after the row itself is saved, using the paths captured from
        /// the old row.
        /// </summary>
        public async Task<CategoryModel> UpdateAsync(Guid id, CategoryUpdateModel request)
        {
            var current = await _context.AmCategory.FindAsync(id);
            if (current == null) throw new CoreExceptionModel(string.Format("{0} not found", id), Code.NotFound);
            // Detaching is needed because Update below attaches a new instance with the same key,
            // which EF Core rejects while another instance with that key is tracked.
            _context.Entry(current).State = EntityState.Detached;

            var model = AutoMapperUtils.AutoMap<CategoryUpdateModel, AmCategory>(request);
            model.Id = id;
            // The tree columns are not part of the request, so they are copied from the stored row
            // and changed below only when the parent or name changes.
            model.IdPath = current.IdPath;
            model.Path = current.Path;
            model.Level = current.Level;
            model.InitUpdate();
            // A changed parent rebuilds all three tree columns from the new parent; when no parent
            // row is found, the category is placed under root at Level 1.
            if (request.ParentId != current.ParentId)
            {
                var parent = await _context.AmCategory.FindAsync(request.ParentId);
                model.IdPath = string.Format("{0}/{1}", parent?.IdPath ?? "root", model.Id);
                model.Path = string.Format("{0}/{1}", parent?.Path ?? "root", model.Name);
                model.Level = (parent?.Level ?? 0) + 1;
            }
            else if (request.Name != current.Name)
            {
                // A rename alone swaps the trailing name in Path: "root/Tools/Hammers" renamed
                // from "Hammers" to "Mallets" drops 7 characters and gives "root/Tools/Mallets".
                model.Path = current.Path.Substring(0, current.Path.Length - current.Name.Length) + request.Name;
            }

            _context.AmCategory.Update(model);
            await _context.SaveChangesAsync();

            // Descendants are rows whose IdPath starts with the old IdPath plus "/"; their path
            // prefixes are replaced and their Level shifts by the moved row's change, so moving
            // from Level 3 to Level 1 adds -2 to each.
            if (request.ParentId != current.ParentId)
            {
                string currentIdPathParam = current.IdPath;
                string currentPathParam = current.Path;
                string newIdPathParam = model.IdPath;
                string newPathParam = model.Path;
                // The table name comes from the EF model so the SQL follows the entity mapping;
                // only the name is interpolated, and the values travel as parameters.
                var tableName = _context.Model.FindEntityType(typeof(AmCategory)).GetTableName();
                var sqlCommand = $@"UPDATE ""{tableName}"" SET ""IdPath"" = REPLACE(""IdPath"", @currentIdPathParam, @newIdPathParam) , ""Path"" = REPLACE(""Path"", @currentPathParam, @newPathParam), ""Level"" = ""Level"" + @levelParam WHERE ""IdPath"" LIKE @idPathParam";
                var param = new Dictionary<string, object>()
                    {
                        { "currentIdPathParam", currentIdPathParam},
                        { "newIdPathParam", newIdPathParam },
                        { "currentPathParam", currentPathParam},
                        { "newPathParam", newPathParam },
                        { "levelParam", model.Level - current.Level },
                        { "idPathParam", currentIdPathParam + "/%" },
                    };
                _applicationHandler.ExecuteSqlCustom(sqlCommand, _context, param);
            }
            else if (request.Name != current.Name)
            {
                // On a rename without a move only descendant Path values change; IdPath and Level
                // stay as they were.
                var currentPathParam = current.Path;
                var newPathParam = model.Path;
                var tableName = _context.Model.FindEntityType(typeof(AmCategory)).GetTableName();
                var sqlCommand = $@"UPDATE ""{tableName}"" SET ""Path"" = REPLACE(""Path"", @currentPathParam, @newPathParam) WHERE ""IdPath"" LIKE @idPathParam";
                var param = new Dictionary<string, object>()
                    {
                        { "currentPathParam", currentPathParam },
                        { "newPathParam", newPathParam },
                        { "idPathParam", current.IdPath + "/%" },
                    };
                _applicationHandler.ExecuteSqlCustom(sqlCommand, _context, param);
            }

            return AutoMapperUtils.AutoMap<AmCategory, CategoryModel>(model);
        }

        /// <summary>
        /// Removes the category and its application mappings in one save, then deletes the
        /// descendant rows with raw SQL. The pattern is the IdPath followed by "%", so it matches
        /// every row whose IdPath begins with the deleted one's.
        /// </summary>
        public async Task<CategoryModel> DeleteAsync(Guid id)
        {
            var current = await _context.AmCategory.FindAsync(id);
            if (current == null) throw new CoreExceptionModel(string.Format("{0} not found", id), Code.NotFound);
            _context.AmCategory.Remove(current);

            _context.AmCategoryMapApplication.RemoveRange(_context.AmCategoryMapApplication.Where(x => x.CategoryId == id).ToList());

            await _context.SaveChangesAsync();

            var idpath = current.IdPath;
            var tableName = _context.Model.FindEntityType(typeof(AmCategory)).GetTableName();
            string querySyntax = $@"DELETE from ""{tableName}"" WHERE ""IdPath"" like @idPathParam ";
            var param = new Dictionary<string, object>()
                {
                    { "idPathParam", idpath + "%" },
                };
            _applicationHandler.ExecuteSqlCustom(querySyntax, _context, param);

            return AutoMapperUtils.AutoMap<AmCategory, CategoryModel>(current);
        }

        public async Task<List<CategoryModel>> DeleteRangeAsync(List<Guid> listId)
        {
            // Ids with no stored row are skipped; NotFound is thrown only when none of them exist.
            var listCurrent = await _context.AmCategory.AsQueryable().Where(x => listId.Contains(x.Id)).ToListAsync();
            if (listCurrent.Count == 0) throw new CoreExceptionModel(string.Join(",", listId) + " not found", Code.NotFound);

            _context.AmCategory.RemoveRange(listCurrent);
            _context.AmCategoryMapApplication.RemoveRange(_context.AmCategoryMapApplication.Where(x => listId.Contains(x.CategoryId)).ToList());

            await _context.SaveChangesAsync();

            var tableName = _context.Model.FindEntityType(typeof(AmCategory)).GetTableName();
            // The WHERE clause ORs one LIKE per deleted category, so two rows give "IdPath" like
            // @idPathParam0 OR "IdPath" like @idPathParam1, each bound to that row's IdPath plus
            // "%".
            string querySyntax = $@"DELETE from ""{tableName}"" WHERE ";
            string operatorParam = "";
            var param = new Dictionary<string, object>();
            int index = 0;
            foreach (var item in listCurrent)
            {
                querySyntax = querySyntax + $@" {operatorParam} ""IdPath"" like @idPathParam{index} ";
                param.Add($"idPathParam{index}", item.IdPath + "%");
                operatorParam = " OR ";
                index++;
            }
            _applicationHandler.ExecuteSqlCustom(querySyntax, _context, param);

            return AutoMapperUtils.AutoMap<AmCategory, CategoryModel>(listCurrent);
        }

        /// <summary>
        /// Filters with BuildQueryAsync, defaults CurrentPage to 1 and Sort to "+Id", and applies
        /// sorting and paging only when PageSize is set: page 3 with size 10 skips 20 rows and
        /// takes 10.
        /// </summary>
        public async Task<List<CategoryModel>> GetListAsync(CategoryQueryModel query)
        {
            IQueryable<AmCategory> data = _context.AmCategory.Where(await BuildQueryAsync(query));
            query.CurrentPage = query.CurrentPage ?? 1;
            query.Sort = query.Sort ?? "+Id";

            if (query.Sort != null && query.PageSize != null)
            {
                data = data.ApplySorting(query.Sort)
                            .Skip((query.CurrentPage.Value-1) * (query.PageSize.Value))
                            .Take(query.PageSize.Value);
            }

            // When Fields is given, the query is projected onto the listed members before it runs.
            if (!string.IsNullOrEmpty(query.Fields))
            {
                data = data.SelectMembers(query.Fields);
            }

            return AutoMapperUtils.AutoMap<AmCategory, CategoryModel>(data.ToList());
        }

        /// <summary>
        /// Counts the filtered, sorted set before paging, so TotalRecords and TotalPages describe
        /// all matches; 25 matches at size 10 give Math.Ceiling(2.5) = 3 pages.
        /// </summary>
        public async Task<Pagination<CategoryModel>> GetPageAsync(CategoryQueryModel query)
        {
            IQueryable<AmCategory> datas = _context.AmCategory.Where(await BuildQueryAsync(query));

            query.CurrentPage = query.CurrentPage ?? 1;
            query.Sort = query.Sort ?? "+Id";

            if (query.Sort != null && query.PageSize != null)
            {
                datas = datas.ApplySorting(query.Sort);
                int total = await datas.CountAsync();
                int pageCount = (int)Math.Ceiling((float)total / query.PageSize.Value);

                datas = datas.Skip((query.CurrentPage.Value - 1) * (query.PageSize.Value)).Take(query.PageSize.Value);
                if (!string.IsNullOrEmpty(query.Fields))
                {
                    datas = datas.SelectMembers(query.Fields);
                }
                var datasList = datas.ToList();
                return new Pagination<CategoryModel>()
                {
                    CurrentPage = query.CurrentPage.Value,
                    Content = AutoMapperUtils.AutoMap<AmCategory, CategoryModel>(datas.ToList()),
                    NumberOfRecords = datasList.Count(),
                    PageSize = query.PageSize.Value,
                    TotalPages = pageCount,
                    TotalRecords = total
                };
            }
            else if (query.PageSize == null)
            {
                // Without a PageSize the whole filtered set is returned as a single page whose
                // size equals the record count.
                int totals = await datas.CountAsync();

                var temp = await datas.ToListAsync();

                return new Pagination<CategoryModel>()
                {
                    CurrentPage = 1,
                    Content = AutoMapperUtils.AutoMap<AmCategory, CategoryModel>(temp),
                    NumberOfRecords = totals,
                    PageSize = totals,
                    TotalPages = 1,
                    TotalRecords = totals
                };
            }
            return null;
        }

        /// <summary>
        /// Starts from an always-true predicate and ANDs each supplied filter, so an empty query
        /// matches every row. Full-text search lowercases the term and both the Description and
        /// Name columns, which makes the match case-insensitive.
        /// </summary>
        public async Task<Expression<Func<AmCategory, bool>>> BuildQueryAsync(CategoryQueryModel query)
        {
            ExpressionStarter<AmCategory> predicate = PredicateBuilder.New<AmCategory>(true);
            if (query.Id != null)
            {
                predicate = predicate.And(x => x.Id == query.Id.Value);
            }
            if ((query.ListId != null) && (query.ListId.Count() > 0))
            {
                predicate = predicate.And(x => query.ListId.Contains(x.Id));
            }
            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                var fullTextSearch = query.FullTextSearch.ToLower();
                predicate = predicate.And(x => x.Description.ToLower().Contains(fullTextSearch) ||
                                                x.Name.ToLower().Contains(fullTextSearch));
            }
            // The zero delay completes at once; the predicate itself is built synchronously.
            await Task.Delay(0);
            return predicate;
        }

        /// <summary>
        /// Builds the tree from the filtered, possibly paged list that GetListAsync returns, taking
        /// Level 1 rows as roots; rows whose ancestors are missing from that list do not appear in
        /// the tree.
        /// </summary>
        public async Task<List<CategoryModel>> GetTreeAsync(CategoryQueryModel query)
        {
            var data = await GetListAsync(query);
            var root = data.Where(x => x.Level == 1).ToList();
            foreach (var item in root)
            {
                item.Childs = GetItemChild(item, data);
            }
            return root;
        }

        /// <summary>
        /// Recursively collects children by ParentId from the same flat list, so the recursion goes
        /// as deep as the subtree.
        /// </summary>
        private List<CategoryModel> GetItemChild(CategoryModel item, List<CategoryModel> listDatas)
        {
            var lstChild = listDatas.Where(x => x.ParentId == item.Id).ToList();
            foreach (var itemChild in lstChild)
            {
                itemChild.Childs = GetItemChild(itemChild, listDatas);
            }
            return lstChild;
        }

        /// <summary>
        /// Adds a mapping for each application id not already linked to the category in the stored
        /// rows, saves once and returns true.
        /// </summary>
        public async Task<bool> RegisterApplicationAsync(Guid id, List<Guid> applicationIds)
        {
            foreach (var appId in applicationIds)
            {
                if (_context.AmCategoryMapApplication.AsQueryable().Where(x => x.ApplicationId == appId && x.CategoryId == id).FirstOrDefault() == null)
                {
                    _context.AmCategoryMapApplication.Add(new AmCategoryMapApplication()
                    {
                        Id = Guid.NewGuid(),
                        ApplicationId = appId,
                        CategoryId = id,
                    }.InitCreate());
                }
            }
            await _context.SaveChangesAsync();
            return true;
        }
    }
}
