/*
 * Row of the AmApi table: name and route fields, a group of Service fields, the owning
 * application's id, an optional policy id, aggregation fields and free-text configuration columns,
 * plus BaseEntity's timestamps.
 */
using System;
using GALREVAN.Framework.Common;

namespace GALREVAN.APIGateway.Admin.Infrastructure.Context.AM
{
    public class AmApi : BaseEntity
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string SEQCODE { get; set; }
        public string Description { get; set; }
        public string Path { get; set; }
        public string HTTPMethod { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// Non-nullable, so every row names an application; no navigation property exists, so EF
        /// Core adds no foreign key and the link holds by value only.
        /// </summary>
        public Guid ApplicationId { get; set; }
        /// <summary>
        /// Null means no policy is attached.
        /// </summary>
        public Guid? PolicyId { get; set; }
        public bool IsAggregate { get; set; }
        public string AggregateFromIds { get; set; }
        public string Aggregator { get; set; }
        public string ServicePath { get; set; }
        public string ServiceHTTPMethod { get; set; }
        public string ServiceScheme { get; set; }
        public string ServiceHostAndPorts { get; set; }
        public string ServiceAuthorization { get; set; }
        public string MetadataContent { get; set; }
        public string ApiAdvancedConfig { get; set; }
        public string ApiDocumentConfig { get; set; }
        public string TRANGTHAIDANGKY { get; set; }
    }
}
