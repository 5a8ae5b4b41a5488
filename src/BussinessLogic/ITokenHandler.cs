/*
 * Declares async create, read, list, page and delete operations for tokens, plus
 * GenerateTokenAsync for an existing id.
 */
namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using GALREVAN.Framework.Common.Responses;

    public interface ITokenHandler
    {
        Task<TokenModel> CreateAsync(TokenCreateModel request);

        /// <summary>
        /// Takes the full TokenModel for the update, alongside the id.
        /// </summary>
        Task<TokenModel> UpdateAsync(Guid id, TokenModel request);

        Task<TokenModel> FindAsync(Guid id);

        Task<List<TokenModel>> GetListAsync(TokenQueryModel query);

        Task<Pagination<TokenModel>> GetPageAsync(TokenQueryModel query);

        Task<TokenModel> DeleteAsync(Guid id);

        Task<List<TokenModel>> DeleteRangeAsync(List<Guid> listId);

        /// <summary>
        /// Takes only the id and returns a TokenModel, the same type the other calls return.
        /// </summary>
        Task<TokenModel> GenerateTokenAsync(Guid id);
    }
}
