/*
 * Connects the gateway admin to a remote LGSP service. The constructor reads endpoints and
 * credentials from the "LGSPConfig" section, then fetches a bearer token that every later call
 * sends. Each lookup (provinces, districts, data groups, service templates) issues one blocking
 * GET and deserializes the JSON into the small response classes at the end of the file. The two
 * registration methods read API records and their stored JSON metadata, build one
 * PostDangKyCungCapDichVu payload and POST it. Only on HTTP 200 do they mark the records
 * REGISTERED and save.
 */
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;

using LinqKit;

using RestSharp;

using GALREVAN.APIGateway.Admin.Infrastructure;
using GALREVAN.APIGateway.Exceptions;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    public class LGSPHandler : ILGSPHandler
    {

        /// <summary>
        /// Holds the access token from the last successful GetToken call. It stays null when the
        /// token request fails, and every other request then sends "Bearer " with nothing after it.
        /// </summary>
        private string _token;
        private readonly string _appName;
        private readonly string _gatewayHost;
        private readonly string _getTokenUri;
        private readonly string _getTinhUri;
        private readonly string _getHuyenUri;
        private readonly string _getNhomDuLieuUri;
        private readonly string _getMauDichVuUri;
        private readonly string _dangKyCungCapDichVuUri;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly IConfiguration _configuration;
        private readonly APIMngDbContext _context;
        /// <summary>
        /// Each field is read once from configuration. A missing key leaves its field null, which
        /// only surfaces when the matching request is built.
        /// </summary>
        public LGSPHandler(
            IConfiguration configuration,
            APIMngDbContext context)
        {
            _context = context;
            _configuration = configuration;
            _appName = _configuration["LGSPConfig:AppName"];
            _getTokenUri = _configuration["LGSPConfig:GetTokenUri"];
            _getTinhUri = _configuration["LGSPConfig:GetTinhUri"];
            _getHuyenUri = _configuration["LGSPConfig:GetHuyenUri"];
            _getNhomDuLieuUri = _configuration["LGSPConfig:GetNhomDuLieuUri"];
            _getMauDichVuUri = _configuration["LGSPConfig:GetMauDichVuUri"];
            _dangKyCungCapDichVuUri = _configuration["LGSPConfig:DangKyCungCapDichVuUri"];
            _gatewayHost = _configuration["Gateway:Host"];
            _clientId = _configuration["LGSPConfig:ClientId"];
            _clientSecret = _configuration["LGSPConfig:ClientSecret"];
            // The returned task is not awaited. Because client.Execute blocks and _token is
            // assigned before the method's first await, the token is already set on success when
            // the constructor finishes, so each new handler instance fetches its own token.
            GetToken();
        }

        /// <summary>
        /// Sends the client credentials as HTTP Basic auth: "clientId:clientSecret" is
        /// ASCII-encoded, then Base64-encoded, so id "a" and secret "b" give the header "Basic
        /// YTpi". It caches and returns the token, or returns "" when the status is not 200 or the
        /// JSON body is the literal null.
        /// </summary>
        public async Task<string> GetToken()
        {
            var client = new RestClient(_getTokenUri);
            // A timeout of -1 removes the client-side time limit, so a stalled endpoint blocks the
            // calling thread.
            client.Timeout = -1;
            var byteDataResult = System.Text.Encoding.ASCII.GetBytes(_clientId + ":" + _clientSecret);
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddHeader("Authorization", "Basic " + System.Convert.ToBase64String(byteDataResult));
            request.AlwaysMultipartFormData = true;
            IRestResponse response = client.Execute(request);
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                GetTokenLGSPResponse tokenRes = System.Text.Json.JsonSerializer.Deserialize<GetTokenLGSPResponse>(response.Content);
                if (tokenRes != null)
                {
                    _token = tokenRes.access_token;
                    // Task.Run only wraps a value that is already known, because the network call
                    // above has already completed synchronously.
                    return await Task.Run(() =>
                    {
                        return tokenRes.access_token;
                    });
                }
            }
            return "";
        }

        /// <summary>
        /// Needs _token to be set. Returns the province list, or null when the status is not 200 or
        /// the list is empty, so callers must check for null rather than for an empty list. The
        /// three lookups below follow the same pattern.
        /// </summary>
        public async Task<System.Collections.Generic.List<GetTinhHuyenResponse>> GetTinh()
        {
            var client = new RestClient(_getTinhUri);
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + _token);
            request.AlwaysMultipartFormData = true;

            var responseClient = client.Execute(request);
            if (responseClient.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var dataResult = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<GetTinhHuyenResponse>>(responseClient.Content);
                if (dataResult != null && dataResult.Count > 0)
                {
                    return await Task.Run(() =>
                    {
                        return dataResult;
                    });
                }
            }
            return null;
        }

        public async Task<System.Collections.Generic.List<GetTinhHuyenResponse>> GetHuyen(string matinh)
        {
            // The code is appended to the configured URI with no separator or escaping, so the
            // configured value must already end where the code belongs. For example, a base ending
            // in "/" plus "01" gives ".../01".
            var client = new RestClient(_getHuyenUri + matinh);
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + _token);
            request.AlwaysMultipartFormData = true;

            var responseClient = client.Execute(request);
            if (responseClient.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var dataResult = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<GetTinhHuyenResponse>>(responseClient.Content);
                if (dataResult != null && dataResult.Count > 0)
                {
                    return await Task.Run(() =>
                    {
                        return dataResult;
                    });
                }
            }
            return null;
        }

        public async Task<System.Collections.Generic.List<GetNhomDuLieuResponse>> GetNhomDuLieuByLinhVuc(int linhVucId)
        {
            // The id is appended as its decimal text, so linhVucId 12 yields the configured URI
            // followed by "12".
            var client = new RestClient(_getNhomDuLieuUri + linhVucId.ToString());
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + _token);
            request.AlwaysMultipartFormData = true;

            var responseClient = client.Execute(request);
            if (responseClient.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var dataResult = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<GetNhomDuLieuResponse>>(responseClient.Content);
                if (dataResult != null && dataResult.Count > 0)
                {
                    return await Task.Run(() =>
                    {
                        return dataResult;
                    });
                }
            }
            return null;
        }

        public async Task<System.Collections.Generic.List<GetMauDichVuResponse>> GetMauDichVuByNhomDuLieu(int nhomdulieu_id)
        {
            // The same URI rule applies here: the id of one data group is appended to the
            // configured URI.
            var client = new RestClient(_getMauDichVuUri + nhomdulieu_id.ToString());
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + _token);
            request.AlwaysMultipartFormData = true;
            var responseClient = client.Execute(request);
            if (responseClient.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var dataResult = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<GetMauDichVuResponse>>(responseClient.Content);
                if (dataResult != null && dataResult.Count > 0)
                {
                    return await Task.Run(() =>
                    {
                        return dataResult;
                    });
                }
            }
            return null;
        }

        /// <summary>
        /// Registers every API of one application in a single request. On success it marks both the
        /// application and all of its APIs REGISTERED.
        /// </summary>
        public async Task<DangKyCungCapDichVuResponse> DangKyCungCapDichVuTheoUngDung(DangKyCungCapDichVuRequest model)
        {
            // ApplicationId must be set, because .Value on a null Guid? throws
            // InvalidOperationException before any database access.
            var appId = model.ApplicationId.Value;
            var getAppById = await _context.AmApplication.FindAsync(appId);
            if (getAppById == null)
                throw new CoreExceptionModel($"{appId} not found", Code.NotExisted);
            var dangKyDichVuModel = new PostDangKyCungCapDichVu()
            {
                application_name = _appName,
                name = model.Name
            };
            var listDichVu = new System.Collections.Generic.List<PostDichVuDangKy>();

            // Starting from a true predicate and And-ing the application filter yields just
            // ApplicationId == appId, and that expression is passed to Where so EF filters in the
            // database.
            var predicate = PredicateBuilder.New<Infrastructure.Context.AM.AmApi>(true);
            predicate.And(x => x.ApplicationId == appId);

            var getListApiByApp = _context.AmApi.Where(predicate).ToList();

            if(getAppById != null && getListApiByApp != null)
            {
                foreach (var api in getListApiByApp)
                {
                    var itemModel = new PostDichVuDangKy()
                    {
                        name = api.Name,
                        seq_code = api.SEQCODE,
                        method = api.HTTPMethod                        
                    };
                    // APIs without metadata still get name, seq_code, method and endpoint, and
                    // their LGSP-specific fields stay null.
                    if(!string.IsNullOrEmpty(api.MetadataContent))
                    {
                        var getMetaData = Newtonsoft.Json.JsonConvert.DeserializeObject<ThuocTinhLGSP>(api.MetadataContent);
                        if(getMetaData != null)
                        {
                            itemModel.cap_trien_khai = getMetaData.CapTrienKhai;
                            itemModel.nhomdulieu_id = getMetaData.NhomDuLieuId;
                            itemModel.template_id = getMetaData.MaMauDichVu;
                            itemModel.ma_tinh = getMetaData.MaTinh;
                            itemModel.ma_huyen = getMetaData.MaHuyen;
                            // Once the metadata deserializes, its MauDichVu object is read without
                            // a check, so stored metadata must include it.
                            itemModel.body_json = getMetaData.MauDichVu.body_json;
                            itemModel.header_json = getMetaData.MauDichVu.header_json;
                            itemModel.response_json = getMetaData.MauDichVu.response_json;
                            itemModel.params_json = getMetaData.MauDichVu.params_json;
                        }
                    }
                    // string.Join with an empty separator concatenates without adding slashes and
                    // treats null parts as empty. For example, host "H", BasePath "/app" and Path
                    // "/items" give "H/app/items".
                    itemModel.origin_endpoint = string.Join("", _gatewayHost, getAppById.BasePath, api.Path);


                    listDichVu.Add(itemModel);
                }

            }

            dangKyDichVuModel.service_list = listDichVu;

            var client = new RestClient(_dangKyCungCapDichVuUri);
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Authorization", "Bearer " + _token);
            request.AddHeader("Content-Type", "application/json");
            // Newtonsoft serializes the lower-case property names as the JSON keys. Unset fields
            // such as loaidulieu, author_json and has_lgspproxy are sent as 0, null and false.
            var body = Newtonsoft.Json.JsonConvert.SerializeObject(dangKyDichVuModel);
            request.AddParameter("application/json", body, ParameterType.RequestBody);
            var responseClient = client.Execute(request);
            // Any non-200 response leaves the database untouched, and the returned State is
            // whatever the application already had.
            if(responseClient.StatusCode == System.Net.HttpStatusCode.OK)
            {
                //UPDATE TRANGTHAI LG_SP
                getAppById.TRANGTHAIDANGKY = Infrastructure.Context.AM.ApplicationState.REGISTERED;
                // This query runs when the foreach enumerates it. The entities it returns are
                // tracked, so the single SaveChangesAsync persists their new state together with
                // the application's.
                var getListApiByAppUpdate = _context.AmApi.Where(w => w.ApplicationId == appId);
                if(getListApiByAppUpdate != null)
                {
                    foreach(var item in getListApiByAppUpdate)
                    {
                        item.TRANGTHAIDANGKY = Infrastructure.Context.AM.ApplicationState.REGISTERED;
                    }
                }
                await _context.SaveChangesAsync();
            }


            // State is read from the in-memory application, so it is REGISTERED after a successful
            // post and the previous value otherwise.
            return new DangKyCungCapDichVuResponse()
            {
                State = getAppById.TRANGTHAIDANGKY
            };
        }

        /// <summary>
        /// Registers an arbitrary set of APIs, possibly from different applications, under a fixed
        /// request name. Only the listed APIs change state; their applications' state is not
        /// touched.
        /// </summary>
        public async Task<DangKyCungCapDichVuResponse> DangKyCungCapDichVuTheoDichVu(System.Collections.Generic.List<System.Guid> listApiIds)
        {
            var dangKyDichVuModel = new PostDangKyCungCapDichVu()
            {
                application_name = _appName,
                name = "Đăng ký cung cấp mới"
            };
            var listDichVu = new System.Collections.Generic.List<PostDichVuDangKy>();

            // Contains on the list becomes an IN filter in SQL. Ids with no matching row are
            // dropped, and an empty or fully unmatched list still posts a request with an empty
            // service_list.
            var getListApiByIds = _context.AmApi.Where(w => listApiIds.Contains(w.Id)).ToList();

            if (getListApiByIds != null && getListApiByIds.Count > 0)
            {
                foreach (var api in getListApiByIds)
                {
                    // Each API's application is looked up for its BasePath and must exist.
                    // FindAsync checks tracked entities first, so an application shared by several
                    // APIs is not fetched again.
                    var getAppById = await _context.AmApplication.FindAsync(api.ApplicationId);
                    var itemModel = new PostDichVuDangKy()
                    {
                        name = api.Name,
                        seq_code = api.SEQCODE,
                        method = api.HTTPMethod
                    };
                    if (!string.IsNullOrEmpty(api.MetadataContent))
                    {
                        var getMetaData = Newtonsoft.Json.JsonConvert.DeserializeObject<ThuocTinhLGSP>(api.MetadataContent);
                        if (getMetaData != null)
                        {
                            itemModel.cap_trien_khai = getMetaData.CapTrienKhai;
                            itemModel.nhomdulieu_id = getMetaData.NhomDuLieuId;
                            itemModel.template_id = getMetaData.MaMauDichVu;
                            itemModel.ma_tinh = getMetaData.MaTinh;
                            itemModel.ma_huyen = getMetaData.MaHuyen;
                            itemModel.body_json = getMetaData.MauDichVu.body_json;
                            itemModel.header_json = getMetaData.MauDichVu.header_json;
                            itemModel.response_json = getMetaData.MauDichVu.response_json;
                            itemModel.params_json = getMetaData.MauDichVu.params_json;
                        }
                    }
                    itemModel.origin_endpoint = string.Join("", _gatewayHost, getAppById.BasePath, api.Path);


                    listDichVu.Add(itemModel);
                }

            }

            var client = new RestClient(_dangKyCungCapDichVuUri);
            client.Timeout = -1;

            dangKyDichVuModel.service_list = listDichVu;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Authorization", "Bearer " + _token);
            request.AddHeader("Content-Type", "application/json");
            var body = Newtonsoft.Json.JsonConvert.SerializeObject(dangKyDichVuModel);
            request.AddParameter("application/json", body, ParameterType.RequestBody);
            var responseClient = client.Execute(request);
            // On 200, the already-loaded entities are updated and saved together, and the method
            // reports REGISTERED.
            if (responseClient.StatusCode == System.Net.HttpStatusCode.OK)
            {
                //UPDATE TRANGTHAI LG_SP
                
                foreach (var item in getListApiByIds)
                {
                    item.TRANGTHAIDANGKY = Infrastructure.Context.AM.ApplicationState.REGISTERED;
                }
                await _context.SaveChangesAsync();

                return new DangKyCungCapDichVuResponse()
                {
                    State = Infrastructure.Context.AM.ApplicationState.REGISTERED
                };
            }
            // On any other status nothing is saved and DRAFT is returned, whatever the APIs'
            // previous states.
            return new DangKyCungCapDichVuResponse()
            {
                State = Infrastructure.Context.AM.ApplicationState.DRAFT
            };
        }
    }

    /// <summary>
    /// By default System.Text.Json matches property names case-sensitively, so these lower-case
    /// names must equal the keys the service returns. The same shape serves both province and
    /// district lists.
    /// </summary>
    public class GetTinhHuyenResponse
    {
        public string id { get; set; }
        public string tendvhc { get; set; }
        public string matinh { get; set; }
        public string mahuyen { get; set; }
        public string maxa { get; set; }
        public int hoatdong { get; set; }
        public int cap { get; set; }
        public string ten { get; set; }
    }
    /// <summary>
    /// access_token must match the JSON key exactly, for the same case-sensitive reason, or _token
    /// is set to null.
    /// </summary>
    public class GetTokenLGSPResponse
    {
        public string access_token { get; set; }
        public string scope { get; set; }
        public string token_type { get; set; }
        public int expires_in { get; set; }
    }
    public class GetNhomDuLieuResponse
    {
        public int id { get; set; }
        public int linhvuc_id { get; set; }
        public string ten { get; set; }
        public string ma { get; set; }
        public string mota { get; set; }
        public string created_date { get; set; }
        public string updated_date { get; set; }
    }
    /// <summary>
    /// Nullable ints let missing or null JSON values deserialize without error. This class is also
    /// embedded as ThuocTinhLGSP.MauDichVu, whose four *_json strings are copied into each
    /// registration item.
    /// </summary>
    public class GetMauDichVuResponse
    {
        public int? id { get; set; }
        public int? loaidulieu { get; set; }
        public int? nhomdulieu_id { get; set; }
        public string method { get; set; }
        public string name { get; set; }
        public string params_json { get; set; }
        public string header_json { get; set; }
        public string body_json { get; set; }
        public string response_json { get; set; }
        public string created_date { get; set; }
        public string updated_date { get; set; }
    }

    public class PostDangKyCungCapDichVu
    {
        public string name { get; set; }
        public string application_name { get; set; }
        public System.Collections.Generic.List<PostDichVuDangKy> service_list { get; set; }
    }
    /// <summary>
    /// One service entry of the registration payload. Its nullable ints serialize as null when the
    /// metadata lacks them.
    /// </summary>
    public class PostDichVuDangKy
    {
        public string seq_code { get; set; }
        public string name { get; set; }
        public int? nhomdulieu_id { get; set; }
        public int? template_id { get; set; }
        public int loaidulieu { get; set; }
        public string origin_endpoint { get; set; }
        public string method { get; set; }
        public string author_json { get; set; }
        public string params_json { get; set; }
        public string header_json { get; set; }
        public string body_json { get; set; }
        public string response_json { get; set; }
        public bool has_lgspproxy { get; set; }
        public int? cap_trien_khai { get; set; }
        public string ma_tinh { get; set; }
        public string ma_huyen { get; set; }
    }


    /// <summary>
    /// ApplicationId is nullable here, but DangKyCungCapDichVuTheoUngDung requires it to be set.
    /// </summary>
    public class DangKyCungCapDichVuRequest
    {
        public System.Guid? ApplicationId { get; set; }
        public string Name { get; set; }
    }
    /// <summary>
    /// State carries an ApplicationState value such as REGISTERED or DRAFT.
    /// </summary>
    public class DangKyCungCapDichVuResponse
    {
        public string State { get; set; }
    }

    /// <summary>
    /// Shape of the JSON stored in an API's MetadataContent. It is read with Newtonsoft, whose
    /// default name matching ignores case, unlike the System.Text.Json classes above.
    /// </summary>
    public class ThuocTinhLGSP
    {
        public string MaNhomDuLieu { get; set; }
        public int? MaMauDichVu { get; set; }
        public int? CapTrienKhai { get; set; }
        public int? NhomDuLieuId { get; set; }
        public int? LinhVucId { get; set; }
        public string MaDVHC {  get; set; }
        public string MaTinh { get; set; }
        public string MaHuyen { get; set; }
        public GetMauDichVuResponse MauDichVu { get; set; }
    }
}
