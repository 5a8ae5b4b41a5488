/*
 * Plain settings objects: upstream and downstream header transform maps with the same names and
 * types as FileRoute's two, a scheme and parameter pair for an Authorization header, and title,
 * version, description and summary texts.
 */
using System.Collections.Generic;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class ApiAdvancedConfigModel
    {
        public Dictionary<string, string> UpstreamHeaderTransform { get; set; }

        public Dictionary<string, string> DownstreamHeaderTransform { get; set; }
    }

    /// <summary>
    /// The Authorization header sent to the service behind an API.
    /// </summary>
    public class ApiServiceAuthorizationModel
    {
        public string Scheme { get; set; }

        public string Parameter { get; set; }
    }

    public class DocumentConfigModel
    {
        public string Title { get; set; }

        public string Version { get; set; }

        public string Description { get; set; }
    }

    public class ApiDocumentConfigModel
    {
        public string Summary { get; set; }

        public string Description { get; set; }
    }
}
