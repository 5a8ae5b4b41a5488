/*
 * Adds API filter criteria to the paging fields inherited from PaginationRequest.
 */
using GALREVAN.Framework.Common;
using System;
using System.Collections.Generic;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class ApiQueryModel : PaginationRequest
    {
        public Guid? ApplicationId { get; set; }

        /// <summary>
        /// Lets one query name several methods, alongside the single HTTPMethod field.
        /// </summary>
        public List<string> ListHTTPMethod { get; set; }

        public string HTTPMethod { get; set; }

        public string Path { get; set; }

        public Guid? SubscriberId { get; set; }
    }
}
