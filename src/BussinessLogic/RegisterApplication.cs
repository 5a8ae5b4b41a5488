/*
 * A request body with a required application id, an optional token id and optional fields for a
 * new token.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class RegisterApplication
    {
        [Required]
        public Guid ApplicationId { get; set; }

        public Guid? TokenId { get; set; }

        public TokenCreateModel TokenModel { get; set; }
    }
}
