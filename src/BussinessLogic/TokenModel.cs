/*
 * The token types used by the handler: TokenModel is AmToken with nothing added, and
 * TokenCreateModel holds a new token's name, description and lifetime.
 */
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class TokenModel : AmToken
    {

    }
    public class TokenCreateModel
    {
        [System.ComponentModel.DataAnnotations.Required]
        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Duration is in seconds, since CreateToken adds it to a Unix-seconds time; the default
        /// 432000 is five days.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        public int Duration { get; set; } = 432000;
    }
}
