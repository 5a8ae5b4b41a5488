/*
 * Row of the AmApplication table: the seven columns BaseApplicationModel mirrors, plus two string
 * columns for advanced and document configuration and BaseEntity's timestamps.
 */
using System;
using GALREVAN.Framework.Common;

namespace GALREVAN.APIGateway.Admin.Infrastructure.Context.AM
{
    public class AmApplication : BaseEntity
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string BasePath { get; set; }
        public string Region { get; set; }
        public string Type { get; set; }
        public string TRANGTHAIDANGKY { get; set; }
        public string ApiAdvancedConfig { get; set; }
        public string DocumentConfig { get; set; }
    }
}
