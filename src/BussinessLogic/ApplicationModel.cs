/*
 * Extends the application entity with two string properties that System.Text.Json skips and two
 * typed model properties that it serializes.
 */
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using System;
using System.Text.Json.Serialization;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    /// <summary>
    /// ApplicationModel defines the model of an application.
    /// </summary>
    public class AGApplicationModel : AmApplication
    {
        /// <summary>
        /// JsonIgnore applies both ways, so JSON input never fills this property and JSON output
        /// never carries it.
        /// </summary>
        [JsonIgnore]
        public String ApiAdvancedConfig { get; set; }
        
        [JsonIgnore]
        public String DocumentConfig { get; set; }

        public ApiAdvancedConfigModel ApiAdvancedConfigModel { get; set; }

        public DocumentConfigModel DocumentConfigModel { get; set; }
    }
}
