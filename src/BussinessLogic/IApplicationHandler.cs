/*
 * The contract for managing applications: create, update, find, list, page and delete them, and
 * read or update their advanced and document configuration. It also covers deployment: building an
 * Ocelot FileConfiguration, applying it either by default or to a given gateway URI, and reading
 * the progress of an apply as a string. Applications can be exported as OpenAPI or Swagger text,
 * and ExecuteSqlCustom runs a command on a supplied context with optional named parameters.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using GALREVAN.Framework.Common;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;
using GALREVAN.Framework.Common.Responses;
using Microsoft.EntityFrameworkCore;
using System.Net.Http;
using Ocelot.Configuration.File;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public interface IApplicationHandler
    {
        Task<AGApplicationModel> CreateAsync(ApplicationCreateModel request);

        Task<AGApplicationModel> UpdateAsync(Guid id, ApplicationUpdateModel request);

        Task<AGApplicationModel> UpdateAdvancedConfigAsync(Guid id, ApiAdvancedConfigModel request);

        Task<AGApplicationModel> UpdateDocumentConfigAsync(Guid id, DocumentConfigModel request);

        Task<AGApplicationModel> FindAsync(Guid id, bool isDetail = true);

        Task<ApiAdvancedConfigModel> FindAdvancedConfigAsync(Guid id);

        Task<DocumentConfigModel> FindDocumentConfigAsync(Guid id);

        Task<List<BaseApplicationModel>> GetListAsync(ApplicationQueryModel query);
        Task<Pagination<BaseApplicationModel>> GetPageAsync(ApplicationQueryModel query);

        Task<BaseApplicationModel> DeleteAsync(Guid id);
        Task<List<BaseApplicationModel>> DeleteRangeAsync(List<Guid> listId);

        Task<bool> DeployAsync(Guid id);
        /// <summary>
        /// DeployConfigAsync produces the gateway FileConfiguration, which the ApplyConfigAsync
        /// overloads take as input.
        /// </summary>
        Task<FileConfiguration> DeployConfigAsync();
        Task<bool> ApplyConfigAsync(FileConfiguration finalConfig);
        /// <summary>
        /// The overload with gatewayUri names a target gateway; the other takes only the
        /// configuration.
        /// </summary>
        Task<bool> ApplyConfigAsync(FileConfiguration finalConfig, string gatewayUri);

        Task<string> GetApplyConfigProcessAsync();
        Task<string> ExportOpenApiAsync(Guid id);
        Task<string> ExportSwaggerAsync(Guid id);
        /// <summary>
        /// Takes the context as a parameter, so the caller chooses which context and transaction
        /// the command runs on; parameters defaults to null.
        /// </summary>
        void ExecuteSqlCustom(string command, APIMngDbContext context, Dictionary<string, object> parameters = null);
    }
}
