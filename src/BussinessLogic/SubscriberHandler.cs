/*
 * Manages subscriber records and their links to applications and APIs through one Entity Framework
 * context. Reads resolve the subscriber by id or filter it with the predicate that BuildQueryAsync
 * builds, then sort, page and project it. The register methods create a token when the request has
 * no token id, and every link row they add points to that token. Deletions and every register or
 * unregister call end with SyncRegisterCollection, which hands the context and the distributed
 * cache to a helper; create, update and GenerateSubscriberAsync do not call it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class SubscriberHandler : ISubscriberHandler
    {
        /// <summary>
        /// Shared by all methods; each method stages its adds, updates and removes here and commits
        /// them with one SaveChangesAsync, so a token and the links that use it are saved together.
        /// </summary>
        private readonly APIMngDbContext _context;
        /// <summary>
        /// Used only to pass on to the sync helper.
        /// </summary>
        private readonly IDistributedCache _distributedCache;

        public SubscriberHandler(APIMngDbContext context, IDistributedCache distributedCache)
        {
            _context = context;
            _distributedCache = distributedCache;
        }

        public async Task<SubscriberModel> GenerateSubscriberAsync(Guid id)
        {
            var response = await _context.AmSubscriber.FindAsync(id);
            if (response is null)
            {
                throw new CoreExceptionModel($"{id} not found", GALREVAN.Framework.Common.Responses.Code.NotFound);
            }
            // Detaching and then calling Update reattaches the row with every property marked
            // modified, so the save writes the whole row as it stands after InitUpdate.
            _context.Entry(response).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
            response.InitUpdate();
            _context.AmSubscriber.Update(response);
            await _context.SaveChangesAsync();
            // The mapped result reflects the row after the save succeeded; a missing id never
            // reaches here because it throws NotFound above.
            return response.AutoMap<AmSubscriber, SubscriberModel>();
        }

        public async Task<SubscriberModel> FindAsync(Guid id)
        {
            var response = await _context.AmSubscriber.FindAsync(id);
            if (response is null)
            {
                throw new CoreExceptionModel($"{id} not found", GALREVAN.Framework.Common.Responses.Code.NotFound);
            }
            return response.AutoMap<AmSubscriber, SubscriberModel>();
        }

        public async Task<SubscriberModel> CreateAsync(SubscriberCreateModel request)
        {
            // No duplicate check is made, and no sync runs after a create.
            var model = request.AutoMap<SubscriberCreateModel, AmSubscriber>();
            model.InitCreate();
            _context.AmSubscriber.Add(model);
            await _context.SaveChangesAsync();
            return model.AutoMap<AmSubscriber, SubscriberModel>();
        }

        public async Task<SubscriberModel> UpdateAsync(Guid id, SubscriberModel request)
        {
            var response = await _context.AmSubscriber.FindAsync(id);
            if (response is null)
            {
                throw new CoreExceptionModel($"{id} not found", GALREVAN.Framework.Common.Responses.Code.NotFound);
            }
            // The found row must be detached first, because Update on a second instance with the
            // same key would fail while the first is still tracked.
            _context.Entry(response).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
            // Update marks every column modified, so each column is written from the mapped
            // request rather than merged with the stored row.
            var model = request.AutoMap<SubscriberModel, AmSubscriber>();
            // The route id wins over any Id carried in the request body.
            model.Id = id;
            model.InitUpdate();
            _context.AmSubscriber.Update(model);
            await _context.SaveChangesAsync();
            return model.AutoMap<AmSubscriber, SubscriberModel>();
        }

        public async Task<SubscriberModel> DeleteAsync(Guid id)
        {
            var response = await _context.AmSubscriber.FindAsync(id);
            if (response is null)
            {
                throw new CoreExceptionModel($"{id} not found", GALREVAN.Framework.Common.Responses.Code.NotFound);
            }
            _context.AmSubscriber.Remove(response);
            await _context.SaveChangesAsync();
            // The sync runs only after the delete has been saved; if the save throws, it is
            // skipped.
            await SyncRegisterCollection();
            return response.AutoMap<AmSubscriber, SubscriberModel>();
        }

        public async Task<List<SubscriberModel>> DeleteRangeAsync(List<Guid> listId)
        {
            // Only ids that exist are loaded; unknown ids are ignored, and NotFound is thrown only
            // when none match. With ids {A, B} where only A exists, A is deleted and a one-item
            // list is returned.
            var response = await _context.AmSubscriber
                .AsQueryable()
                .Where(x => listId.Contains(x.Id))
                .ToListAsync();
            if (response.Count == 0)
            {
                throw new CoreExceptionModel($"{string.Join(",", listId)} not found", GALREVAN.Framework.Common.Responses.Code.NotFound);
            }
            _context.AmSubscriber.RemoveRange(response);
            await _context.SaveChangesAsync();
            await SyncRegisterCollection();
            return response.AutoMap<AmSubscriber, SubscriberModel>();
        }

        public async Task<List<SubscriberModel>> GetListAsync(SubscriberQueryModel query)
        {
            // The filter is only composed here; the database is not queried until ToList.
            var datas = _context.AmSubscriber.Where(await BuildQueryAsync(query));
            // These defaults are written back onto the caller's query object.
            query.CurrentPage ??= 1;
            query.Sort ??= "+Id";
            if (query.Sort != null)
            {
                // Since Sort is defaulted just above, sorting and paging hinge on PageSize alone;
                // without it the filtered rows come back unsorted and unpaged. With CurrentPage 3
                // and PageSize 20 this skips 40 rows and takes 20.
                if (query.PageSize != null)
                {
                    datas = datas.ApplySorting(query.Sort);
                    datas = datas.Skip((query.CurrentPage.Value - 1) * query.PageSize.Value).Take(query.PageSize.Value);
                }
            }
            if (!string.IsNullOrEmpty(query.Fields))
            {
                // Field projection applies whether or not the rows were paged.
                datas = datas.SelectMembers(query.Fields);
            }
            return datas.ToList().AutoMap<AmSubscriber, SubscriberModel>();
        }

        public async Task<Framework.Common.Responses.Pagination<SubscriberModel>> GetPageAsync(SubscriberQueryModel query)
        {
            var datas = _context.AmSubscriber.Where(await BuildQueryAsync(query));
            query.CurrentPage ??= 1;
            query.Sort ??= "+Id";
            if (query.Sort != null)
            {
                if (query.PageSize != null)
                {
                    datas = datas.ApplySorting(query.Sort);
                    // Counted after filtering but before Skip and Take, so the total covers every
                    // matching row, not just the page.
                    var totals = await datas.CountAsync();
                    // The float division makes a partial page count as a full one: 45 rows at size
                    // 20 gives 2.25, rounded up to 3 pages.
                    var totalPage = (int)Math.Ceiling((float)totals / query.PageSize.Value);
                    datas = datas.Skip((query.CurrentPage.Value - 1) * query.PageSize.Value).Take(query.PageSize.Value);
                    if (!string.IsNullOrEmpty(query.Fields))
                    {
                        datas = datas.SelectMembers(query.Fields);
                    }
                    // NumberOfRecords is the size of this page only, for example 5 on the third
                    // page of 45 rows at size 20, while TotalRecords stays 45.
                    var list = datas.ToList();
                    return new Framework.Common.Responses.Pagination<SubscriberModel>
                    {
                        CurrentPage = query.CurrentPage.Value,
                        Content = datas.ToList().AutoMap<AmSubscriber, SubscriberModel>(),
                        NumberOfRecords = list.Count(),
                        PageSize = query.PageSize.Value,
                        TotalPages = totalPage,
                        TotalRecords = totals,
                    };
                }
            }
            // Without a page size, all filtered rows are returned as a single page whose size
            // equals the total, and Fields is not applied in this branch.
            if (query.PageSize is null)
            {
                var totals = await datas.CountAsync();
                var lists = await datas.ToListAsync();
                return new Framework.Common.Responses.Pagination<SubscriberModel>
                {
                    CurrentPage = 1,
                    Content = lists.AutoMap<AmSubscriber, SubscriberModel>(),
                    NumberOfRecords = totals,
                    PageSize = totals,
                    TotalPages = 1,
                    TotalRecords = totals,
                };
            }
            return null;
        }

        public async Task<System.Linq.Expressions.Expression<Func<AmSubscriber, bool>>> BuildQueryAsync(SubscriberQueryModel query)
        {
            // Starts from an always-true default, so with no filter every row matches; each filter
            // below is ANDed into the same builder in place, which is why the result of And is not
            // reassigned.
            var predicate = LinqKit.PredicateBuilder.New<AmSubscriber>(true);
            if (query.Id.HasValue)
            {
                predicate.And(x => x.Id == query.Id.Value);
            }
            if (query.ListId != null && query.ListId.Count() > 0)
            {
                predicate.And(x => query.ListId.Contains(x.Id));
            }
            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                var search = query.FullTextSearch.ToLower();
                // A case-insensitive substring match on any of the three columns; the term is
                // lowered once, so "Ab" becomes "ab" and matches "LAB".
                predicate.And(x => x.Name.ToLower().Contains(search) || x.Email.ToLower().Contains(search) || x.Description.ToLower().Contains(search));
            }
            await Task.Delay(0);
            if (query.ApplicationId.HasValue)
            {
                // Subscriber ids for the application are fetched first in their own query and then
                // used as an in-list in the predicate.
                var listId = await _context.AmSubscriberMapApplication.Where(x => x.ApplicationId == query.ApplicationId.Value).Select(x => x.SubscriberId).ToArrayAsync();
                if (listId.Count() > 0)
                {
                    predicate.And(x => listId.Contains(x.Id));
                }
                else
                {
                    // When no subscriber is linked, the predicate is forced false so the result is
                    // empty instead of the filter being dropped.
                    predicate.And(x => false);
                }
            }
            if (query.ApiId.HasValue)
            {
                // Works like the application filter; when both are given, a subscriber must be
                // linked to both.
                var listId = await _context.AmSubscriberMapApi.Where(x => x.ApiId == query.ApiId.Value).Select(x => x.SubscriberId).ToArrayAsync();
                if (listId.Count() > 0)
                {
                    predicate.And(x => listId.Contains(x.Id));
                }
                else
                {
                    predicate.And(x => false);
                }
            }

            return predicate;
        }

        public async Task<bool> RegisterGroupAsync(Guid id, RegisterGroup request)
        {
            // Each criterion is optional; with none set, every application is a candidate.
            var listApp = _context.AmApplication.AsQueryable();
            if (!string.IsNullOrEmpty(request.Region))
            {
                listApp = listApp.Where(x => x.Region == request.Region);
            }
            if (!string.IsNullOrEmpty(request.Type))
            {
                listApp = listApp.Where(x => x.Type == request.Type);
            }
            if (request.CategoryId != null)
            {
                // Joining on the category map keeps only applications mapped to that category, and
                // an application appears once per matching map row.
                listApp = listApp
                    .Join(_context.AmCategoryMapApplication, x => x.Id, y => y.ApplicationId, (x, y) => new { App = x, Map = y })
                    .Where(x => x.Map.CategoryId == request.CategoryId)
                    .Select(x => x.App);
            }
            foreach (var app in listApp.ToList())
            {
                // Already-linked applications are skipped, so repeating the call adds no duplicate
                // links.
                var exist = _context.AmSubscriberMapApplication.AsQueryable().Where(x => x.ApplicationId == app.Id && x.SubscriberId == id).FirstOrDefault();
                if (exist == null)
                {
                    // The token is created at most once per call: after the first creation TokenId
                    // is set on the request, so later applications reuse it. Three unlinked
                    // applications and no TokenId give one token and three links; if all are
                    // already linked, no token is made.
                    if (request.TokenId is null)
                    {
                        //create new token
                        var tokenModel = request.TokenModel.AutoMap<TokenCreateModel, AmToken>();
                        request.TokenId = Guid.NewGuid();
                        tokenModel.Id = request.TokenId.Value;
                        tokenModel.IssuedDate = DateTime.Now;
                        tokenModel = Helper.CreateToken(tokenModel);
                        tokenModel.InitCreate();
                        _context.AmToken.Add(tokenModel);
                    }
                    _context.AmSubscriberMapApplication.Add(new AmSubscriberMapApplication
                    {
                        Id = Guid.NewGuid(),
                        ApplicationId = app.Id,
                        SubscriberId = id,
                        TokenId = request.TokenId.Value,
                    }.InitCreate());
                }
            }
            // One save commits the token and all new links together; the sync runs even when
            // nothing was added.
            await _context.SaveChangesAsync();
            await SyncRegisterCollection();
            return true;
        }

        public async Task<bool> RegisterApplicationAsync(Guid id, RegisterApplication request)
        {
            // An existing link leaves everything unchanged: no token is created, and the request's
            // TokenId is not applied to it.
            var exist = _context.AmSubscriberMapApplication.AsQueryable().Where(x => x.ApplicationId == request.ApplicationId && x.SubscriberId == id).FirstOrDefault();
            if (exist == null)
            {
                if (request.TokenId is null)
                {
                    //create new token
                    var tokenModel = request.TokenModel.AutoMap<TokenCreateModel, AmToken>();
                    request.TokenId = Guid.NewGuid();
                    tokenModel.Id = request.TokenId.Value;
                    tokenModel.IssuedDate = DateTime.Now;
                    tokenModel = Helper.CreateToken(tokenModel);
                    tokenModel.InitCreate();
                    _context.AmToken.Add(tokenModel);
                }
                _context.AmSubscriberMapApplication.Add(new AmSubscriberMapApplication
                {
                    Id = Guid.NewGuid(),
                    ApplicationId = request.ApplicationId,
                    SubscriberId = id,
                    TokenId = request.TokenId.Value,
                }.InitCreate());
                await _context.SaveChangesAsync();
            }

            // Runs whether or not a link was added.
            await SyncRegisterCollection();
            return true;
        }

        public async Task<List<BaseApplicationModel>> GetRegisteredApplicationAsync(Guid id)
        {
            // The join yields one application per link row, so the list is empty when the
            // subscriber has no links.
            var response = await _context.AmApplication.Join(_context.AmSubscriberMapApplication.Where(sma => sma.SubscriberId == id), a => a.Id, sma => sma.ApplicationId, (a, sma) => a).ToListAsync();
            return response.AutoMap<AmApplication, BaseApplicationModel>();
        }

        public async Task<bool> UnRegisterApplicationAsync(Guid id, Guid applicationId)
        {
            // A missing link is not an error; the result is true either way.
            var exist = _context.AmSubscriberMapApplication.AsQueryable().Where(x => x.ApplicationId == applicationId && x.SubscriberId == id).FirstOrDefault();
            if (exist != null)
            {
                _context.AmSubscriberMapApplication.Remove(exist);
                await _context.SaveChangesAsync();
            }
            // The sync runs even when nothing was removed.
            await SyncRegisterCollection();
            return true;
        }

        public async Task<bool> RegisterApiAsync(Guid id, RegisterApi request)
        {
            // Same flow as RegisterApplicationAsync, but against API links.
            var exist = _context.AmSubscriberMapApi.AsQueryable().Where(x => x.ApiId == request.ApiId && x.SubscriberId == id).FirstOrDefault();
            if (exist == null)
            {
                if (request.TokenId is null)
                {
                    //create new token
                    var tokenModel = request.TokenModel.AutoMap<TokenCreateModel, AmToken>();
                    request.TokenId = Guid.NewGuid();
                    tokenModel.Id = request.TokenId.Value;
                    tokenModel.IssuedDate = DateTime.Now;
                    tokenModel = Helper.CreateToken(tokenModel);
                    tokenModel.InitCreate();
                    _context.AmToken.Add(tokenModel);
                }
                _context.AmSubscriberMapApi.Add(new AmSubscriberMapApi
                {
                    Id = Guid.NewGuid(),
                    ApiId = request.ApiId,
                    SubscriberId = id,
                    TokenId = request.TokenId.Value,
                }.InitCreate());
                await _context.SaveChangesAsync();
            }
            await SyncRegisterCollection();
            return true;
        }

        public async Task<List<BaseApiModel>> GetRegisteredApiAsync(Guid id)
        {
            // Returns one API per API link of the subscriber.
            var response = await _context.AmApi.Join(_context.AmSubscriberMapApi.Where(sma => sma.SubscriberId == id), a => a.Id, sma => sma.ApiId, (a, sma) => a).ToListAsync();
            return response.AutoMap<AmApi, BaseApiModel>();
        }

        public async Task<bool> UnRegisterApiAsync(Guid id, Guid apiId)
        {
            // Removing a link that is not there is silently accepted.
            var exist = _context.AmSubscriberMapApi.AsQueryable().Where(x => x.ApiId == apiId && x.SubscriberId == id).FirstOrDefault();
            if (exist != null)
            {
                _context.AmSubscriberMapApi.Remove(exist);
                await _context.SaveChangesAsync();
            }
            await SyncRegisterCollection();
            return true;
        }

        public async Task<RegisterApiCustom> RegisterCustomAsync(RegisterApiCustom request)
        {
            // The response echoes the request but lists only the sequence codes that match an API.
            var ret = new RegisterApiCustom
            {
                appname = request.appname,
                domains = request.domains,
                seq_codes = new List<string>(),
                allowAll = request.allowAll,
            };
            // The subscriber is matched by name, not id, so the app name acts as its key here.
            var CheckExistSubscriber = await _context.AmSubscriber.Where(x => x.Name == request.appname).FirstOrDefaultAsync();
            Guid subscriberId = Guid.NewGuid();
            // A new subscriber gets a fixed placeholder email along with the requested hosts and
            // AllowAll flag.
            if (CheckExistSubscriber == null) //Not exist create new
            {
                var newItem = new AmSubscriber
                {
                    Id = subscriberId,
                    AllowedHost = request.domains,
                    Name = request.appname,
                    Email = "dummy@email.com",
                    AllowAll = request.allowAll,
                };
                newItem.InitCreate();
                _context.AmSubscriber.Add(newItem);
            }
            else //Edit subscriber
            {
                subscriberId = CheckExistSubscriber.Id;
                // The existing row is detached and copied to a new instance, so Update can attach
                // the copy without a key clash; only AllowAll and AllowedHost are changed.
                _context.Entry(CheckExistSubscriber).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                var item = CheckExistSubscriber.AutoMap<AmSubscriber, AmSubscriber>();
                item.AllowAll = request.allowAll;
                item.AllowedHost = request.domains;
                item.InitUpdate();
                _context.AmSubscriber.Update(item);
            }
            List<AmSubscriberMapApi> listAddSub = new List<AmSubscriberMapApi>();
            List<Guid> listAddApiId = new List<Guid>();
            //Generate token
            AmToken CheckExistToken = await _context.AmToken.Where(x => x.Name == "DefaultToken").FirstOrDefaultAsync();
            Guid tokenId = Guid.NewGuid();
            if (CheckExistToken == null)
            {
                var newItem = new AmToken
                {
                    Name = "DefaultToken",
                    Duration = 432000,
                };
                newItem.Id = tokenId;
                newItem.IssuedDate = DateTime.Now;
                newItem = Helper.CreateToken(newItem);
                newItem.InitCreate();
                _context.AmToken.Add(newItem);
            }
            else
            {
                tokenId = CheckExistToken.Id;
            }
            // Codes that match no API are skipped and left out of the returned list.
            foreach (var seq_code in request.seq_codes)
            {
                var CheckExistApi = _context.AmApi.AsQueryable().Where(x => x.SEQCODE == seq_code).FirstOrDefault();
                if (CheckExistApi != null)
                {
                    ret.seq_codes.Add(seq_code);
                }
                if (CheckExistApi != null)
                {
                    // The API id is taken from the text before the first underscore of the code;
                    // if that text is not a GUID, the constructor throws a FormatException and
                    // nothing is saved.
                    var apiId = new Guid(seq_code.Split("_")[0]);
                    listAddApiId.Add(apiId);
                    listAddSub.Add(new AmSubscriberMapApi
                    {
                        Id = Guid.NewGuid(),
                        ApiId = apiId,
                        SubscriberId = subscriberId,
                        TokenId = tokenId,
                    }.InitCreate());
                }
            }
            // Links for the same subscriber and APIs are removed before the new ones are added, so
            // re-registering replaces those links; links to APIs not in this request are kept.
            _context.AmSubscriberMapApi.RemoveRange(_context.AmSubscriberMapApi.AsQueryable().Where(x => x.SubscriberId == subscriberId && listAddApiId.Contains(x.ApiId)));
            _context.AmSubscriberMapApi.AddRange(listAddSub);
            // The subscriber, any new token and all link changes are committed in one save before
            // the sync.
            await _context.SaveChangesAsync();
            await SyncRegisterCollection();
            return ret;
        }

        /// <summary>
        /// Public, and returns the helper's result; the other methods await it but discard the
        /// list.
        /// </summary>
        public async Task<List<RegisterApiCustom>> SyncRegisterCollection()
        {
            return await Helper.SyncApiSubscriberCustom(_context, _distributedCache);
        }
    }
}
