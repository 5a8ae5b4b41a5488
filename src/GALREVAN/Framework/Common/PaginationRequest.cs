using System;
using System.Collections.Generic;

namespace GALREVAN.Framework.Common
{
    public class PaginationRequest
    {
        public Guid? Id { get; set; }

        public List<Guid> ListId { get; set; }

        public string FullTextSearch { get; set; }

        public int? CurrentPage { get; set; }

        public int? PageSize { get; set; }

        /// <summary>
        /// Comma-separated property names, each led by + (ascending) or - (descending), e.g. "+Name,-Id".
        /// </summary>
        public string Sort { get; set; }

        /// <summary>
        /// Comma-separated property names to fill in the result.
        /// </summary>
        public string Fields { get; set; }
    }
}
