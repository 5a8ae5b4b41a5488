// Plain stand-in for the Ocelot API gateway that receives the configuration the back end deploys:
// POST /administration/configuration keeps a body that reads as a FileConfiguration (200, else 400),
// GET /administration/configuration returns what it keeps. It routes no traffic.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Ocelot.Configuration.File;

namespace Stubs.Gateway
{
    public class GatewayStub
    {
        public FileConfiguration Configuration { get; private set; } = new FileConfiguration();

        public static void Main(string[] args)
        {
            new GatewayStub().Build(args).Run();
        }

        public WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            app.MapGet("/administration/configuration", () => Results.Json(Configuration));
            app.MapPost("/administration/configuration", async (HttpRequest request) =>
            {
                try
                {
                    var configuration = await JsonSerializer.DeserializeAsync<FileConfiguration>(request.Body);
                    if (configuration?.Routes == null)
                    {
                        return Results.BadRequest("not a FileConfiguration");
                    }
                    Configuration = configuration;
                    return Results.Ok();
                }
                catch (JsonException ex)
                {
                    return Results.BadRequest(ex.Message);
                }
            });

            return app;
        }
    }
}
