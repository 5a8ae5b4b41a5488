/*
 * Request shapes for applications: create and update take the same five fields, with Name and
 * BasePath marked [Required], so DataAnnotations validation fails when either is null or empty.
 */
using GALREVAN.Framework.Common;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class ApplicationCreateModel
    {
        [Required]
        public string Name { get; set; }

        public string Description { get; set; }

        [Required]
        public string BasePath { get; set; }

        public string Region { get; set; }

        public string Type { get; set; }
    }

    public class ApplicationUpdateModel
    {
        [Required]
        public string Name { get; set; }

        public string Description { get; set; }

        [Required]
        public string BasePath { get; set; }

        public string Region { get; set; }

        public string Type { get; set; }
    }

    /// <summary>
    /// Adds no members, so a query takes exactly PaginationRequest's ids, search text, paging and
    /// Sort/Fields strings.
    /// </summary>
    public class ApplicationQueryModel : PaginationRequest
    {
    }
}
