using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;

namespace HoaDonBangKeToXML
{
    using Common = global::Common.Common;

    public static partial class XmlHoaDonDienTu_TT68
    {
        /// <summary>
        /// The customization hooks the builders call. A caller may put its own subclass here; the
        /// base class adds nothing.
        /// </summary>
        public static clsHoaDonBusinessXMLOverridable HoaDonBusinessXMLOverridable { get; set; } = new clsHoaDonBusinessXMLOverridable();

        private static string InvoiceMasterCustomize_ShowBangKe(decimal dHoadonId, DataSet dsHoaDon, DataSet dsHang, SqlConnection connection, ref string sError, SqlTransaction sTransaction = null, int isSuDungTran = 0, bool IsBangKe = false)
        {
            return HoaDonBusinessXMLOverridable.InvoiceMasterCustomize_ShowBangKe(dHoadonId, dsHoaDon, dsHang, connection, ref sError, sTransaction, isSuDungTran, IsBangKe);
        }

        private static string InvoiceGoodsCustomize_TT123(decimal dHoadonId, DataSet dsHoaDon, DataSet dsHang, ref bool isCohang, ref string sError, SqlConnection connection, SqlTransaction sTransaction = null, int isSuDungTran = 0, bool IsBangKe = false)
        {
            return HoaDonBusinessXMLOverridable.InvoiceGoodsAddXMLCustomize_TT123(dHoadonId, dsHoaDon, dsHang, ref isCohang, ref sError, connection, sTransaction, isSuDungTran, IsBangKe);
        }

        private static string InvoiceMasterAddXMLCustomize_TT68(decimal dHoadonId, DataSet dsHoaDon, DataSet dsHang, SqlConnection connection, int iSTTVung, ref string sError, SqlTransaction sTransaction = null, int isSuDungTran = 0)
        {
            return HoaDonBusinessXMLOverridable.InvoiceMasterAddXMLCustomize_TT68(dHoadonId, dsHoaDon, dsHang, connection, iSTTVung, ref sError, sTransaction, isSuDungTran);
        }

