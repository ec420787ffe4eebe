/*
 * Carries one invoice header from clsCommon.MappingHoaDonProperties, which fills each property
 * from a header row, to the checks, which read every value as text.
 */
using System.Collections.Generic;

namespace EINVOICE.VALIDATION.Entities
{
    /// <summary>
    /// The invoice header as the checks read it. Every value is text, as it came from the row;
    /// the lines are in listHangHoa, which is never null.
    /// </summary>
    public class HoaDonEntity
    {
        public HoaDonEntity()
        {
            // MappingHoaDonProperties replaces this empty list only when line rows are given, so
            // an invoice mapped without them still has a list to loop over.
            listHangHoa = new List<HangHoaEntity>();
        }
        public string DHOADONID { get; set; }
        public string MaLoaiHoaDon { get; set; }
        public string MauSo { get; set; }
        public string KyHieu { get; set; }
        public string NgayTaoHoaDon { get; set; }
        public string SoHoaDon { get; set; }
        public string BenBanMaDonVi { get; set; }
        /// <summary>
        /// Filled from the same BEN_BAN_MA_DV column as BenBanMaDonVi, so after mapping both hold
        /// the same text.
        /// </summary>
        public string BenBanMaSoThue { get; set; }
        public string BenBanTenDonVi { get; set; }
        public string BenBanDienThoai { get; set; }
        public string BenBanFax { get; set; }
        public string BenBanTaiKhoanNganHang { get; set; }
        public string BenBanTenNganHang { get; set; }
        public string BenMuaMaDonVi { get; set; }
        public string BenMuaMaSoThue { get; set; }
        public string BenMuaTenDonVi { get; set; }
        public string BenMuaHoTen { get; set; }
        public string BenMuaDiaChi { get; set; }
        public string BenMuaEmail { get; set; }
        public string BenMuaDienThoai { get; set; }
        public string BenMuaFax { get; set; }
        public string BenMuaTaiKhoanNganHang { get; set; }
        public string BenMuaTenNganHang { get; set; }
        /// <summary>
        /// Read from TONG_TIEN_THUE; numbers arrive as invariant-culture text, with "." as the
        /// decimal point.
        /// </summary>
        public string TienThueVat { get; set; }
        public string TongTienHang { get; set; }
        public string TongTienThanhToan { get; set; }
        public string TongTienThanhToanBangChu { get; set; }
        public string DongTienThanhToan { get; set; }
        public string HinhThucThanhToan { get; set; }
        public string TyGia { get; set; }
        /// <summary>
        /// Taken from the DHOADON_DIEN_TU row when the mapper receives one, otherwise from the
        /// header row.
        /// </summary>
        public string TrangThaiDieuChinh { get; set; }
        public List<HangHoaEntity> listHangHoa { get; set; }
    }
}
