/*
 * Extends the category entity for API output with nested children for the tree view and keeps the
 * parent reference out of JSON.
 */
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class CategoryModel : AmCategory
    {
        public List<CategoryModel> Childs { get; set; }

        [JsonIgnore]
        public AmCategory Parent { get; set; }
    }
}
