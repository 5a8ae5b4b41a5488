/*
 * Builds the application's own host but points its connection string at a uniquely named database.
 * The schema is created on construction and dropped on Dispose. Get opens a scope per call and
 * keeps every scope, so resolved services stay usable until the host is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using GALREVAN.APIGateway.Admin.BussinessLogic;
using GALREVAN.APIGateway.Admin.Infrastructure;

namespace GALREVAN.APIGateway.Admin.Tests
{
    /// <summary>
    /// The host that Program builds, on a database of its own; each Get is resolved in a new scope, as a request would be.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        private readonly List<IServiceScope> _scopes = new List<IServiceScope>();

        public TestHost(params string[] args)
        {
            // The "N" format gives 32 hex digits without hyphens, so every TestHost gets its own
            // database and tests share no data.
            var database = "apigateway_test_" + Guid.NewGuid().ToString("N");
            Host = Program.CreateHostBuilder(args)
                .ConfigureAppConfiguration((context, config) =>
                {
                    // Builds the sources added so far to read the base connection string, then
                    // swaps only the database name. The in-memory entry is added last, so it
                    // overrides the original key.
                    var connection = new NpgsqlConnectionStringBuilder(config.Build()["APIMngDBSettings:ConnectionString"]) { Database = database };
                    config.AddInMemoryCollection(new Dictionary<string, string> { ["APIMngDBSettings:ConnectionString"] = connection.ToString() });
                })
                .Build();
            Get<APIMngDbContext>().Database.EnsureCreated();
        }

        public IHost Host { get; }

        public T Get<T>()
        {
            // Scopes are not disposed here, so a returned DbContext or handler keeps working after
            // Get returns.
            var scope = Host.Services.CreateScope();
            _scopes.Add(scope);
            return scope.ServiceProvider.GetRequiredService<T>();
        }

        public async Task<AGApplicationModel> CreateApplicationAsync(string name, string basePath, string region = null, string type = null)
        {
            return await Get<IApplicationHandler>().CreateAsync(new ApplicationCreateModel { Name = name, BasePath = basePath, Region = region, Type = type, Description = name + " description" });
        }

        public async Task<ApiModel> CreateApiAsync(Guid applicationId, string name, string path, string method = "GET", Action<ApiCreateModel> setup = null)
        {
            var request = new ApiCreateModel { Name = name, Path = path, HTTPMethod = method, ApplicationId = applicationId, Description = name + " description" };
            // Lets a caller adjust the request before it is sent.
            setup?.Invoke(request);
            return await Get<IApiHandler>().CreateAsync(request);
        }

        public void Dispose()
        {
            // The database is dropped first, while the host is still alive, then scopes, then the
            // host itself.
            Get<APIMngDbContext>().Database.EnsureDeleted();
            _scopes.ForEach(scope => scope.Dispose());
            Host.Dispose();
        }
    }
}
