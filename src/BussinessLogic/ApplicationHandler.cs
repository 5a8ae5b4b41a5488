/*
 * Keeps the gateway's application records and turns them into gateway configuration. The CRUD
 * methods read and write AmApplication rows through the shared APIMngDbContext, storing the
 * advanced and document settings as JSON text that FromJson reads back. DeployConfigAsync joins
 * the applications, APIs, policies and global config into one Ocelot FileConfiguration.
 * ApplyConfigAsync posts that configuration to the gateway on a background queue and records
 * progress under one distributed-cache key, which GetApplyConfigProcessAsync reads. The export
 * methods build an OpenAPI document from one application's APIs, and every lookup by id goes
 * through FindEntityAsync, so a missing id throws CoreExceptionModel with Code.NotExisted.
 */
using LinqKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.OpenApi;
using Microsoft.OpenApi.Extensions;
using Microsoft.OpenApi.Models;
using Ocelot.Configuration.File;
using GALREVAN.APIGateway.Admin.BackgroundWoker;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    /// <summary>
    /// The application jobs shared by every database provider; each provider runs its own raw SQL.
    /// </summary>
    public abstract class ApplicationHandler : IApplicationHandler
    {
        /// <summary>
        /// One key serves every deployment, so GetApplyConfigProcessAsync sees whichever status was
        /// written last: RUNNING, DONE or a FAILED message.
        /// </summary>
        private const string ApplyConfigProcessKey = "APPLY_CONFIG_PROCESS";

        private readonly APIMngDbContext _context;
        private readonly IDistributedCache _distributedCache;
        private readonly IBackgroundTaskQueue _taskQueue;
        private readonly IConfiguration _configuration;

        protected ApplicationHandler(APIMngDbContext context, IDistributedCache distributedCache, IBackgroundTaskQueue taskQueue, IConfiguration configuration)
        {
            _context = context;
            _distributedCache = distributedCache;
            _taskQueue = taskQueue;
            _configuration = configuration;
        }

        public abstract void ExecuteSqlCustom(string command, APIMngDbContext context, Dictionary<string, object> parameters = null);

        public async Task<AGApplicationModel> FindAsync(Guid id, bool isDetail = true)
        {
            var current = await FindEntityAsync(id);
            // Detaching means later SaveChangesAsync calls on this context ignore the row, and
            // another instance with the same Id can be attached without a tracking conflict.
            _context.Entry(current).State = EntityState.Detached;

            var result = current.AutoMap<AmApplication, AGApplicationModel>();
            // With isDetail false the two JSON columns are not parsed by this method; an empty
            // column parses to null, not to an empty model.
            if (isDetail)
            {
                result.ApiAdvancedConfigModel = FromJson<ApiAdvancedConfigModel>(current.ApiAdvancedConfig);
                result.DocumentConfigModel = FromJson<DocumentConfigModel>(current.DocumentConfig);
            }

            return result;
        }

        public async Task<ApiAdvancedConfigModel> FindAdvancedConfigAsync(Guid id)
        {
            return FromJson<ApiAdvancedConfigModel>((await FindEntityAsync(id)).ApiAdvancedConfig);
        }

        public async Task<DocumentConfigModel> FindDocumentConfigAsync(Guid id)
        {
            return FromJson<DocumentConfigModel>((await FindEntityAsync(id)).DocumentConfig);
        }

        public async Task<AGApplicationModel> CreateAsync(ApplicationCreateModel request)
        {
            var model = request.AutoMap<ApplicationCreateModel, AmApplication>();
            // A new application always gets a fresh Guid and starts as DRAFT, whatever the request
            // holds.
            model.Id = Guid.NewGuid();
            model.TRANGTHAIDANGKY = ApplicationState.DRAFT;
            model.InitCreate();
            _context.AmApplication.Add(model);
            await _context.SaveChangesAsync();

            return model.AutoMap<AmApplication, AGApplicationModel>();
        }

        public async Task<AGApplicationModel> UpdateAsync(Guid id, ApplicationUpdateModel request)
        {
            var current = await FindEntityAsync(id);
            // current must be detached before Update(model), because model is a second instance
            // with the same key and EF Core throws when two instances with one key are tracked at
            // once.
            _context.Entry(current).State = EntityState.Detached;
            var model = Helper.MergeObject(current, request.AutoMap<ApplicationUpdateModel, AmApplication>());
            // Id is set back to the route id after the merge, so the request cannot move the
            // update onto another row.
            model.Id = id;
            model.InitUpdate();
            _context.AmApplication.Update(model);
            await _context.SaveChangesAsync();

            return model.AutoMap<AmApplication, AGApplicationModel>();
        }

        public async Task<AGApplicationModel> UpdateAdvancedConfigAsync(Guid id, ApiAdvancedConfigModel request)
        {
            var current = await FindEntityAsync(id);
            current.ApiAdvancedConfig = JsonConvert.SerializeObject(request);
            current.InitUpdate();
            await _context.SaveChangesAsync();

            // The entity is still tracked here, so FindAsync gets the same instance without a
            // query, detaches it and returns it with both JSON columns parsed, showing the saved
            // config.
            return await FindAsync(id);
        }

        public async Task<AGApplicationModel> UpdateDocumentConfigAsync(Guid id, DocumentConfigModel request)
        {
            var current = await FindEntityAsync(id);
            current.DocumentConfig = JsonConvert.SerializeObject(request);
            current.InitUpdate();
            await _context.SaveChangesAsync();

            return await FindAsync(id);
        }

        public async Task<BaseApplicationModel> DeleteAsync(Guid id)
        {
            var current = await FindEntityAsync(id);
            // DeleteListAsync is given a one-item list, so the only entry of its result is this
            // application.
            return (await DeleteListAsync(new List<AmApplication> { current }))[0];
        }

        public async Task<List<BaseApplicationModel>> DeleteRangeAsync(List<Guid> listId)
        {
            var listCurrent = await _context.AmApplication.Where(x => listId.Contains(x.Id)).ToListAsync();
            // Only an empty match throws: given ids [A, X] with only A stored, A is deleted and
            // one item is returned, and X is passed over without error.
            if (listCurrent.Count == 0)
            {
                throw new CoreExceptionModel(string.Join(",", listId) + " not found", Code.NotExisted);
            }

            return await DeleteListAsync(listCurrent);
        }

        public async Task<List<BaseApplicationModel>> GetListAsync(ApplicationQueryModel query)
        {
            var datas = _context.AmApplication.Where(BuildQuery(query));
            // These defaults are set after BuildQuery, which reads only the filter fields. After
            // them Sort is never null, so paging depends on PageSize alone, and without PageSize
            // every matching row is returned without ApplySorting.
            query.CurrentPage ??= 1;
            query.Sort ??= "+Id";
            if (query.Sort != null && query.PageSize != null)
            {
                // Example: CurrentPage 3 with PageSize 20 skips 40 rows and takes the next 20.
                datas = datas.ApplySorting(query.Sort)
                    .Skip((query.CurrentPage.Value - 1) * query.PageSize.Value)
                    .Take(query.PageSize.Value);
            }
            // Fields is applied last, after filtering, sorting and paging have been composed into
            // the one query.
            if (!string.IsNullOrEmpty(query.Fields))
            {
                datas = datas.SelectMembers(query.Fields);
            }

            return (await datas.ToListAsync()).AutoMap<AmApplication, BaseApplicationModel>();
        }

        public async Task<Pagination<BaseApplicationModel>> GetPageAsync(ApplicationQueryModel query)
        {
            var datas = _context.AmApplication.Where(BuildQuery(query));
            query.CurrentPage ??= 1;
            query.Sort ??= "+Id";
            if (query.Sort != null && query.PageSize != null)
            {
                datas = datas.ApplySorting(query.Sort);
                // The total is counted before Skip/Take so it covers every matching row, not only
                // this page. For example, 21 rows with PageSize 10 give TotalPages ceil(21/10.0) =
                // 3, and page 3 has NumberOfRecords 1.
                var totals = await datas.CountAsync();
                datas = datas.Skip((query.CurrentPage.Value - 1) * query.PageSize.Value).Take(query.PageSize.Value);
                if (!string.IsNullOrEmpty(query.Fields))
                {
                    datas = datas.SelectMembers(query.Fields);
                }
                var content = (await datas.ToListAsync()).AutoMap<AmApplication, BaseApplicationModel>();
                return new Pagination<BaseApplicationModel>
                {
                    CurrentPage = query.CurrentPage.Value,
                    Content = content,
                    NumberOfRecords = content.Count,
                    PageSize = query.PageSize.Value,
                    TotalPages = (int)Math.Ceiling(totals / (float)query.PageSize.Value),
                    TotalRecords = totals,
                };
            }
            // Without PageSize the whole filtered set is one page, so PageSize, NumberOfRecords
            // and TotalRecords all equal the row count.
            if (query.PageSize == null)
            {
                var content = (await datas.ToListAsync()).AutoMap<AmApplication, BaseApplicationModel>();
                return new Pagination<BaseApplicationModel>
                {
                    CurrentPage = 1,
                    Content = content,
                    NumberOfRecords = content.Count,
                    PageSize = content.Count,
                    TotalPages = 1,
                    TotalRecords = content.Count
                };
            }
            return null;
        }

        public async Task<bool> DeployAsync(Guid id)
        {
            // This call only makes an unknown id throw NotExisted; the configuration that gets
            // deployed is built from every application, not just this one.
            await FindEntityAsync(id);
            return await ApplyConfigAsync(await DeployConfigAsync());
        }

        public async Task<FileConfiguration> DeployConfigAsync()
        {
            // Everything is read without tracking, since nothing here is saved. Applications and
            // policies become dictionaries keyed by Id for the lookups in the loop, and only APIs
            // whose ApplicationId matches a loaded application are taken.
            var applications = await _context.AmApplication.AsNoTracking().ToDictionaryAsync(x => x.Id);
            var policies = await _context.AmPolicy.AsNoTracking().ToDictionaryAsync(x => x.Id);
            var apis = await _context.AmApi.AsNoTracking().Where(x => applications.Keys.Contains(x.ApplicationId)).ToListAsync();
            // With no global config row an empty AmGlobalConfig is used, so BaseUrl and
            // RequestIdKey come out null.
            var globalConfig = await _context.AmGlobalConfig.AsNoTracking().FirstOrDefaultAsync() ?? new AmGlobalConfig();

            var result = new FileConfiguration
            {
                GlobalConfiguration = new FileGlobalConfiguration { BaseUrl = globalConfig.BaseUrl, RequestIdKey = globalConfig.RequestIdKey }
            };
            foreach (var api in apis)
            {
                var application = applications[api.ApplicationId];
                if (api.IsAggregate)
                {
                    // AggregateFromIds is a comma list of API ids, and Guid.Parse throws on any
                    // entry that is not a Guid. Ids that match no loaded API are dropped; the
                    // route keys are those APIs' SEQCODE values, which the regular routes below
                    // use as Key.
                    var fromIds = SplitList(api.AggregateFromIds).Select(Guid.Parse).ToList();
                    // The upstream path joins the strings as they are: BasePath "/shop" and Path
                    // "/items" give "/shop/items".
                    result.Aggregates.Add(new FileAggregateRoute
                    {
                        RouteKeys = apis.Where(x => fromIds.Contains(x.Id)).Select(x => x.SEQCODE).ToList(),
                        UpstreamPathTemplate = application.BasePath + api.Path,
                        Aggregator = api.Aggregator
                    });
                    continue;
                }

                var route = new FileRoute
                {
                    Key = api.SEQCODE,
                    UpstreamPathTemplate = application.BasePath + api.Path,
                    UpstreamHttpMethod = new List<string> { api.HTTPMethod },
                    DownstreamPathTemplate = api.ServicePath,
                    DownstreamHttpMethod = api.ServiceHTTPMethod,
                    DownstreamScheme = api.ServiceScheme,
                    DownstreamHostAndPorts = SplitList(api.ServiceHostAndPorts).Select(x => new FileHostAndPort
                    {
                        Host = x.Substring(0, x.LastIndexOf(':')),
                        Port = int.Parse(x.Substring(x.LastIndexOf(':') + 1))
                    }).ToList(),
                    Priority = api.Priority
                };
                // A PolicyId that matches no stored policy is skipped without error, and the route
                // is deployed without policy options.
                if (api.PolicyId != null && policies.TryGetValue(api.PolicyId.Value, out var policy))
                {
                    ApplyPolicy(route, policy);
                }

                // Header transforms come from both the application and the API, and MergeHeaders
                // lets the API's entry win for a name both define. If either JSON column is empty,
                // an empty model is used in its place.
                var applicationConfig = FromJson<ApiAdvancedConfigModel>(application.ApiAdvancedConfig) ?? new ApiAdvancedConfigModel();
                var apiConfig = FromJson<ApiAdvancedConfigModel>(api.ApiAdvancedConfig) ?? new ApiAdvancedConfigModel();
                route.UpstreamHeaderTransform = MergeHeaders(applicationConfig.UpstreamHeaderTransform, apiConfig.UpstreamHeaderTransform);
                route.DownstreamHeaderTransform = MergeHeaders(applicationConfig.DownstreamHeaderTransform, apiConfig.DownstreamHeaderTransform);

                var serviceAuthorization = FromJson<ApiServiceAuthorizationModel>(api.ServiceAuthorization);
                // This is set after the merge, so it replaces any Authorization entry from the
                // header transforms. Trim drops the space when Parameter is empty: Scheme "Bearer"
                // with no Parameter gives "Bearer".
                if (serviceAuthorization != null)
                {
                    // Ocelot's UpstreamHeaderTransform sets the headers of the request sent on to the service.
                    route.UpstreamHeaderTransform["Authorization"] = $"{serviceAuthorization.Scheme} {serviceAuthorization.Parameter}".Trim();
                }
                result.Routes.Add(route);
            }

            return result;
        }

        public Task<bool> ApplyConfigAsync(FileConfiguration finalConfig)
        {
            return ApplyConfigAsync(finalConfig, _configuration["Gateway:Host"]);
        }

        public async Task<bool> ApplyConfigAsync(FileConfiguration finalConfig, string gatewayUri)
        {
            // The work item captures only this cache reference, the serialized body and the URI,
            // not the handler's DbContext. body is serialized now, so changes made to finalConfig
            // after the call do not reach the gateway.
            var distributedCache = _distributedCache;
            var body = JsonConvert.SerializeObject(finalConfig);
            // RUNNING is written before queueing, so a status read right after this call cannot
            // still show the previous run's DONE or FAILED.
            await distributedCache.SetStringAsync(ApplyConfigProcessKey, "RUNNING");
            _taskQueue.QueueBackgroundWorkItem(async cancellationToken =>
            {
                string state;
                try
                {
                    using (var client = new HttpClient())
                    {
                        var response = await client.PostAsync(gatewayUri.TrimEnd('/') + "/administration/configuration",
                            new StringContent(body, Encoding.UTF8, "application/json"), cancellationToken);
                        // A non-success reply is recorded with its numeric status and body; for
                        // example, a 400 reply with body "bad" gives "FAILED: 400 bad".
                        state = response.IsSuccessStatusCode
                            ? "DONE"
                            : $"FAILED: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}";
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including cancellation through cancellationToken, becomes a
                    // FAILED state instead of escaping the work item, so the outcome is still
                    // written to the key.
                    state = "FAILED: " + ex.Message;
                }
                await distributedCache.SetStringAsync(ApplyConfigProcessKey, state);
            });

            // true means only that the job was queued, not that the gateway accepted the
            // configuration; callers poll GetApplyConfigProcessAsync for the outcome.
            return true;
        }

        public async Task<string> GetApplyConfigProcessAsync()
        {
            // Gives null while the key is absent, as before the first deployment.
            return await _distributedCache.GetStringAsync(ApplyConfigProcessKey);
        }

        public async Task<string> ExportOpenApiAsync(Guid id)
        {
            // Both exports serialize the same document; only the spec version differs, 3.0 here
            // and 2.0 for Swagger.
            return (await BuildOpenApiDocumentAsync(id)).SerializeAsJson(OpenApiSpecVersion.OpenApi3_0);
        }

        public async Task<string> ExportSwaggerAsync(Guid id)
        {
            return (await BuildOpenApiDocumentAsync(id)).SerializeAsJson(OpenApiSpecVersion.OpenApi2_0);
        }

        private async Task<OpenApiDocument> BuildOpenApiDocumentAsync(Guid id)
        {
            var application = await FindEntityAsync(id);
            // Document settings override the application's own fields one by one. With no document
            // config, the title and description come from the application and the version is
            // "1.0".
            var documentConfig = FromJson<DocumentConfigModel>(application.DocumentConfig) ?? new DocumentConfigModel();
            var document = new OpenApiDocument
            {
                Info = new OpenApiInfo
                {
                    Title = documentConfig.Title ?? application.Name,
                    Version = documentConfig.Version ?? "1.0",
                    Description = documentConfig.Description ?? application.Description
                },
                Servers = new List<OpenApiServer> { new OpenApiServer { Url = _configuration["Gateway:Host"] + application.BasePath } },
                Paths = new OpenApiPaths()
            };
            // APIs are ordered by Path, and APIs that share a path share one path item, holding
            // one operation per method.
            foreach (var api in await _context.AmApi.Where(x => x.ApplicationId == id).OrderBy(x => x.Path).ToListAsync())
            {
                var apiDocumentConfig = FromJson<ApiDocumentConfigModel>(api.ApiDocumentConfig) ?? new ApiDocumentConfigModel();
                if (!document.Paths.TryGetValue(api.Path, out var pathItem))
                {
                    pathItem = new OpenApiPathItem();
                    document.Paths.Add(api.Path, pathItem);
                }
                // HTTPMethod is parsed case-insensitively, so "get" and "GET" both give
                // OperationType.Get, and a value that names no OperationType makes Enum.Parse
                // throw. A second API with the same path and method overwrites the first one's
                // operation, and each operation lists only a 200 response.
                pathItem.Operations[Enum.Parse<OperationType>(api.HTTPMethod, true)] = new OpenApiOperation
                {
                    Summary = apiDocumentConfig.Summary ?? api.Name,
                    Description = apiDocumentConfig.Description ?? api.Description,
                    Responses = new OpenApiResponses { ["200"] = new OpenApiResponse { Description = "OK" } }
                };
            }

            return document;
        }

        private async Task<AmApplication> FindEntityAsync(Guid id)
        {
            // DbSet.FindAsync returns an entity this context already tracks without querying, or
            // else loads and tracks it; every id lookup in this class goes through here.
            var current = await _context.AmApplication.FindAsync(id);
            if (current == null)
            {
                throw new CoreExceptionModel($"{id} not found", Code.NotExisted);
            }

            return current;
        }

        private async Task<List<BaseApplicationModel>> DeleteListAsync(List<AmApplication> listCurrent)
        {
            var listId = listCurrent.Select(x => x.Id).ToList();
            // The mapping rows that point at these applications are queued for removal along with
            // the applications, and all of them go out in one SaveChangesAsync.
            _context.AmSubscriberMapApplication.RemoveRange(_context.AmSubscriberMapApplication.Where(x => listId.Contains(x.ApplicationId)));
            _context.AmCategoryMapApplication.RemoveRange(_context.AmCategoryMapApplication.Where(x => listId.Contains(x.ApplicationId)));
            _context.AmApplication.RemoveRange(listCurrent);
            await _context.SaveChangesAsync();

            // This runs only after the delete is saved, so it sees data without the removed
            // applications.
            await Helper.SyncApiSubscriberCustom(_context, _distributedCache);

            return listCurrent.AutoMap<AmApplication, BaseApplicationModel>();
        }

        private static Expression<Func<AmApplication, bool>> BuildQuery(ApplicationQueryModel query)
        {
            // The predicate starts as true, so a query with no filters matches every row.
            // ExpressionStarter.And stores the combined predicate in the starter itself, so its
            // return value need not be kept.
            var predicate = PredicateBuilder.New<AmApplication>(true);
            if (query.Id != null)
            {
                predicate.And(x => x.Id == query.Id.Value);
            }
            // An empty ListId is treated like no list; without this check, Contains on an empty
            // list would match nothing.
            if (query.ListId != null && query.ListId.Count > 0)
            {
                predicate.And(x => query.ListId.Contains(x.Id));
            }
            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                var keySearch = query.FullTextSearch.ToLower();
                // Both sides are lower-cased to make the match case-insensitive, so "SHOP" finds
                // Name "My shop". A match in Name, Description or BasePath is enough.
                predicate.And(x => x.Name.ToLower().Contains(keySearch) || x.Description.ToLower().Contains(keySearch) || x.BasePath.ToLower().Contains(keySearch));
            }

            return predicate;
        }

        private static void ApplyPolicy(FileRoute route, AmPolicy policy)
        {
            // Each option group is set only when its flag is on; otherwise the route keeps the
            // options FileRoute starts with.
            if (policy.AuthEnabled)
            {
                route.AuthenticationOptions = new FileAuthenticationOptions
                {
                    AuthenticationProviderKey = policy.AuthScheme,
                    AllowedScopes = SplitList(policy.AuthAllowedScopes)
                };
                // The claims requirement is kept as a JSON object of claim type to value.
                route.RouteClaimsRequirement = FromJson<Dictionary<string, string>>(policy.AuthClaimsRequirement);
            }
            if (policy.RatelimitEnabled)
            {
                route.RateLimitOptions = new FileRateLimitRule
                {
                    ClientWhitelist = SplitList(policy.RatelimitClientWhitelist),
                    EnableRateLimiting = true,
                    Period = policy.RatelimitPeriod,
                    PeriodTimespan = policy.RatelimitPeriodTimespan,
                    Limit = policy.RatelimitLimit
                };
            }
            if (policy.QOSEnabled)
            {
                route.QoSOptions = new FileQoSOptions
                {
                    ExceptionsAllowedBeforeBreaking = policy.QOSExceptionsAllowedBeforeBreaking,
                    DurationOfBreak = policy.QOSDurationOfBreak,
                    TimeoutValue = policy.QOSTimeoutValue
                };
            }
            if (policy.SecurityEnabled)
            {
                route.SecurityOptions = new FileSecurityOptions
                {
                    IPAllowedList = SplitList(policy.SecurityIPAllowedList),
                    IPBlockedList = SplitList(policy.SecurityIPBlockedList)
                };
            }
            if (policy.CacheEnabled)
            {
                route.FileCacheOptions = new FileCacheOptions { TtlSeconds = policy.CacheTtlSeconds, Region = policy.CacheRegion };
            }
        }

        private static Dictionary<string, string> MergeHeaders(Dictionary<string, string> applicationHeaders, Dictionary<string, string> apiHeaders)
        {
            // The application headers are copied first, then API entries overwrite same-named
            // ones: {X-A:1, X-B:2} with {X-B:3} gives {X-A:1, X-B:3}. Null on either side counts
            // as empty, and a new dictionary is returned, so neither input is changed.
            var result = new Dictionary<string, string>(applicationHeaders ?? new Dictionary<string, string>());
            foreach (var header in apiHeaders ?? new Dictionary<string, string>())
            {
                result[header.Key] = header.Value;
            }

            return result;
        }

        private static List<string> SplitList(string value)
        {
            // Null gives an empty list; entries are trimmed and empty ones are dropped, so " a,
            // b,," gives ["a", "b"].
            return (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        private static T FromJson<T>(string value)
        {
            // Null or empty text gives default(T), which is null for the model classes used here,
            // hence the "?? new" at call sites. Text that is not valid JSON makes Newtonsoft
            // throw.
            return string.IsNullOrEmpty(value) ? default(T) : JsonConvert.DeserializeObject<T>(value);
        }
    }
}
