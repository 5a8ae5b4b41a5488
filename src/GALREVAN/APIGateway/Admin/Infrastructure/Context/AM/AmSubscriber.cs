/*
 * Subscriber row: name, email and description, an AllowedHost string and an AllowAll flag.
 */
using System;
using GALREVAN.Framework.Common;

namespace GALREVAN.APIGateway.Admin.Infrastructure.Context.AM
{
    public class AmSubscriber : BaseEntity
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Description { get; set; }
        public string AllowedHost { get; set; }
        public bool AllowAll { get; set; }
    }
}
