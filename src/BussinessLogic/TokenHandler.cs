/*
 * Token management backed by the database with a cache copy of every token. Each token is cached
 * as JSON under a key built from its secret key and token string, so any change to either removes
 * the old key and writes a new one. CreateAsync and GenerateTokenAsync use Helper.CreateToken to
 * issue those values. List and page reads share BuildQueryAsync for filtering, then sort and slice
 * the query before it runs. SyncRegisterCollection rewrites the cache entry for every stored
 * token.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Responses;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Cryptography;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class TokenHandler : ITokenHandler
    {
        private readonly APIMngDbContext _context;
        private readonly IDistributedCache _distributedCache;
        public TokenHandler(APIMngDbContext context, IDistributedCache distributedCache)
        {
            _context = context;
            _distributedCache = distributedCache;
        }

        /// <summary>
        /// Issues a new secret and token for an existing record; IssuedDate and Duration are left
        /// as they were, so the expiry inside the new token matches the old one.
        /// </summary>
        public async Task<TokenModel> GenerateTokenAsync(Guid id)
        {
            var current = await _context.AmToken.FindAsync(id);
            if (current is null)
                throw new CoreExceptionModel($"{id} not found");

            // Detached so the entity can be passed to Update below and saved as modified.
            _context.Entry(current).State = EntityState.Detached;
            // Must run before CreateToken, because the key is built from the old secret and token
            // that CreateToken overwrites.
            await _distributedCache.RemoveAsync(CacheKey(current));
            current = Helper.CreateToken(current);
            await _distributedCache.SetStringAsync(CacheKey(current), JsonConvert.SerializeObject(current));

            _context.AmToken.Update(current);
            await _context.SaveChangesAsync();
            return AutoMapperUtils.AutoMap<AmToken, TokenModel>(current);
        }
        public async Task<TokenModel> FindAsync(Guid id)
        {
            var current = await _context.AmToken.FindAsync(id);
            if (current is null)
                throw new CoreExceptionModel($"{id} not found");

            return AutoMapperUtils.AutoMap<AmToken, TokenModel>(current);
        }

        /// <summary>
        /// Sets a new id, creation fields and an issue time of now before issuing the token, so the
        /// expiry is now plus Duration seconds.
        /// </summary>
        public async Task<TokenModel> CreateAsync(TokenCreateModel request)
        {
            var model = AutoMapperUtils.AutoMap<TokenCreateModel, AmToken>(request);
            model.Id = Guid.NewGuid();
            model.InitCreate();
            model.IssuedDate = DateTime.Now;

            model = Helper.CreateToken(model);
            // The cache key needs the secret and token, so caching has to follow CreateToken.
            await _distributedCache.SetStringAsync(CacheKey(model), JsonConvert.SerializeObject(model));

            _context.AmToken.Add(model);
            await _context.SaveChangesAsync();
            return AutoMapperUtils.AutoMap<AmToken, TokenModel>(model);
        }

        /// <summary>
        /// Replaces the stored token with the mapped request; secret, token and dates come from the
        /// request as given, and no new token is issued.
        /// </summary>
        public async Task<TokenModel> UpdateAsync(Guid id, TokenModel request)
        {
            var current = await _context.AmToken.FindAsync(id);
            if (current is null)
                throw new CoreExceptionModel($"{id} not found");

            // Without detaching, the tracked instance and the new model with the same key would
            // both be tracked, and EF Core rejects that.
            _context.Entry(current).State = EntityState.Detached;

            var model = AutoMapperUtils.AutoMap<TokenModel, AmToken>(request);
            model.Id = id;
            model.InitUpdate();
            // The old key comes from the stored values and the new one from the request's, so
            // changing either value moves the cache entry.
            await _distributedCache.RemoveAsync(CacheKey(current));
            await _distributedCache.SetStringAsync(CacheKey(model), JsonConvert.SerializeObject(model));

            _context.AmToken.Update(model);
            await _context.SaveChangesAsync();

            return AutoMapperUtils.AutoMap<AmToken, TokenModel>(model);
        }

        public async Task<TokenModel> DeleteAsync(Guid id)
        {
            var current = await _context.AmToken.FindAsync(id);
            if (current is null)
                throw new CoreExceptionModel($"{id} not found");

            _context.AmToken.Remove(current);
            await _context.SaveChangesAsync();
            // Runs after the save, so the cache entry is kept if the database delete throws.
            await _distributedCache.RemoveAsync(CacheKey(current));

            return AutoMapperUtils.AutoMap<AmToken, TokenModel>(current);
        }
        /// <summary>
        /// Deletes whichever listed ids exist; it throws only when none match, so for ids a and b
        /// where only a exists, a is deleted and one model is returned.
        /// </summary>
        public async Task<List<TokenModel>> DeleteRangeAsync(List<Guid> listId)
        {
            var listCurrent = await _context.AmToken.AsQueryable().Where(x => listId.Contains(x.Id)).ToListAsync();
            if (listCurrent.Count == 0)
                throw new CoreExceptionModel($"{ string.Join(",", listId)} not found");

            _context.AmToken.RemoveRange(listCurrent);
            await _context.SaveChangesAsync();
            foreach (var item in listCurrent)
                await _distributedCache.RemoveAsync(CacheKey(item));

            return AutoMapperUtils.AutoMap<AmToken, TokenModel>(listCurrent);
        }

        /// <summary>
        /// Writes defaults back into the query: page 1 and sort "+Id".
        /// </summary>
        public async Task<List<TokenModel>> GetListAsync(TokenQueryModel query)
        {
            var datas = _context.AmToken.Where(await BuildQueryAsync(query));

            IQueryable<AmToken> currentData;
            if (!query.CurrentPage.HasValue)
                query.CurrentPage = 1;
            if (query.Sort == null)
                query.Sort = "+Id";

            if (query.Sort != null)
            {
                // Sorting and slicing apply only with a page size; without one, the filtered rows
                // come back unsorted and uncut.
                if (query.PageSize.HasValue)
                {
                    currentData = datas.ApplySorting(query.Sort);
                    // Page 3 with size 10 skips 20 rows and takes 10.
                    currentData = currentData.Skip((query.CurrentPage.Value - 1) * query.PageSize.Value).Take(query.PageSize.Value);
                }
                else
                    currentData = datas;
            }
            else
                currentData = datas;


            // SelectMembers narrows the result to the named fields.
            if (!string.IsNullOrEmpty(query.Fields))
                currentData = currentData.SelectMembers(query.Fields);
            return AutoMapperUtils.AutoMap<AmToken, TokenModel>(currentData.ToList());
        }

        /// <summary>
        /// Returns one page with totals when a page size is given, otherwise all matching rows as a
        /// single page.
        /// </summary>
        public async Task<Pagination<TokenModel>> GetPageAsync(TokenQueryModel query)
        {
            var datas = _context.AmToken.Where(await BuildQueryAsync(query));

            if (!query.CurrentPage.HasValue)
                query.CurrentPage = 1;
            if (query.Sort == null)
                query.Sort = "+Id";

            if (query.Sort != null)
            {
                if (query.PageSize.HasValue)
                {
                    datas = datas.ApplySorting(query.Sort);
                    // Counted after filtering but before Skip and Take, so the total covers every
                    // matching row, not just this page.
                    int totals = await datas.CountAsync();
                    // Rounds up, so 25 rows at size 10 give 3 pages; NumberOfRecords below is the
                    // number on this page.
                    int totalPages = (int)Math.Ceiling((float)totals / query.PageSize.Value);

                    datas = datas.Skip((query.CurrentPage.Value - 1) * query.PageSize.Value).Take(query.PageSize.Value);

                    if (!string.IsNullOrEmpty(query.Fields))
                        datas = datas.SelectMembers(query.Fields);

                    var datasList = datas.ToList();
                    return new Pagination<TokenModel>
                    {
                        CurrentPage = query.CurrentPage.Value,
                        Content = AutoMapperUtils.AutoMap<AmToken, TokenModel>(datas.ToList()),
                        NumberOfRecords = datasList.Count(),
                        PageSize = query.PageSize.Value,
                        TotalPages = totalPages,
                        TotalRecords = totals
                    };
                }
            }

            // With no page size, everything is one page whose PageSize equals the total; the
            // Fields projection is not applied on this path.
            if (!query.PageSize.HasValue)
            {
                int totals = await datas.CountAsync();

                var currentData = await datas.ToListAsync();
                return new Pagination<TokenModel>()
                {
                    CurrentPage = 1,
                    Content = AutoMapperUtils.AutoMap<AmToken, TokenModel>(currentData),
                    NumberOfRecords = totals,
                    PageSize = totals,
                    TotalPages = 1,
                    TotalRecords = totals
                };
            }

            return null;
        }
        /// <summary>
        /// Builds the filter that list and page reads share; every condition given is ANDed.
        /// </summary>
        public async Task<System.Linq.Expressions.Expression<Func<AmToken, bool>>> BuildQueryAsync(TokenQueryModel query)
        {
            // Starting from true means a query with no filters matches every token.
            var predicate = LinqKit.PredicateBuilder.New<AmToken>(true);
            // LinqKit's ExpressionStarter.And changes the starter itself, so its return value need
            // not be kept.
            if (query.Id.HasValue)
                predicate.And(x => x.Id == query.Id.Value);

            if (query.ListId != null && query.ListId.Count() > 0)
                predicate.And(x => query.ListId.Contains(x.Id));

            // A case-insensitive substring match on Description or Name: "Api" matches a Name of
            // "Public API".
            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                string searchVal = query.FullTextSearch.ToLower();
                predicate.And(x => x.Description.ToLower().Contains(searchVal)
                      || x.Name.ToLower().Contains(searchVal)
                      );
            }

            await Task.Delay(0);
            return predicate;
        }

        /// <summary>
        /// Writes every stored token to the cache under its current key; entries whose keys no
        /// longer exist in the database stay in the cache.
        /// </summary>
        public async Task<List<AmToken>> SyncRegisterCollection()
        {
            var listToken = _context.AmToken.ToList();
            foreach (var item in listToken)
            {
                await _distributedCache.SetStringAsync(CacheKey(item), JsonConvert.SerializeObject(item));
            }

            return listToken;
        }

        /// <summary>
        /// For secret AB12CD34 the key is "TK_AB12CD34_" followed by the token string.
        /// </summary>
        private static string CacheKey(AmToken token) => "TK_" + token.SecretKey + "_" + token.Token;
    }
}
