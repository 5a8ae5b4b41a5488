/*
 * The two application state strings, DRAFT and REGISTERED, as constants.
 */
namespace GALREVAN.APIGateway.Admin.Infrastructure.Context.AM
{
    public static class ApplicationState
    {
        public const string DRAFT = "DRAFT";
        public const string REGISTERED = "REGISTERED";
    }
}
