/*
 * Runs the LGSP handler against an in-process LgspStub that serves token, lookup and registration
 * endpoints and records each registration request it receives. IAsyncLifetime starts the stub
 * before each test and disposes it afterwards. StartHost points each LGSPConfig URI at the stub's
 * bound address and passes a chosen client secret. The stub is launched with ClientId "backend"
 * and ClientSecret "right", so a host given another secret gets no token; the lookups shown then
 * return null, and registration leaves the application at DRAFT.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Xunit;
using GALREVAN.APIGateway.Admin.BussinessLogic;
using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Admin.Infrastructure.Context.AM;
using GALREVAN.APIGateway.Exceptions;
using Stubs.Lgsp;

namespace GALREVAN.APIGateway.Admin.Tests
{
    public sealed class LgspTests : IAsyncLifetime
    {
        private readonly LgspStub _lgsp = new LgspStub();
        /// <summary>
        /// Assigned in InitializeAsync; xUnit creates a new class instance for each test, so each
        /// test gets its own stub and its own empty Registrations.
        /// </summary>
        private WebApplication _lgspApp;

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS choose a free port; StartHost reads the bound address back from
            // Urls.
            _lgspApp = _lgsp.Build(new[] { "--urls", "http://127.0.0.1:0", "--ClientId=backend", "--ClientSecret=right" });
            await _lgspApp.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await _lgspApp.DisposeAsync();
        }

        private TestHost StartHost(string clientSecret = "right")
        {
            var url = _lgspApp.Urls.First();
            return new TestHost("--LGSPConfig:ClientId=backend", "--LGSPConfig:ClientSecret=" + clientSecret,
                $"--LGSPConfig:GetTokenUri={url}/token", $"--LGSPConfig:GetTinhUri={url}/tinh", $"--LGSPConfig:GetHuyenUri={url}/huyen/",
                $"--LGSPConfig:GetNhomDuLieuUri={url}/nhomdulieu/", $"--LGSPConfig:GetMauDichVuUri={url}/maudichvu/",
                $"--LGSPConfig:DangKyCungCapDichVuUri={url}/dangkycungcapdichvu");
        }

        private static Task<ApiModel> CreateApiAsync(TestHost host, Guid applicationId, string path)
        {
            // Registration copies values from this metadata into the request sent to the stub; for
            // example NhomDuLieuId 1 arrives as nhomdulieu_id 1, and MaTinh "01" arrives as
            // ma_tinh "01".
            var metadata = new ThuocTinhLGSP { NhomDuLieuId = 1, MaMauDichVu = 11, MaTinh = "01", MaHuyen = "001", MauDichVu = new GetMauDichVuResponse { body_json = "{}" } };
            // The path is used as the API name as well.
            return host.CreateApiAsync(applicationId, path, path, "GET", x => x.MetadataContent = JsonConvert.SerializeObject(metadata));
        }

        [Fact]
        public async Task ProvincesDistrictsDataGroupsAndTemplates()
        {
            using var host = StartHost();
            var handler = host.Get<ILGSPHandler>();

            Assert.Equal(3, (await handler.GetTinh()).Count);
            Assert.Equal(new[] { "001", "002" }, (await handler.GetHuyen("01")).Select(x => x.mahuyen));
            // A code the stub does not know yields null rather than an empty list.
            Assert.Null(await handler.GetHuyen("48"));
            Assert.Equal(new[] { "DANCU", "HOTICH" }, (await handler.GetNhomDuLieuByLinhVuc(1)).Select(x => x.ma));
            Assert.Equal(new int?[] { 11, 12 }, (await handler.GetMauDichVuByNhomDuLieu(1)).Select(x => x.id));
        }

        [Fact]
        public async Task RegisterByApplicationAndByApis()
        {
            using var host = StartHost();
            var shop = await host.CreateApplicationAsync("Shop", "/shop");
            var items = await CreateApiAsync(host, shop.Id, "/items");
            await CreateApiAsync(host, shop.Id, "/orders");
            var blog = await host.CreateApplicationAsync("Blog", "/blog");
            var posts = await CreateApiAsync(host, blog.Id, "/posts");
            await CreateApiAsync(host, blog.Id, "/drafts");

            // An unknown application id throws, and no request reaches the stub, as the single
            // recorded registration below confirms.
            await Assert.ThrowsAsync<CoreExceptionModel>(() => host.Get<ILGSPHandler>().DangKyCungCapDichVuTheoUngDung(new DangKyCungCapDichVuRequest { ApplicationId = Guid.NewGuid() }));
            // Registering by application sends one request listing that application's APIs and
            // marks the application and each of its APIs REGISTERED.
            var byApplication = await host.Get<ILGSPHandler>().DangKyCungCapDichVuTheoUngDung(new DangKyCungCapDichVuRequest { ApplicationId = shop.Id, Name = "Shop services" });
            Assert.Equal(ApplicationState.REGISTERED, byApplication.State);
            var context = host.Get<APIMngDbContext>();
            Assert.Equal(ApplicationState.REGISTERED, (await context.AmApplication.FindAsync(shop.Id)).TRANGTHAIDANGKY);
            Assert.All(await context.AmApi.Where(x => x.ApplicationId == shop.Id).ToListAsync(), x => Assert.Equal(ApplicationState.REGISTERED, x.TRANGTHAIDANGKY));

            // Only the one successful call reached the stub, and its service_list holds both Shop
            // APIs.
            var services = Assert.Single(_lgsp.Registrations).GetProperty("service_list").EnumerateArray().ToList();
            Assert.Equal(2, services.Count);
            var service = services.Single(x => x.GetProperty("seq_code").GetString() == items.SEQCODE);
            // origin_endpoint is the host's configured gateway address followed by the application
            // BasePath and the API path.
            Assert.Equal(("http://127.0.0.1:5200/shop/items", 1, "01"), (service.GetProperty("origin_endpoint").GetString(), service.GetProperty("nhomdulieu_id").GetInt32(), service.GetProperty("ma_tinh").GetString()));

            // Registering by API list affects only the listed APIs, so Posts becomes REGISTERED
            // while Drafts in the same application stays DRAFT.
            var byApis = await host.Get<ILGSPHandler>().DangKyCungCapDichVuTheoDichVu(new List<Guid> { posts.Id });
            Assert.Equal(ApplicationState.REGISTERED, byApis.State);
            var blogApis = await host.Get<APIMngDbContext>().AmApi.Where(x => x.ApplicationId == blog.Id).ToDictionaryAsync(x => x.Id, x => x.TRANGTHAIDANGKY);
            // Each of the two Blog APIs matches its expected state, so the count is 2.
            Assert.Equal(2, blogApis.Count(x => x.Value == (x.Key == posts.Id ? ApplicationState.REGISTERED : ApplicationState.DRAFT)));
        }

        [Fact]
        public async Task WrongSecretGetsNoTokenAndRegistersNothing()
        {
            using var host = StartHost("wrong");
            var app = await host.CreateApplicationAsync("Shop", "/shop");
            await CreateApiAsync(host, app.Id, "/items");
            var handler = host.Get<ILGSPHandler>();

            // With a wrong secret the token call yields an empty string instead of throwing.
            Assert.Equal("", await handler.GetToken());
            Assert.Null(await handler.GetTinh());
            Assert.Null(await handler.GetNhomDuLieuByLinhVuc(1));
            // Registration without a token returns DRAFT, stores no state change, and sends
            // nothing to the stub.
            Assert.Equal(ApplicationState.DRAFT, (await handler.DangKyCungCapDichVuTheoUngDung(new DangKyCungCapDichVuRequest { ApplicationId = app.Id })).State);
            Assert.Equal(ApplicationState.DRAFT, (await host.Get<APIMngDbContext>().AmApplication.FindAsync(app.Id)).TRANGTHAIDANGKY);
            Assert.Empty(_lgsp.Registrations);
        }
    }
}
