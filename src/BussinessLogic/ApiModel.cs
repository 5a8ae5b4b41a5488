/*
 * Extends the AmApi entity with typed configuration objects, and uses JsonIgnore so that
 * System.Text.Json output leaves out the raw configuration strings and the Policy property.
 */
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using System.Text.Json.Serialization;


namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class ApiModel : AmApi
    {
        [JsonIgnore()]
        public string ApiAdvancedConfig { get; set; }

        [JsonIgnore()]
        public string ApiDocumentConfig { get; set; }

        [JsonIgnore()]
        public AmPolicy Policy { get; set; }

        /// <summary>
        /// This property appears in JSON, while Policy is ignored.
        /// </summary>
        public AmPolicy PolicyModel { get; set; }

        public ApiAdvancedConfigModel ApiAdvancedConfigModel { get; set; }

        public ApiDocumentConfigModel ApiDocumentConfigModel { get; set; }

        public ThuocTinhLGSP ThuocTinhLGSPModel { get; set; }

        public ApiServiceAuthorizationModel ApiServiceAuthorizationModel { get; set; }
    }
}
