/*
 * Holds the editable fields of an API entry and matches the creation model field for field. The
 * entry's own id is not part of it. DataAnnotations validation rejects it when Name, Path or
 * HTTPMethod is null, empty or whitespace.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class ApiUpdateModel
    {
        [Required]
        public string Name { get; set; }

        public string SEQCODE { get; set; }

        public string Description { get; set; }

        [Required]
        public string Path { get; set; }

        [Required]
        public string HTTPMethod { get; set; }

        /// <summary>
        /// Not required, so an omitted value stays 0.
        /// </summary>
        public int Priority { get; set; }

        [Required]
        public Guid ApplicationId { get; set; }

        /// <summary>
        /// Null leaves the API without a policy.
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
    }
}
