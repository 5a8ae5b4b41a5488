/*
 * Category row that can point to a parent through ParentId, which is null when it has none, and
 * that also stores Order, Level, IdPath and Path.
 */
using System;
using GALREVAN.Framework.Common;

namespace GALREVAN.APIGateway.Admin.Infrastructure.Context.AM
{
    public class AmCategory : BaseEntity
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Order { get; set; }
        public Guid? ParentId { get; set; }
        public string IdPath { get; set; }
        public string Path { get; set; }
        public int Level { get; set; }
    }
}
