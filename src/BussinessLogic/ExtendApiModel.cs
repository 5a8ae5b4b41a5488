/*
 * Adds an application name and base path to the fields inherited from BaseApiModel.
 */
namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class ExtendApiModel : BaseApiModel
    {
        public string ApplicationName { get; set; }

        public string BasePath { get; set; }
    }
}
