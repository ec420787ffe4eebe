using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using EINVOICE.VALIDATION.Entities;

namespace EINVOICE.VALIDATION
{
    /// <summary>
    /// Maps the rows of a caller's invoice DataSet to the entities the checks read, and holds the
    /// value checks. The columns are named as in the DHOADON and DHOADON_HANG tables.
    /// </summary>
    public static class clsCommon
    {
        #region mapping
        /// <summary>
        /// Maps an invoice header row. rowsHangHoa, when given, fills listHangHoa. rowDienTu, when
        /// given, is the DHOADON_DIEN_TU row, where TRANG_THAI_DIEU_CHINH lives; without it the
        /// status is read from the header row, as the joined statements return it.
        /// </summary>
        public static HoaDonEntity MappingHoaDonProperties(DataRow rowHoaDon, DataRowCollection rowsHangHoa, DataRow rowDienTu)
        {
            HoaDonEntity hoadon = new HoaDonEntity();
            hoadon.DHOADONID = GetValue(rowHoaDon, "DHOADONID");
            hoadon.MaLoaiHoaDon = GetValue(rowHoaDon, "MA_LOAI_HOA_DON");
            hoadon.MauSo = GetValue(rowHoaDon, "MAU_SO");
            hoadon.KyHieu = GetValue(rowHoaDon, "KY_HIEU");
            hoadon.NgayTaoHoaDon = GetValue(rowHoaDon, "NGAY_HOA_DON");
            hoadon.SoHoaDon = GetValue(rowHoaDon, "SO_HOA_DON");
            // The seller's and the buyer's unit code is their tax code (it is written as <MST>).
            hoadon.BenBanMaDonVi = GetValue(rowHoaDon, "BEN_BAN_MA_DV");
            hoadon.BenBanMaSoThue = GetValue(rowHoaDon, "BEN_BAN_MA_DV");
            hoadon.BenBanTenDonVi = GetValue(rowHoaDon, "BEN_BAN_TEN_DV");
            hoadon.BenBanDienThoai = GetValue(rowHoaDon, "BEN_BAN_DIEN_THOAI");
            hoadon.BenBanFax = GetValue(rowHoaDon, "BEN_BAN_FAX");
            hoadon.BenBanTaiKhoanNganHang = GetValue(rowHoaDon, "BEN_BAN_NGAN_HANG_TAI_KHOAN");
            hoadon.BenBanTenNganHang = GetValue(rowHoaDon, "BEN_BAN_NGAN_HANG_TEN");
            hoadon.BenMuaMaDonVi = GetValue(rowHoaDon, "BEN_MUA_MA_DV");
            hoadon.BenMuaMaSoThue = GetValue(rowHoaDon, "BEN_MUA_MA_DV");
            hoadon.BenMuaTenDonVi = GetValue(rowHoaDon, "BEN_MUA_TEN_DV");
            hoadon.BenMuaHoTen = GetValue(rowHoaDon, "BEN_MUA_HO_TEN");
            hoadon.BenMuaDiaChi = GetValue(rowHoaDon, "BEN_MUA_DIA_CHI");
            hoadon.BenMuaEmail = GetValue(rowHoaDon, "BEN_MUA_EMAIL");
            hoadon.BenMuaDienThoai = GetValue(rowHoaDon, "BEN_MUA_DIEN_THOAI");
            hoadon.BenMuaFax = GetValue(rowHoaDon, "BEN_MUA_FAX");
            hoadon.BenMuaTaiKhoanNganHang = GetValue(rowHoaDon, "BEN_MUA_NGAN_HANG_TAI_KHOAN");
            hoadon.BenMuaTenNganHang = GetValue(rowHoaDon, "BEN_MUA_NGAN_HANG_TEN");
            hoadon.TienThueVat = GetValue(rowHoaDon, "TONG_TIEN_THUE");
            hoadon.TongTienHang = GetValue(rowHoaDon, "TONG_TIEN_HANG");
            hoadon.TongTienThanhToan = GetValue(rowHoaDon, "TONG_THANH_TOAN");
            hoadon.TongTienThanhToanBangChu = GetValue(rowHoaDon, "TONG_THANH_TOAN_BANG_CHU");
            hoadon.DongTienThanhToan = GetValue(rowHoaDon, "MA_NT");
            hoadon.HinhThucThanhToan = GetValue(rowHoaDon, "MA_HINHTHUCTT");
            hoadon.TyGia = GetValue(rowHoaDon, "TY_GIA");
            hoadon.TrangThaiDieuChinh = GetValue(rowDienTu ?? rowHoaDon, "TRANG_THAI_DIEU_CHINH");
            if (rowsHangHoa != null)
            {
                hoadon.listHangHoa = MappingHangHoaPropertties(rowsHangHoa);
            }
            return hoadon;
        }
        /// <summary>
        /// Maps invoice line rows (DHOADON_HANG), in their order.
        /// </summary>
        public static List<HangHoaEntity> MappingHangHoaPropertties(DataRowCollection rows)
        {
            List<HangHoaEntity> listHangHoa = new List<HangHoaEntity>();
            foreach (DataRow row in rows)
            {
                HangHoaEntity hanghoa = new HangHoaEntity();
                hanghoa.MaHang = GetValue(row, "MA_HANG");
                hanghoa.TenHang = GetValue(row, "TEN_HANG");
                hanghoa.SoLuong = GetValue(row, "SO_LUONG");
                hanghoa.DonViTinh = GetValue(row, "MA_DVT");
                hanghoa.DonGia = GetValue(row, "DON_GIA");
                hanghoa.ThanhTien = GetValue(row, "THANH_TIEN");
                hanghoa.DieuChinh = GetValue(row, "IS_DIEU_CHINH");
                listHangHoa.Add(hanghoa);
            }
            return listHangHoa;
        }
        /// <summary>
        /// A column the caller's table lacks, or a null value, reads as empty text. A date reads as
        /// yyyy-MM-dd, and a number with the invariant culture.
        /// </summary>
        private static string GetValue(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return "";
            }
            if (row[column] is DateTime)
            {
                return ((DateTime)row[column]).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(row[column], CultureInfo.InvariantCulture);
        }
        #endregion
        #region check value
        /// <summary>
        /// True when the length lies between the bounds. Null counts as empty.
        /// </summary>
        public static bool checkLengthOfString(string value, int minLength, int maxLength)
        {
            int length = value == null ? 0 : value.Length;
            return length >= minLength && length <= maxLength;
        }
        /// <summary>
        /// True when the text is an integer between the bounds.
        /// </summary>
        public static bool checkValueInteger(string value, int minValue, int maxValue)
        {
            int so;
            if (!Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out so))
            {
                return false;
            }
            return so >= minValue && so <= maxValue;
        }
        /// <summary>
        /// True when the text is a decimal between the bounds.
        /// </summary>
        public static bool checkValueDecimal(string value, decimal minValue, decimal maxValue)
        {
            decimal so;
            if (!Decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out so))
            {
                return false;
            }
            return so >= minValue && so <= maxValue;
        }
        /// <summary>
        /// True when the text is a number between the bounds.
        /// </summary>
        public static bool checkValueDouble(string value, double minValue, double maxValue)
        {
            double so;
            if (!Double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out so))
            {
                return false;
            }
            return so >= minValue && so <= maxValue;
        }
        /// <summary>
        /// The date when the text has exactly the given format, otherwise null.
        /// </summary>
        public static DateTime? checkFormatDatetime(string value, string format)
        {
            DateTime ngay;
            if (DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out ngay))
            {
                return ngay;
            }
            return null;
        }
        /// <summary>
        /// A Vietnamese tax code: 10 digits, or 10 digits, '-' and 3 digits (a dependent unit).
        /// </summary>
        public static bool checkTaxCode(string value)
        {
            return value != null && Regex.IsMatch(value, "^[0-9]{10}(-[0-9]{3})?$");
        }
        public static bool checkEMail(string value)
        {
            return value != null && Regex.IsMatch(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }
        /// <summary>
        /// With no category named there is nothing to look up, and the value passes. Otherwise the
        /// category is the list of its values, separated by phanCach (a comma when none is given).
        /// </summary>
        public static bool checkInCategory(string value, string danhMuc, string phanCach)
        {
            if (String.IsNullOrEmpty(danhMuc))
            {
                return true;
            }
            return danhMuc.Split(new string[] { String.IsNullOrEmpty(phanCach) ? "," : phanCach }, StringSplitOptions.None).Contains(value);
        }
        #endregion
    }
}
