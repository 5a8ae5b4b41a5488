/*
 * Defines the request shapes for creating, updating and querying categories. Create and update
 * carry the same fields, with Name required and a null ParentId placing the category under root.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class CategoryCreateModel
    {
        [Required]
        public string Name { get; set; }
        public string Description { get; set; }
        public int Order { get; set; }
        public Guid? ParentId { get; set; }
    }

    public class CategoryUpdateModel
    {
        [Required]
        public string Name { get; set; }
        public string Description { get; set; }
        public int Order { get; set; }
        public Guid? ParentId { get; set; }
    }

    /// <summary>
    /// Adds no members; the filter, sort, paging and field options come from PaginationRequest.
    /// </summary>
    public class CategoryQueryModel : GALREVAN.Framework.Common.PaginationRequest
    { 
    }
}
