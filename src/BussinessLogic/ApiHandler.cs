/*
 * Manages API definitions stored in the AmApi table: creating, updating and deleting them, reading
 * them back with their JSON-encoded configuration columns turned into typed models, and listing
 * them with filters and paging. Every lookup by id throws CoreExceptionModel with Code.NotExisted
 * when the row is absent. Deletions also remove the subscriber-to-API mapping rows and then ask
 * the subscriber handler to resynchronise. All list and page methods build their filter through
 * BuildQueryAsync, then sort and page it; GetPageExtendAsync also joins each API to its
 * application.
 */
using LinqKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Responses;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    /// <summary>
    /// Works on one injected APIMngDbContext, so every method shares its change tracker; each write
    /// method commits its own changes with a single SaveChangesAsync call.
    /// </summary>
    public class ApiHandler : IApiHandler
    {
        private readonly APIMngDbContext _context;
        private readonly ILogger<ApiHandler> _logger;
        /// <summary>
        /// Used only after deletions, to resynchronise subscriber registrations once mapping rows
        /// are gone.
        /// </summary>
        private readonly ISubscriberHandler _subscriberHandler;
        public ApiHandler(ISubscriberHandler subscriberHandler, APIMngDbContext context, ILogger<ApiHandler> logger)
        {
            _context = context;
            _logger = logger;
            _subscriberHandler = subscriberHandler;
        }

        /// <summary>
        /// With isDetail false, only the column-mapped ApiModel is returned and the policy and
        /// JSON-derived models stay unset.
        /// </summary>
        public async Task<ApiModel> FindAsync(Guid id, bool isDetail = true)
        {
            var current = await _context.AmApi.FindAsync(id);
            if (current == null)
            {
                _logger.LogError($"{id} not found");
                throw new CoreExceptionModel($"{id} not found", Code.NotExisted);
            }
            // Detaching stops the context from tracking the row, so later changes to this entity
            // or to the mapped result are not saved by a later SaveChangesAsync on the shared
            // context.
            _context.Entry<AmApi>(current).State = EntityState.Detached;

            var result = current.AutoMap<AmApi, ApiModel>();

            if (isDetail)
            {
                if (result.PolicyId != null)
                {
                    // PolicyModel is left null if PolicyId points to a policy that no longer
                    // exists, because FindAsync returns null there.
                    result.PolicyModel = await _context.AmPolicy.FindAsync(result.PolicyId.Value);
                }

                // Each JSON column is parsed only when it holds text; an empty or null column
                // leaves the matching model null instead of failing in the deserializer.
                if (!string.IsNullOrEmpty(current.ApiAdvancedConfig))
                {
                    result.ApiAdvancedConfigModel =
                        JsonConvert.DeserializeObject<ApiAdvancedConfigModel>(result.ApiAdvancedConfig);
                }

                if (!string.IsNullOrEmpty(current.ApiDocumentConfig))
                {
                    result.ApiDocumentConfigModel =
                        JsonConvert.DeserializeObject<ApiDocumentConfigModel>(result.ApiDocumentConfig);
                }

                if (!string.IsNullOrEmpty(current.MetadataContent))
                {
                    result.ThuocTinhLGSPModel = JsonConvert.DeserializeObject<ThuocTinhLGSP>(current.MetadataContent);
                }

                if (!string.IsNullOrEmpty(current.ServiceAuthorization))
                {
                    result.ApiServiceAuthorizationModel =
                        JsonConvert.DeserializeObject<ApiServiceAuthorizationModel>(current.ServiceAuthorization);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null when the API exists but has no advanced config, and throws only when the
        /// API itself is missing, so callers can tell the two cases apart.
        /// </summary>
        public async Task<ApiAdvancedConfigModel> FindAdvancedConfigAsync(Guid id)
        {
            var current = await _context.AmApi.FindAsync(id);
            if (current == null)
            {
                _logger.LogError($"{id} not found");
                throw new CoreExceptionModel($"{id} not found", Code.NotExisted);
            }

            if (!string.IsNullOrEmpty(current.ApiAdvancedConfig))
            {
                return JsonConvert.DeserializeObject<ApiAdvancedConfigModel>(current.ApiAdvancedConfig);
            }

            return null;
        }
        public async Task<ApiDocumentConfigModel> FindDocumentConfigAsync(Guid id)
        {
            var current = await _context.AmApi.FindAsync(id);
            if (current == null)
            {
                _logger.LogError($"{id} not found");
                throw new CoreExceptionModel($"{id} not found", Code.NotExisted);
            }

            if (!string.IsNullOrEmpty(current.ApiDocumentConfig))
            {
                return JsonConvert.DeserializeObject<ApiDocumentConfigModel>(current.ApiDocumentConfig);
            }

            return null;
        }
        public async Task<ApiModel> CreateAsync(ApiCreateModel request)
        {
            var model = request.AutoMap<ApiCreateModel, AmApi>();
            var apiId = Guid.NewGuid();
            // The application is looked up first because its BasePath is part of SEQCODE; if it is
            // missing, nothing is added or saved.
            var app = await _context.AmApplication.FindAsync(request.ApplicationId);
            if(app == null)
            {
                throw new CoreExceptionModel("Application not exitest!", Code.ServiceUnknowError);
            }
            model.Id = apiId;
            // Example: BasePath "/hr", Path "/staff", HTTPMethod "GET" give "{new
            // id}_/hr/staff_GET".
            model.SEQCODE = $"{model.Id}_{app.BasePath}{model.Path}_{model.HTTPMethod}";
            model.TRANGTHAIDANGKY = ApplicationState.DRAFT;
            model.InitCreate();
            _context.AmApi.Add(model);
            await _context.SaveChangesAsync();

            return model.AutoMap<AmApi, ApiModel>();
        }

        public async Task<ApiModel> UpdateAsync(Guid id, ApiUpdateModel request)
        {
            var current = await _context.AmApi.FindAsync(id);
            if (current == null)
            {
                throw new CoreExceptionModel($"{id} not found", Code.NotExisted);
            }
            // The loaded row must be detached before Update is given a second AmApi instance with
            // the same key, because EF Core refuses to track two instances with one key.
            _context.Entry<AmApi>(current).State = EntityState.Detached;
            var model = request.AutoMap<ApiUpdateModel, AmApi>();
            // MergeObject combines the stored row with the values from the request before the id
            // and SEQCODE are set again.
            model = Helper.MergeObject(current, model);
            model.Id = id;
            // Only the "Path_HTTPMethod" tail is rewritten, so the id and application base path
            // already in SEQCODE are kept. Example: "{id}_/hr/staff_GET" with a new Path "/people"
            // and method "POST" becomes "{id}_/hr/people_POST". If the old tail is not found in
            // SEQCODE, the string is left unchanged.
            model.SEQCODE = current.SEQCODE.Replace(current.Path+"_"+current.HTTPMethod, model.Path + "_" + model.HTTPMethod);
            model.InitUpdate();
            _context.AmApi.Update(model);

            await _context.SaveChangesAsync();

            return model.AutoMap<AmApi, ApiModel>();
        }
        public async Task<ApiAdvancedConfigModel> UpdateAdvancedConfigAsync(Guid id, ApiAdvancedConfigModel request)
        {
            var current = await _context.AmApi.FindAsync(id);
            if (current == null)
            {
                throw new CoreExceptionModel($"{id} not found", Code.NotExisted);
            }
            // The whole advanced-config JSON is replaced by the serialized request rather than
            // merged with the old value; the row stays tracked from FindAsync, so Update and
            // SaveChangesAsync write it directly.
            current.ApiAdvancedConfig = JsonConvert.SerializeObject(request);
            current.InitUpdate();
            _context.AmApi.Update(current);
            await _context.SaveChangesAsync();

            // The caller gets back the request object it sent, not a value read again from the
            // database.
            return request;
        }
        public async Task<ApiDocumentConfigModel> UpdateDocumentConfigAsync(Guid id, ApiDocumentConfigModel request)
        {
            var current = await _context.AmApi.FindAsync(id);
            if (current == null)
            {
                throw new CoreExceptionModel($"{id} not found", Code.NotExisted);
            }
            current.ApiDocumentConfig = JsonConvert.SerializeObject(request);
            current.InitUpdate();
            _context.AmApi.Update(current);
            await _context.SaveChangesAsync();

            return request;
        }

        public async Task<BaseApiModel> DeleteAsync(Guid id)
        {
            var current = await _context.AmApi.FindAsync(id);
            if (current == null)
            {
                throw new CoreExceptionModel($"{id} not found", Code.NotExisted);
            }
            _context.AmApi.Remove(current);
            // The API row and its mapping rows are only marked for removal here; the
            // SaveChangesAsync below commits both in one call.
            _context.AmSubscriberMapApi.RemoveRange(_context.AmSubscriberMapApi.Where(x=>x.ApiId==id));
            await _context.SaveChangesAsync();

            // Runs only after the save succeeds; if SaveChangesAsync throws, no resync happens.
            await _subscriberHandler.SyncRegisterCollection();

            return current.AutoMap<AmApi, BaseApiModel>();
        }
      
        public async Task<List<BaseApiModel>> DeleteRangeAsync(List<Guid> listId)
        {
            // Ids that do not exist are skipped without error.
            var listCurrent = await _context.AmApi.AsQueryable().Where(x => listId.Contains(x.Id)).ToListAsync();
            // Throws only when none of the ids exist; when some exist, those are deleted and the
            // missing ones are ignored.
            if (listCurrent.Count == 0)
            {
                throw new CoreExceptionModel(String.Join(",", listId) + " not found", Code.NotExisted);
            }

            // Mapping rows are removed for every requested id, including ids with no AmApi row.
            _context.AmSubscriberMapApi.RemoveRange(_context.AmSubscriberMapApi.Where(x => listId.Contains(x.ApiId)));
            _context.AmApi.RemoveRange(listCurrent);
            await _context.SaveChangesAsync();

            await _subscriberHandler.SyncRegisterCollection();

            return listCurrent.AutoMap<AmApi, BaseApiModel>();
        }

        public async Task<List<BaseApiModel>> GetListAsync(ApiQueryModel query)
        {
            var datas = _context.AmApi.Where(await BuildQueryAsync(query));
            // Writes the default page back into the caller's query object.
            if (query.CurrentPage == null)
            {
                query.CurrentPage = 1;
            }
            // Sorting and paging apply only when PageSize is given; otherwise every matching row
            // is returned in whatever order the database gives. Example: CurrentPage 3, PageSize
            // 10 skips 20 rows and takes 10.
            if (query.PageSize!= null)
            {
                // "+Id" is the default sort, so paging stays stable when no Sort is given.
                datas = datas.ApplySorting(query.Sort ?? "+Id");
                datas = datas.Skip((query.CurrentPage.Value - 1) * query.PageSize.Value)
                    .Take(query.PageSize.Value);
            }
            if (!string.IsNullOrEmpty(query.Fields))
            {
                datas = datas.SelectMembers(query.Fields);
            }

            return datas.ToList().AutoMap<AmApi,BaseApiModel>();
        }

        public async Task<Pagination<ExtendApiModel>> GetPageExtendAsync(ApiQueryModel query)
        {
            var datas = _context.AmApi.Where(await BuildQueryAsync(query));
            // Projection used by the joins below; it copies API fields and adds the owning
            // application's Name and BasePath to each row.
            Expression<Func<AmApi, AmApplication, ExtendApiModel>> extendApi = (api, app) =>
                new ExtendApiModel()
                {
                    ApplicationName = app.Name,
                    SEQCODE = api.SEQCODE,
                    BasePath = app.BasePath,
                    Description = api.Description,
                    HTTPMethod = api.HTTPMethod,
                    Id = api.Id,
                    Name = api.Name,
                    Path = api.Path,
                    TRANGTHAIDANGKY = api.TRANGTHAIDANGKY
                };
            if (query.CurrentPage == null)
            {
                query.CurrentPage = 1;
            }
            if (query.PageSize != null)
            {
                datas = datas.ApplySorting(query.Sort ?? "+Id");
                // The count is taken on the filtered, sorted query before Skip/Take, so
                // TotalRecords covers the whole result set and not just this page.
                int SumOfRecords = await datas.CountAsync();
                // The float division keeps the remainder so Ceiling can round up: 25 records with
                // PageSize 10 gives 2.5, which becomes 3 pages; 0 records gives 0 pages.
                var totalPages = (int)Math.Ceiling(SumOfRecords / (float)query.PageSize.Value);
                datas = datas.Skip((query.CurrentPage.Value - 1) * query.PageSize.Value)
                    .Take(query.PageSize.Value);
                if (!string.IsNullOrEmpty(query.Fields))
                {
                    datas = datas.SelectMembers(query.Fields);
                }
                // This is an inner join on ApplicationId, so an API whose application row is
                // missing drops out of Content even though it was counted in TotalRecords.
                var result = datas.Join(_context.AmApplication.AsQueryable(), api => api.ApplicationId, app => app.Id, extendApi).ToList();
             
                // NumberOfRecords is the size of this page, which can be less than PageSize on the
                // last page.
                return new Pagination<ExtendApiModel>
                {
                    CurrentPage = query.CurrentPage.Value,
                    Content= result,
                    NumberOfRecords = result.Count(),
                    PageSize = query.PageSize.Value,
                    TotalPages = totalPages,
                    TotalRecords = SumOfRecords,
                };
            }
            // Without PageSize, every matching row is returned as one page, and PageSize,
            // NumberOfRecords and TotalRecords are all set to the count taken before the join.
            if (query.PageSize == null)
            {
                var totals = await datas.CountAsync();
                var reader = await datas.Join(_context.AmApplication.AsQueryable(), api => api.ApplicationId, app => app.Id, extendApi).ToListAsync();
                return new Pagination<ExtendApiModel>
                {
                    CurrentPage = 1,
                    Content = reader,
                    NumberOfRecords = totals,
                    PageSize = totals,
                    TotalPages = 1,
                    TotalRecords = totals
                };
            }
            return null;
        }

        public async Task<Pagination<BaseApiModel>> GetPageAsync(ApiQueryModel query)
        {
            var datas = _context.AmApi.Where(await BuildQueryAsync(query));
            if (query.CurrentPage == null)
            {
                query.CurrentPage = 1;
            }
            if (query.PageSize != null)
            {
                datas = datas.ApplySorting(query.Sort ?? "+Id");
                // As in GetPageExtendAsync, the count covers every filtered row, and the page is
                // cut after counting.
                int SumOfRecords = await datas.CountAsync();
                var totalPages = (int)Math.Ceiling(SumOfRecords / (float)query.PageSize.Value);
                datas = datas.Skip((query.CurrentPage.Value - 1) * query.PageSize.Value)
                    .Take(query.PageSize.Value);
                if (!string.IsNullOrEmpty(query.Fields))
                {
                    datas = datas.SelectMembers(query.Fields);
                }

                var result = datas.ToList();
                return new Pagination<BaseApiModel>
                {
                    CurrentPage = query.CurrentPage.Value,
                    Content = datas.ToList().AutoMap<AmApi, BaseApiModel>(),
                    NumberOfRecords = result.Count(),
                    PageSize = query.PageSize.Value,
                    TotalPages = totalPages,
                    TotalRecords = SumOfRecords,
                };
            }
            // Without PageSize, the result is a single page holding every matching row, and its
            // size fields all equal the total count.
            if (query.PageSize == null)
            {
                var totals = await datas.CountAsync();
                var reader = await datas.ToListAsync();
                return new Pagination<BaseApiModel>
                {
                    CurrentPage = 1,
                    Content = reader.AutoMap<AmApi, BaseApiModel>(),
                    NumberOfRecords = totals,
                    PageSize = totals,
                    TotalPages = 1,
                    TotalRecords = totals
                };
            }
            return null;
        }

        public async Task<Expression<Func<AmApi, bool>>> BuildQueryAsync(ApiQueryModel query)
        {
            // Starting from true means a query with no filters set matches every row; each And
            // below adds to this same builder, so the returned value of And is not needed.
            var predicate = PredicateBuilder.New<AmApi>(true);

            if (query.Id != null)
            {
                predicate.And(x => x.Id == query.Id.Value);
            }

            // An empty ListId counts as "no filter", not as "match nothing".
            if (query.ListId != null && query.ListId.Count() > 0)
            {

                predicate.And(x => query.ListId.Contains(x.Id));
            }

            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                var keySearch = query.FullTextSearch.ToLower();
                // Lower-casing both sides makes this a case-insensitive substring match on Path or
                // Description.
                predicate.And(x => x.Path.ToLower().Contains(keySearch) || x.Description.ToLower().Contains(keySearch) );
            }
            await Task.Delay(0);

            if (query.ApplicationId != null)
            {
                predicate.And(x => x.ApplicationId == query.ApplicationId.Value);
            }
            if (query.ListHTTPMethod != null && query.ListHTTPMethod.Count()>0)
            {   
                // Both the requested methods and the stored HTTPMethod are upper-cased, so "get"
                // matches a stored "GET".
                var listMethod = query.ListHTTPMethod.Select(x => { return x.ToUpper(); }).ToList();
                predicate.And(x => listMethod.Contains(x.HTTPMethod.ToUpper()));
            }
            if(!string.IsNullOrEmpty(query.HTTPMethod))
            {
                var method = query.HTTPMethod.ToUpper();
                // If both ListHTTPMethod and HTTPMethod are set, a row must pass both checks,
                // because all conditions are joined with And.
                predicate.And(x => x.HTTPMethod.ToUpper() == method);
            }
            if (!string.IsNullOrEmpty(query.Path))
            {
                var path = query.Path.ToUpper();
                // Unlike FullTextSearch, this is a whole-path match that ignores case, not a
                // substring search.
                predicate.And(x => x.Path.ToUpper() == path );
            }
            if (query.SubscriberId!=null)
            {
                // The subscriber's API ids are fetched first and then used in an in-memory
                // Contains, so the filter becomes a list of ids in the final query.
                var listId = await _context.AmSubscriberMapApi.Where(x => x.SubscriberId == query.SubscriberId.Value).Select(x=>x.ApiId).ToArrayAsync();
                if (listId.Count() > 0)
                {
                    predicate.And(x => listId.Contains(x.Id));
                }else
                {
                    // A subscriber with no mapped APIs yields an empty result instead of the
                    // filter being dropped, which would otherwise return every API.
                    predicate.And(x=>false);
                }
            }
            return predicate;
        }
    }
}
