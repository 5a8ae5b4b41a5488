/*
 * A subscriber query that adds optional application and API id filters to the inherited paging
 * request.
 */
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Responses;
using System;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class SubscriberQueryModel : PaginationRequest
    {
        public Guid? ApplicationId { get; set; }

        public Guid? ApiId { get; set; }
    }
}
