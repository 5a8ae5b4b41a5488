/*
 * Wires the gateway's services into dependency injection through three extension methods on
 * IServiceCollection. Two database methods, one for SQL Server and one for PostgreSQL, each
 * register a connection opener, an application handler and a scoped APIMngDbContext. Both read the
 * connection string from the "APIMngDBSettings" section. The third method registers the shared
 * pieces: a cache, the bound settings object, the transient handlers and a queued background
 * worker.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.APIGateway.Admin.BackgroundWoker;
using GALREVAN.APIGateway.Admin.BussinessLogic;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Provider.BaseDbProvider;
using System.Net.Http;

namespace GALREVAN.APIGateway.Business
{
    public static class ServiceCollectionExtensions 
    {
        public static IServiceCollection RegisterAPIGatewayServiceUseMSSqlComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddTransient<IDBConnectionOpener, Ocelot.Provider.SqlServer.SqlServerConnectionOpener>();
            services.AddTransient<IApplicationHandler, MSSqlApplicationHandler>();
            // If the section is absent, Get returns null, and the options lambda below fails when
            // the context is first resolved.
            var ocelotConfigDbConfiguration = configuration.GetSection("APIMngDBSettings").Get<OcelotConfigDbConfiguration>();

            // Both the context and its options are scoped, so each request scope gets its own
            // context.
            services.AddDbContext<APIMngDbContext>(opt => {
                opt.UseSqlServer(ocelotConfigDbConfiguration.ConnectionString);
            }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

            return services;
        }
        public static IServiceCollection RegisterAPIGatewayServiceUsePostgreSqlComponents(this IServiceCollection services, IConfiguration configuration)
        {
            // This is a process-wide AppContext switch that Npgsql reads, which is why it is set
            // here, before the context is configured.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            services.AddTransient<IDBConnectionOpener, Ocelot.Provider.Postgre.PostgresConnectionOpener>();
            services.AddTransient<IApplicationHandler, PostgreSqlApplicationHandler>();
            var ocelotConfigDbConfiguration = configuration.GetSection("APIMngDBSettings").Get<OcelotConfigDbConfiguration>();

            services.AddDbContext<APIMngDbContext>(opt =>
            {
                opt.UseNpgsql(ocelotConfigDbConfiguration.ConnectionString);

            }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

            return services;
        }
        public static IServiceCollection RegisterAPIGatewayServiceComponents(this IServiceCollection services, IConfiguration configuration)
        {
            // The in-memory IDistributedCache lives in this process only and is not shared between
            // gateway instances.
            services.AddDistributedMemoryCache();
            var ocelotConfigDbConfiguration = configuration.GetSection("APIMngDBSettings").Get<OcelotConfigDbConfiguration>();
            // This registers the one bound instance, so every consumer injecting
            // OcelotConfigDbConfiguration gets the same object.
            services.AddSingleton(typeof(OcelotConfigDbConfiguration), ocelotConfigDbConfiguration);

            services.AddTransient<IApiHandler, ApiHandler>();
            services.AddTransient<ILGSPHandler, LGSPHandler>();
            services.AddTransient<ISubscriberHandler, SubscriberHandler>();
            services.AddTransient<ITokenHandler, TokenHandler>();
            services.AddTransient<IPolicyHandler, PolicyHandler>();
            services.AddTransient<IGlobalConfigHandler, GlobalConfigHandler>();
            services.AddTransient<ICategoryHandler, CategoryHandler>();

            services.AddHostedService<QueuedHostedService>();
            // The queue is a singleton so that producers and the hosted worker share one queue;
            // lazy resolution makes its position after the hosted service harmless.
            services.AddSingleton<IBackgroundTaskQueue, BackgroundTaskQueue>();

            return services;
        }
    }
}
