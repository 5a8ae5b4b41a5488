/*
 * Adds a SQL Server form of ExecuteSqlCustom to ApplicationHandler and hands the constructor's
 * four services to the base class unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using GALREVAN.APIGateway.Admin.BackgroundWoker;
using GALREVAN.APIGateway.Admin.Infrastructure;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class MSSqlApplicationHandler : ApplicationHandler
    {
        public MSSqlApplicationHandler(APIMngDbContext context, IDistributedCache distributedCache, IBackgroundTaskQueue taskQueue, IConfiguration configuration)
            : base(context, distributedCache, taskQueue, configuration)
        {
        }

        public override void ExecuteSqlCustom(string command, APIMngDbContext context, Dictionary<string, object> parameters = null)
        {
            // A null dictionary gives an empty array, and each entry becomes a SqlParameter named
            // by its key, so {"@id", id} serves a command containing "WHERE Id = @id".
            var sqlParameters = (parameters ?? new Dictionary<string, object>()).Select(x => new SqlParameter(x.Key, x.Value)).ToArray();
            // The parameters go to the server as DbParameters rather than being formatted into the
            // text; the affected-row count that ExecuteSqlRaw returns is discarded.
            context.Database.ExecuteSqlRaw(command, sqlParameters);
        }
    }
}
