/*
 * Token row: name, description, integer Duration, an issue time with offset, a secret key and the
 * token string.
 */
using System;
using GALREVAN.Framework.Common;

namespace GALREVAN.APIGateway.Admin.Infrastructure.Context.AM
{
    public class AmToken : BaseEntity
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Duration { get; set; }
        public DateTimeOffset IssuedDate { get; set; }
        public string SecretKey { get; set; }
        public string Token { get; set; }
    }
}
