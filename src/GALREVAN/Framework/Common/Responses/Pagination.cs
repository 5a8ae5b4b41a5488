/*
 * One page of results: the items in Content with the page number, page size and totals of records
 * and pages.
 */
using System.Collections.Generic;

namespace GALREVAN.Framework.Common.Responses
{
    public class Pagination<T>
    {
        public int CurrentPage { get; set; }

        public List<T> Content { get; set; }

        public int NumberOfRecords { get; set; }

        public int PageSize { get; set; }

        public int TotalPages { get; set; }

        public int TotalRecords { get; set; }
    }
}
