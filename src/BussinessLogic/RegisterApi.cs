/*
 * A request body binding a required API id to an optional existing token id and optional fields
 * for creating a new token.
 */
using GALREVAN.APIGateway.Admin.BussinessLogic;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using System;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    /// <summary>
    /// Validation rejects the request when ApiId is absent.
    /// </summary>
    public class RegisterApi
    {
        [Required]
        public Guid ApiId { get; set; }

        public Guid? TokenId { get; set; }

        public TokenCreateModel TokenModel { get; set; }
    }
}
