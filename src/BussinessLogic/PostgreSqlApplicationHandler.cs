/*
 * Adds a PostgreSQL form of ExecuteSqlCustom to ApplicationHandler and hands the constructor's
 * four services to the base class unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Npgsql;
using GALREVAN.APIGateway.Admin.BackgroundWoker;
using GALREVAN.APIGateway.Admin.Infrastructure;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class PostgreSqlApplicationHandler : ApplicationHandler
    {
        public PostgreSqlApplicationHandler(APIMngDbContext context, IDistributedCache distributedCache, IBackgroundTaskQueue taskQueue, IConfiguration configuration)
            : base(context, distributedCache, taskQueue, configuration)
        {
        }

        public override void ExecuteSqlCustom(string command, APIMngDbContext context, Dictionary<string, object> parameters = null)
        {
            // A null dictionary gives an empty array, and each entry becomes an NpgsqlParameter
            // named by its key, which the command must use, such as @id.
            var sqlParameters = (parameters ?? new Dictionary<string, object>()).Select(x => new NpgsqlParameter(x.Key, x.Value)).ToArray();
            // It runs on the context passed in, not necessarily the one given to the constructor,
            // and discards the affected-row count that ExecuteSqlRaw returns.
            context.Database.ExecuteSqlRaw(command, sqlParameters);
        }
    }
}
