/*
 * The contract for managing API definitions: creating and updating them, reading and updating
 * their advanced and document configuration separately, finding one by id, listing or paging them
 * by query, and deleting one or several. Paged reads return a Pagination wrapper, and
 * GetPageExtendAsync pages the ExtendApiModel shape rather than the base model.
 */
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GALREVAN.Framework.Common.Responses;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public interface IApiHandler
    {
        Task<ApiModel> CreateAsync(ApiCreateModel request);

        Task<ApiModel> UpdateAsync(Guid id, ApiUpdateModel request);

        Task<ApiAdvancedConfigModel> UpdateAdvancedConfigAsync(Guid id, ApiAdvancedConfigModel request);

        Task<ApiDocumentConfigModel> UpdateDocumentConfigAsync(Guid id, ApiDocumentConfigModel request);

        /// <summary>
        /// isDetail defaults to true, so a caller asks for the lighter result only by passing
        /// false.
        /// </summary>
        Task<ApiModel> FindAsync(Guid id, bool isDetail = true);

        Task<ApiAdvancedConfigModel> FindAdvancedConfigAsync(Guid id);

        Task<ApiDocumentConfigModel> FindDocumentConfigAsync(Guid id);

        /// <summary>
        /// GetListAsync returns a plain list, while GetPageAsync wraps results with paging totals.
        /// </summary>
        Task<List<BaseApiModel>> GetListAsync(ApiQueryModel query);
        Task<Pagination<BaseApiModel>> GetPageAsync(ApiQueryModel query);

        Task<Pagination<ExtendApiModel>> GetPageExtendAsync(ApiQueryModel query);

        Task<BaseApiModel> DeleteAsync(Guid id);
        /// <summary>
        /// Takes a list of ids and returns a list of the deleted models.
        /// </summary>
        Task<List<BaseApiModel>> DeleteRangeAsync(List<Guid> listId);
    }
}
