/*
 * Input for creating a subscriber; validation requires Name and Email, while Description and
 * AllowedHost are optional.
 */
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class SubscriberCreateModel
    {
        [Required]
        public string Name { get; set; }

        [Required]
        public string Email { get; set; }

        public string Description { get; set; }

        public string AllowedHost { get; set; }
    }
}
