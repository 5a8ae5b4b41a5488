/*
 * A request body selecting by region and type, with an optional token id, optional category id and
 * optional fields for creating a token.
 */
using GALREVAN.APIGateway.Admin.BussinessLogic;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using System;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class RegisterGroup
    {
        public string Region { get; set; }

        public string Type { get; set; }

        public Guid? TokenId { get; set; }

        public Guid? CategoryId { get; set; }

        public TokenCreateModel TokenModel { get; set; }
    }
}
