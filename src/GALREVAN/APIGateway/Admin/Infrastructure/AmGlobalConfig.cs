/*
 * Row of gateway-wide settings whose two fields share their names with FileGlobalConfiguration's.
 */
using System;

namespace GALREVAN.APIGateway.Admin.Infrastructure
{
    public class AmGlobalConfig
    {
        public Guid Id { get; set; }

        public string BaseUrl { get; set; }

        public string RequestIdKey { get; set; }
    }
}
