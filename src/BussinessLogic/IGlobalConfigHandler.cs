/*
 * Declares reading and writing of AmGlobalConfig: GetAsync takes no argument, and SetAsync takes
 * and returns that type.
 */
namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    using System.Threading.Tasks;
    using GALREVAN.APIGateway.Admin.Infrastructure;

    public interface IGlobalConfigHandler
    {
        Task<AmGlobalConfig> GetAsync();

        Task<AmGlobalConfig> SetAsync(AmGlobalConfig request);
    }
}
