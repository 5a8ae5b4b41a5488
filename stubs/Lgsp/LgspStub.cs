// Small working replacement of the LGSP platform's HTTP API (the government service platform is not
// reachable here), written from LGSPHandler's calls: a token for Basic client credentials, the lists of
// provinces, districts, data groups and service templates from lgsp-data.json, and the register call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs.Lgsp
{
    public class LgspStub
    {
        private readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();

        public ConcurrentQueue<JsonElement> Registrations { get; } = new ConcurrentQueue<JsonElement>();

        public static void Main(string[] args)
        {
            new LgspStub().Build(args).Run();
        }

        public WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var basic = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(app.Configuration["ClientId"] + ":" + app.Configuration["ClientSecret"]));
            var data = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "lgsp-data.json"))).RootElement;

            app.MapPost("/token", (HttpRequest request) =>
            {
                if (request.Headers.Authorization != basic)
                {
                    return Results.Unauthorized();
                }
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                // Tokens are kept in memory and never expire in this stub, though the reply gives
                // expires_in 3600; an OAuth 2.0 server stops accepting a token once that lifetime
                // has passed.
                _tokens[token] = true;
                return Results.Json(new { access_token = token, scope = "lgsp", token_type = "Bearer", expires_in = 3600 });
            });
            app.MapGet("/tinh", (HttpRequest request) => List(request, data, "tinh", null, null));
            app.MapGet("/huyen/{matinh}", (HttpRequest request, string matinh) => List(request, data, "huyen", "matinh", matinh));
            app.MapGet("/nhomdulieu/{linhvuc}", (HttpRequest request, string linhvuc) => List(request, data, "nhomdulieu", "linhvuc_id", linhvuc));
            app.MapGet("/maudichvu/{nhomdulieu}", (HttpRequest request, string nhomdulieu) => List(request, data, "maudichvu", "nhomdulieu_id", nhomdulieu));
            app.MapPost("/dangkycungcapdichvu", async (HttpRequest request) =>
            {
                if (!Authorized(request))
                {
                    return Results.Unauthorized();
                }
                try
                {
                    var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
                    if (body.TryGetProperty("application_name", out var name) && !string.IsNullOrEmpty(name.GetString())
                        && body.TryGetProperty("service_list", out var services) && services.ValueKind == JsonValueKind.Array && services.GetArrayLength() > 0)
                    {
                        Registrations.Enqueue(body.Clone());
                        return Results.Ok(new { status = "ok" });
                    }
                }
                catch (JsonException)
                {
                }
                return Results.BadRequest();
            });

            return app;
        }

        private bool Authorized(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && _tokens.ContainsKey(header.Substring("Bearer ".Length));
        }

        private IResult List(HttpRequest request, JsonElement data, string list, string key, string value)
        {
            if (!Authorized(request))
            {
                return Results.Unauthorized();
            }
            IEnumerable<JsonElement> entries = data.GetProperty(list).EnumerateArray();
            if (key != null)
            {
                entries = entries.Where(x => x.GetProperty(key).ToString() == value);
            }
            return Results.Json(entries.ToList());
        }
    }
}
