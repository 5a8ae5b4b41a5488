/*
 * Builds the generic host with its content root in the application's own folder and runs
 * RegisterAPIGatewayServiceComponents, then RegisterAPIGatewayServiceUsePostgreSqlComponents, with
 * the configuration. It then makes sure the database exists and runs until shutdown.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Business;

namespace GALREVAN.APIGateway.Admin
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var host = CreateHostBuilder(args).Build();
            using (var scope = host.Services.CreateScope())
            {
                // EnsureCreated builds the schema only when the database is missing; it leaves an
                // existing one as it is and applies no migrations. The scope ends before Run, so
                // this context is disposed first.
                scope.ServiceProvider.GetRequiredService<APIMngDbContext>().Database.EnsureCreated();
            }
            host.Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureServices((context, services) => services
                    .RegisterAPIGatewayServiceComponents(context.Configuration)
                    .RegisterAPIGatewayServiceUsePostgreSqlComponents(context.Configuration));
    }
}