        /// <summary>
        /// The seller's extra fields for one block of the invoice, as TTin entries with no wrapper,
        /// or "". iViTri is the block: 1 TTChung, 2 seller, 3 buyer, 4 TToan, 5 the closing TTKhac;
        /// with isHangHoa the line config is used and every row of it belongs to the line. A config
        /// row is used when its MA_LOAI_HOA_DON is empty or equals maLoaiHoaDon, and its
        /// TRANG_THAI_DIEU_CHINH is empty (0) or equals trangThaiDieuChinh. The value is the column
        /// TEN_COT of dr when the config names one, otherwise GIA_TRI of the extension row with the
        /// same MA_TIEU_CHI (for a line, also the same STT). An empty value writes no entry.
        /// Numbers are multiplied by iSign.
        /// </summary>
        private static string CreateNoteExtension_TT68_HoaDon(int iViTri, string maLoaiHoaDon, string trangThaiDieuChinh, DataRow dr, DataTable dtConfig, DataSet dsExtension, bool isHangHoa, int iSign = 1)
        {
            if (dtConfig == null || dr == null)
                return "";
            StringBuilder sbTTin = new StringBuilder("");
            foreach (DataRow drConfig in dtConfig.Rows)
            {
                if (!isHangHoa && Common.CheckNullInt(drConfig["VI_TRI"]) != iViTri)
                    continue;
                string strLoaiHoaDon = Common.CheckNullString(drConfig["MA_LOAI_HOA_DON"]).Trim();
                if (strLoaiHoaDon != "" && strLoaiHoaDon != maLoaiHoaDon)
                    continue;
                int iTrangThai = Common.CheckNullInt(drConfig["TRANG_THAI_DIEU_CHINH"]);
                if (iTrangThai != 0 && iTrangThai.ToString() != trangThaiDieuChinh)
                    continue;

                string strMaTieuChi = Common.CheckNullString(drConfig["MA_TIEU_CHI"]).Trim();
                string strTenCot = Common.CheckNullString(drConfig["TEN_COT"]).Trim();
                object value = null;
                if (strTenCot != "")
                {
                    if (dr.Table.Columns.Contains(strTenCot))
                        value = dr[strTenCot];
                }
                else
                    value = GetGiaTriMoRong(strMaTieuChi, dr, dsExtension, isHangHoa);
                if (Common.CheckNullString(value).Trim() == "")
                    continue;

                string strKDLieu = "string";
                string strDLieu;
                DateTime dNgay = DateTime.MinValue;
                KieuDuLieu kieuDuLieu = (KieuDuLieu)Common.CheckNullInt(drConfig["KIEU_DU_LIEU"]);
                if (kieuDuLieu == KieuDuLieu.KIEU_INT || kieuDuLieu == KieuDuLieu.KIEU_DECIMAL)
                {
                    strKDLieu = "numeric";
                    strDLieu = Common.CheckNullNumberD(Math.Round(Common.CheckNullNumberD(value), 6) * iSign).ToString(CultureInfo.InvariantCulture);
                }
                else if (kieuDuLieu == KieuDuLieu.KIEU_DATE && (value is DateTime || DateTime.TryParse(Common.CheckNullString(value).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dNgay)))
                {
                    if (value is DateTime)
                        dNgay = (DateTime)value;
                    strKDLieu = "date";
                    strDLieu = dNgay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                else
                    strDLieu = Common.ConvertXMLData(Common.CheckNullString(value).Trim());

                string strTTruong = Common.CheckNullString(drConfig["TEN_TIEU_CHI"]).Trim();
                if (strTTruong == "")
                    strTTruong = strMaTieuChi;
                sbTTin.Append("<TTin><TTruong>" + Common.ConvertXMLData(strTTruong) + "</TTruong><KDLieu>" + strKDLieu + "</KDLieu><DLieu>" + strDLieu + "</DLieu></TTin>");
            }
            return sbTTin.ToString();
        }

        /// <summary>
        /// GIA_TRI of the first extension row for the field, or null.
        /// </summary>
        private static object GetGiaTriMoRong(string maTieuChi, DataRow dr, DataSet dsExtension, bool isHangHoa)
        {
            if (dsExtension == null || dsExtension.Tables.Count == 0)
                return null;
            foreach (DataRow drExtension in dsExtension.Tables[0].Rows)
            {
                if (!string.Equals(Common.CheckNullString(drExtension["MA_TIEU_CHI"]).Trim(), maTieuChi, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (isHangHoa && Common.CheckNullString(drExtension["STT"]).Trim() != Common.CheckNullString(dr["STT"]).Trim())
                    continue;
                return drExtension["GIA_TRI"];
            }
            return null;
        }

        // Values of the seller's SYSPARA DOC_TIEN_AM setting.
        private const string DOC_TIEN_AM_AM = "1";
        private const string DOC_TIEN_AM_GIAM = "2";

        /// <summary>
        /// The amount in words of a negative total, worded as the DOC_TIEN_AM setting says: "1"
        /// puts "Âm" in front ("Âm một triệu đồng"), "2" puts "Giảm" in front ("Giảm một triệu
        /// đồng"). Any other value leaves the text as it is.
        /// </summary>
        private static string DocTienAm(string docTienAm, string tienBangChu)
        {
            string strTien = (tienBangChu ?? "").Trim();
            if (strTien == "")
                return tienBangChu;
            strTien = char.ToLowerInvariant(strTien[0]) + strTien.Substring(1);
            switch ((docTienAm ?? "").Trim())
            {
                case DOC_TIEN_AM_AM:
                    return "Âm " + strTien;
                case DOC_TIEN_AM_GIAM:
                    return "Giảm " + strTien;
                default:
                    return tienBangChu;
            }
        }
    }
}
