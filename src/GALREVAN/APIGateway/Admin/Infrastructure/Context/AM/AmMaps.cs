/*
 * Three link rows, each keyed by its own Id: a subscriber to an API or to an application, both
 * also naming a token, and a category to an application; all ids are non-nullable.
 */
using System;
using GALREVAN.Framework.Common;

namespace GALREVAN.APIGateway.Admin.Infrastructure.Context.AM
{
    public class AmSubscriberMapApi : BaseEntity
    {
        public Guid Id { get; set; }
        public Guid ApiId { get; set; }
        public Guid SubscriberId { get; set; }
        public Guid TokenId { get; set; }
    }

    public class AmSubscriberMapApplication : BaseEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid SubscriberId { get; set; }
        public Guid TokenId { get; set; }
    }

    public class AmCategoryMapApplication : BaseEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid CategoryId { get; set; }
    }
}
