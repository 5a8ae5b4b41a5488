/*
 * Declares async create, read, list, page and delete operations for policies, with both delete
 * calls returning PolicyModel values.
 */
namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using GALREVAN.Framework.Common.Responses;

    public interface IPolicyHandler
    {
        Task<PolicyModel> CreateAsync(PolicyCreateModel request);

        /// <summary>
        /// Takes the full PolicyModel rather than a separate update model, alongside the id.
        /// </summary>
        Task<PolicyModel> UpdateAsync(Guid id, PolicyModel request);

        Task<PolicyModel> FindAsync(Guid id);

        Task<List<PolicyModel>> GetListAsync(PolicyQueryModel query);

        /// <summary>
        /// Returns a Pagination wrapper instead of a plain list.
        /// </summary>
        Task<Pagination<PolicyModel>> GetPageAsync(PolicyQueryModel query);

        Task<PolicyModel> DeleteAsync(Guid id);

        Task<List<PolicyModel>> DeleteRangeAsync(List<Guid> listId);
    }
}
