using LinqKit;
using Microsoft.EntityFrameworkCore;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Responses;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    /// <summary>
    /// Handles create, read, update, delete and query of AmPolicy rows. Each write is saved
    /// immediately.
    /// </summary>
    public class PolicyHandler : IPolicyHandler
    {
        private readonly APIMngDbContext _context;

        public PolicyHandler(APIMngDbContext context) => _context = context;
        public async Task<PolicyModel> FindAsync(Guid id)
        {
            // The entity is detached after loading, so the returned data is not tracked by this
            // context.
            var result = await _context.AmPolicy.FindAsync(id);
            if (result == null)
            {
                throw new CoreExceptionModel(id + " not found", Code.NotFound, null);
            }
            _context.Entry(result).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
            return result.AutoMap<AmPolicy, PolicyModel>();
        }

        public async Task<PolicyModel> CreateAsync(PolicyCreateModel request)
        {
            var entity = request.AutoMap<PolicyCreateModel, AmPolicy>();
            // A fresh key is assigned here on every create.
            entity.Id = Guid.NewGuid();
            entity.InitCreate();
            _context.AmPolicy.Add(entity);
            await _context.SaveChangesAsync();
            return entity.AutoMap<AmPolicy, PolicyModel>();
        }
        public async Task<PolicyModel> UpdateAsync(Guid id, PolicyModel request)
        {
            var current = await _context.AmPolicy.FindAsync(id);
            if (current == null)
            {
                throw new CoreExceptionModel(id + " not found", Code.NotFound, null);
            }
            // Detach the loaded row so that Update can attach the new instance with the same key.
            // EF Core refuses to track two instances with one key. The lookup only serves to turn
            // a missing id into NotFound.
            _context.Entry(current).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
            var entity = request.AutoMap<PolicyModel, AmPolicy>();
            // The route id always wins over any Id carried in the request body.
            entity.Id = id;
            entity.InitUpdate();
            _context.AmPolicy.Update(entity);
            await _context.SaveChangesAsync();
            return entity.AutoMap<AmPolicy, PolicyModel>();
        }
        public async Task<PolicyModel> DeleteAsync(Guid id)
        {
            // The lookup turns a missing id into NotFound before Remove is called.
            var entity = await _context.AmPolicy.FindAsync(id);
            if (entity == null)
            {
                throw new CoreExceptionModel(id + " not found", Code.NotFound, null);
            }
            _context.AmPolicy.Remove(entity);
            await _context.SaveChangesAsync();

            return entity.AutoMap<AmPolicy, PolicyModel>();
        }

        public async Task<List<PolicyModel>> DeleteRangeAsync(List<Guid> listId)
        {
            var listEntity = await _context.AmPolicy.AsQueryable().Where(x => listId.Contains(x.Id)).ToListAsync();
            // This throws only when none of the ids match. Ids that do match are deleted, and the
            // rest are silently ignored. An empty listId matches nothing and therefore throws.
            if (listEntity.Count == 0)
            {
                throw new CoreExceptionModel(string.Join(",", listId) + " not found", Code.NotFound, null);
            }
            _context.AmPolicy.RemoveRange(listEntity);
            await _context.SaveChangesAsync();
            return listEntity.AutoMap<AmPolicy, PolicyModel>();
        }

        public async Task<List<PolicyModel>> GetListAsync(PolicyQueryModel query)
        {
            IQueryable<AmPolicy> queryable = _context.AmPolicy.Where(await BuildQueryAsync(query));
            // From here on CurrentPage is at least set, and sorting defaults to ascending Id.
            query.CurrentPage ??= 1;
            query.Sort ??= "+Id";

            if (query.Sort != null)
            {
                if (query.PageSize != null)
                {
                    // For example, page 3 with a size of 20 skips 40 rows and takes 20.
                    // CurrentPage defaults to 1 above, so the first page skips nothing.
                    queryable = queryable.ApplySorting(query.Sort).Skip(((int)query.CurrentPage - 1) * (int)query.PageSize).Take((int)query.PageSize);
                }
            }

            if (!string.IsNullOrEmpty(query.Fields))
            {
                queryable = queryable.SelectMembers(query.Fields);
            }

            var datas = queryable.ToList();
            return datas.AutoMap<AmPolicy, PolicyModel>();
        }

        public async Task<Pagination<PolicyModel>> GetPageAsync(PolicyQueryModel query)
        {
            IQueryable<AmPolicy> queryable = _context.AmPolicy;
            Expression<Func<AmPolicy, bool>> filter = await BuildQueryAsync(query);
            var datas = queryable.Where(filter);
            query.CurrentPage ??= 1;
            query.Sort ??= "+Id";

            if (query.Sort != null)
            {
                if (query.PageSize != null)
                {
                    // Sort before counting and paging so that Skip and Take run over a defined
                    // order.
                    datas = datas.ApplySorting(query.Sort);
                    var totals = await datas.CountAsync();
                    // The cast to float avoids integer division. For example, 45 records with a
                    // page size of 20 give ceiling(2.25) = 3 pages.
                    var totalPage = (int)Math.Ceiling((float)totals / (int)query.PageSize);
                    datas = datas.Skip(((int)query.CurrentPage - 1) * (int)query.PageSize).Take((int)query.PageSize);
                    if (!string.IsNullOrEmpty(query.Fields))
                    {
                        datas = datas.SelectMembers(query.Fields);
                    }
                    var page = datas.ToList();
                    return new Pagination<PolicyModel>
                    {
                        CurrentPage = (int)query.CurrentPage,
                        Content = datas.ToList().AutoMap<AmPolicy, PolicyModel>(),
                        NumberOfRecords = page.Count(),
                        PageSize = (int)query.PageSize,
                        TotalPages = totalPage,
                        TotalRecords = totals
                    };
                }
            }
            // Without a PageSize, the whole filtered set comes back as one page, with PageSize
            // equal to the total count.
            if (query.PageSize == null)
            {
                var totals = await datas.CountAsync();
                var listDatas = await datas.ToListAsync();
                return new Pagination<PolicyModel>
                {
                    CurrentPage = 1,
                    Content = listDatas.AutoMap<AmPolicy, PolicyModel>(),
                    NumberOfRecords = totals,
                    PageSize = totals,
                    TotalPages = 1,
                    TotalRecords = totals
                };
            }
            return null;
        }

        public async Task<Expression<Func<AmPolicy, bool>>> BuildQueryAsync(PolicyQueryModel query)
        {
            // The predicate starts as true, so a query with no filters matches every row. Each
            // filter that is present is ANDed on.
            var predicate = PredicateBuilder.New<AmPolicy>(true);

            if (query.Id != null)
            {
                predicate = predicate.And(x => x.Id == query.Id);
            }

            // An empty ListId is ignored rather than treated as "match nothing".
            if (query.ListId != null && query.ListId.Count() > 0)
            {
                predicate = predicate.And(x => query.ListId.Contains(x.Id));
            }
            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                // Both sides are lowercased so the match on Description or Name ignores case.
                var text = query.FullTextSearch.ToLower();
                predicate = predicate.And(x => x.Description.ToLower().Contains(text) || x.Name.ToLower().Contains(text));
            }

            // This method does no I/O, and this is its only await.
            await Task.Delay(0);
            return predicate;
        }
    }
    /// <summary>
    /// Exposes exactly the members of AmPolicy.
    /// </summary>
    public class PolicyModel : AmPolicy
    {
        public PolicyModel()
        {
        }
    }

    /// <summary>
    /// Name is the only required field. Omitted flags default to false and omitted numbers default
    /// to 0.
    /// </summary>
    public class PolicyCreateModel
    {
        [Required]
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to enable oAuth authentication.
        /// </summary>
        public bool AuthEnabled { get; set; }
        /// <summary>
        /// Gets or sets the authentication scheme (e.g. Bearer).
        /// </summary>
        public string AuthScheme { get; set; }
        /// <summary>
        /// Gets or sets the allowed scopes when using oAuth authentication.
        /// </summary>
        public string AuthAllowedScopes { get; set; }
        /// <summary>
        /// Gets or sets the claims requirement.
        /// </summary>
        public string AuthClaimsRequirement { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether rate limiting is enabled.
        /// </summary>
        public bool RatelimitEnabled { get; set; }
        /// <summary>
        /// Gets or sets the list of clients that are always allowed.
        /// </summary>
        public string RatelimitClientWhitelist { get; set; }
        /// <summary>
        /// Gets or sets the rate limit period.
        /// </summary>
        public string RatelimitPeriod { get; set; }
        /// <summary>
        /// Gets or sets the rate limit period timespan.
        /// </summary>
        public double RatelimitPeriodTimespan { get; set; }
        /// <summary>
        /// Gets or sets the limit a given client can make within the <see cref="RatelimitPeriod"/>.
        /// </summary>
        public long RatelimitLimit { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether quality of service is enabled.
        /// </summary>
        public bool QOSEnabled { get; set; }
        /// <summary>
        /// Gets or sets the number of exceptions allowed before breaking the circuit.
        /// </summary>
        public int QOSExceptionsAllowedBeforeBreaking { get; set; }
        /// <summary>
        /// Gets or sets the duration of a break.
        /// </summary>
        public int QOSDurationOfBreak { get; set; }
        /// <summary>
        /// Gets or sets the timeout value applied to each downstream request.
        /// </summary>
        public int QOSTimeoutValue { get; set; }

        /// <summary>
        /// Gets or sets whether security is enabled.
        /// </summary>
        public bool SecurityEnabled { get; set; }
        /// <summary>
        /// Gets or sets the list of IP addresses to allow requests from.
        /// </summary>
        public string SecurityIPAllowedList { get; set; }
        /// <summary>
        /// Gets or sets the list of IP addresses to block requests from.
        /// </summary>
        public string SecurityIPBlockedList { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether caching is enabled.
        /// </summary>
        public bool CacheEnabled { get; set; }
        /// <summary>
        /// Gets or sets the number of seconds to cache.
        /// </summary>
        public int CacheTtlSeconds { get; set; }
        /// <summary>
        /// Gets or sets the caching region.
        /// </summary>
        public string CacheRegion { get; set; }
    }

    public class PolicyQueryModel : PaginationRequest
    {
        public PolicyQueryModel()
        {
        }
    }
}
