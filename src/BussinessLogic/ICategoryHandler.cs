/*
 * Declares the async contract for categories: create, update, lookup, listing, paging, deletion, a
 * tree query and linking applications to a category, with every member returning a Task.
 */
namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using GALREVAN.Framework.Common.Responses;

    public interface ICategoryHandler
    {
        Task<CategoryModel> CreateAsync(CategoryCreateModel request);

        Task<CategoryModel> UpdateAsync(Guid id, CategoryUpdateModel request);

        Task<CategoryModel> FindAsync(Guid id);

        Task<List<CategoryModel>> GetListAsync(CategoryQueryModel query);

        Task<Pagination<CategoryModel>> GetPageAsync(CategoryQueryModel query);

        Task<CategoryModel> DeleteAsync(Guid id);

        Task<List<CategoryModel>> DeleteRangeAsync(List<Guid> listId);

        /// <summary>
        /// Takes the same CategoryQueryModel as GetListAsync and GetPageAsync and also returns a
        /// List of CategoryModel.
        /// </summary>
        Task<List<CategoryModel>> GetTreeAsync(CategoryQueryModel query);

        /// <summary>
        /// Reports the outcome only as a bool, with no model returned.
        /// </summary>
        Task<bool> RegisterApplicationAsync(Guid id, List<Guid> applicationIds);
    }
}
