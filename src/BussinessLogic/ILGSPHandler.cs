/*
 * Declares async calls for fetching a token, lookups keyed by ids or codes, and
 * DangKyCungCapDichVu registration from either a request model or a list of API ids.
 */
namespace GALREVAN.APIGateway.Admin.BussinessLogic
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface ILGSPHandler
    {
        /// <summary>
        /// Returns the token as a plain string, not a model.
        /// </summary>
        Task<string> GetToken();
        Task<List<GetNhomDuLieuResponse>> GetNhomDuLieuByLinhVuc(int linhVucId);
        Task<List<GetMauDichVuResponse>> GetMauDichVuByNhomDuLieu(int nhomdulieu_id);
        Task<DangKyCungCapDichVuResponse> DangKyCungCapDichVuTheoUngDung(DangKyCungCapDichVuRequest model);
        Task<DangKyCungCapDichVuResponse> DangKyCungCapDichVuTheoDichVu(List<System.Guid> listApiIds);

        Task<List<GetTinhHuyenResponse>> GetTinh();
        /// <summary>
        /// Takes matinh as a string, unlike the int ids the lookups above use.
        /// </summary>
        Task<List<GetTinhHuyenResponse>> GetHuyen(string matinh);
    }
}
