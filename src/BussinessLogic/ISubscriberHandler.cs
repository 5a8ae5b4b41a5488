/*
 * Declares async management of subscribers: the usual create, read, list, page and delete calls,
 * plus linking a subscriber to applications, APIs and groups. Application and API links each come
 * as register, list and unregister calls, while groups have only a register call.
 */
namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using GALREVAN.Framework.Common.Responses;

    public interface ISubscriberHandler
    {
        Task<SubscriberModel> CreateAsync(SubscriberCreateModel request);

        Task<SubscriberModel> UpdateAsync(Guid id, SubscriberModel request);

        Task<SubscriberModel> FindAsync(Guid id);

        Task<List<SubscriberModel>> GetListAsync(SubscriberQueryModel query);

        Task<Pagination<SubscriberModel>> GetPageAsync(SubscriberQueryModel query);

        Task<SubscriberModel> DeleteAsync(Guid id);

        Task<List<SubscriberModel>> DeleteRangeAsync(List<Guid> listId);

        Task<bool> RegisterApplicationAsync(Guid id, RegisterApplication request);

        Task<List<BaseApplicationModel>> GetRegisteredApplicationAsync(Guid id);

        /// <summary>
        /// Takes a single applicationId, unlike RegisterApplicationAsync, which takes a
        /// RegisterApplication request.
        /// </summary>
        Task<bool> UnRegisterApplicationAsync(Guid id, Guid applicationId);

        Task<bool> RegisterApiAsync(Guid id, RegisterApi request);

        Task<List<BaseApiModel>> GetRegisteredApiAsync(Guid id);

        Task<bool> UnRegisterApiAsync(Guid id, Guid apiId);

        /// <summary>
        /// Takes no subscriber id, unlike the other register calls, and returns a
        /// RegisterApiCustom.
        /// </summary>
        Task<RegisterApiCustom> RegisterCustomAsync(RegisterApiCustom request);

        /// <summary>
        /// Takes no arguments and returns a list of RegisterApiCustom entries.
        /// </summary>
        Task<List<RegisterApiCustom>> SyncRegisterCollection();

        Task<bool> RegisterGroupAsync(Guid id, RegisterGroup request);
    }
}
