/*
 * Response codes; ServiceUnknowError is CoreExceptionModel's default.
 */
namespace GALREVAN.Framework.Common.Responses
{
    public enum Code
    {
        NotExisted,
        NotFound,
        ServiceUnknowError
    }
}
