/*
 * The token query adds nothing to PaginationRequest; BuildQueryAsync reads its id, id list and
 * search text, and the list and page reads use its paging fields.
 */
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Responses;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class TokenQueryModel : PaginationRequest
    {
    }
}
