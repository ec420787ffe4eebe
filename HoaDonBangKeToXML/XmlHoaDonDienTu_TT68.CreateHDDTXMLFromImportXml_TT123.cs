/*
 * Builds the signed-ready XML text of one electronic invoice (HDon/DLHDon) from an imported
 * invoice row, found by its id and its check GUID. It loads the header row, the goods lines
 * grouped by item, SYSPARA settings, the VAT extension rows and the STHUE tax-rate table. Each
 * query runs on the given connection or on the caller's transaction, as isSuDungTran selects. It
 * then appends the sections in a fixed order: general data (with a related-invoice block for
 * replacement and adjustment invoices), seller, buyer, goods, per-rate totals, grand totals and a
 * trailing TTKhac. The adjustment states read from the header decide each line's nature code and
 * the sign of every amount. The text is parsed before it is returned, and any failure yields an
 * empty string with error filled in.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Xml;
using System.Data;
using System.Threading;
using System.Text;
using Ict.HDDT.DA;
using static HoaDonBangKeToXML.TRANG_THAI_DIEU_CHINH_HOA_DON;


namespace HoaDonBangKeToXML
{
    using Common = global::Common.Common;
    public static partial class XmlHoaDonDienTu_TT68
    {
        /// <summary>
        /// dHoadonId picks the DHOADON_IMPORT_XML row, and SoThamChieu must equal its CHECKGUID.
        /// The buyer's name, tax code, address, phone, account, bank and customer code come from
        /// these parameters, not from the database row. With isSuDungTran 0 every query runs on
        /// connection, which this method opens and closes. With any other value every query runs on
        /// sTransaction and the connection's state is left to the caller. The result is the XML
        /// string, or "" after any exception, with error set.
        /// </summary>
        public static string CreateHDDTXMLFromImportXml_TT123(decimal dHoadonId, ref MsgError error, SqlConnection connection, string glbUrlWebTraCuu, string BenMuaMaSoThue, string BenMuaDiaChi, string BenMuaHoTen,
            string BenMuaTenDonVi, string BenMuaEmail, string SoTaiKhoan, string TenNganHang, string SoCanCuoc, string BenMuaMa, string DienThoai, string SoThamChieu, SqlTransaction sTransaction = null, int isSuDungTran = 0, int isChiNhanh = 0)
        {
            // The thread culture is switched to en-US for the whole call and restored in finally.
            // Numbers turned into text then use "." as the decimal point. This matters for the
            // amounts written into the XML, for the ids and rates formatted into SQL and
            // DataTable.Select filters, and for the IndexOf(".") splitting of tax rates further
            // down.
            CultureInfo oldCI = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            DataSet dsrhd = null, dstctu = null, dset299 = null, ds = null;
            DataTable dtVatConfig = null;
            string strSql = string.Empty;
            try
            {
                // Only in non-transaction mode does the method own the connection. It opens it
                // here when it is not already open, and the finally block closes it even if the
                // caller had opened it beforehand.
                if (isSuDungTran == 0) if (connection.State != ConnectionState.Open) connection.Open();
                // The header query joins the seller unit, the invoice type and the branch onto the
                // imported row. It also adds computed columns: TEN_HINHTHUCTT as an alias of
                // HINH_THUC_THANH_TOAN, TONG_TIEN_HANG0/5/10 as constant 0, and TONG_VAT taken
                // from TIEN_THUE_VAT. Later code reads these names.
                strSql = string.Format(@"SELECT a.*,b.TEN_LOAI_HOA_DON,a.HINH_THUC_THANH_TOAN as TEN_HINHTHUCTT,
                           dv.EMAIL,cn.TEN_CN as CN_TEN_CN,cn.DIA_CHI as CN_DIA_CHI,cn.DIEN_THOAI as CN_DIEN_THOAI,cn.FAX as CN_FAX,cn.NGUOI_LIEN_HE as CN_NGUOI_LIEN_HE,
                            b.PHIEN_BAN_XML,0  As TONG_TIEN_HANG0,0 AS TONG_TIEN_HANG5,0 AS TONG_TIEN_HANG10,TIEN_THUE_VAT AS TONG_VAT FROM DHOADON_IMPORT_XML a 
							left join SDONVI dv on a.BEN_BAN_MA_SO_THUE = dv.MA_DV  
							left join SLOAI_HOA_DON b 
                             on a.MA_LOAI_HOA_DON=b.MA_LOAI_HOA_DON left join SCHI_NHANH cn on a.MA_CN=cn.MA_CN 
							 WHERE a.DHOADON_IMPORT_XMLID = {0} AND CHECKGUID = @CHECKGUID", dHoadonId);
                // A null SoThamChieu is sent as an empty string. A GUID that does not match
                // returns no row rather than an error at this point.
                if (isSuDungTran == 0) dsrhd = SqlHelper.ExecuteDataset(connection, CommandType.Text, strSql, new SqlParameter("@CHECKGUID", SoThamChieu ?? string.Empty));
                else dsrhd = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSql, new SqlParameter("@CHECKGUID", SoThamChieu ?? string.Empty));
                // TypeTT32 is set to "01". This selects the goods-and-tax layout: full seller and
                // buyer tags, a TSuat per line, and the THTTLTSuat per-rate summaries. The
                // branches for "02", "04", "05" and "06" apply only to those other values.
                string TypeTT32 = "01";
                // When the id or the CHECKGUID matched nothing, Rows[0] throws. The catch then
                // returns "" with the exception message in error.
                DataRow dr = dsrhd.Tables[0].Rows[0];  // Thông tin chi tiết của master  
                // Lines are grouped by item, price, rate and descriptive columns. Quantities and
                // amounts are summed and then made positive, and IS_DIEU_CHINH keeps the sign of
                // the summed amount: 1 when it is positive, -1 otherwise. Example: rows with
                // quantity 5 / 500000 and -2 / -200000 give SO_LUONG 3, THANH_TIEN 300000 and
                // IS_DIEU_CHINH 1. Rows of 2 and -2 sum to zero quantity and are dropped by
                // HAVING. ROW_NUMBER over (select null) numbers the groups in no defined order.
                strSql = string.Format(@"SELECT ROW_NUMBER()  over (order by (select null)) STT, 1 AS TINH_CHAT,IS_GIAM_TRU, MA_HANG,TEN_HANG,MA_DON_VI_TINH,DON_GIA,CONVERT(Decimal,ISNULL(VAT,0)) AS VAT,ABS(SUM(SO_LUONG)) AS SO_LUONG,ABS(SUM(THANH_TIEN)) AS THANH_TIEN,CASE WHEN SUM(THANH_TIEN)>0 THEN 1 ELSE  -1 END AS IS_DIEU_CHINH,ABS(SUM(VAT_TIEN)) AS VAT_TIEN,SUM(TIEN_CHIET_KHAU) as TIEN_CHIET_KHAU, MA_NHOM,TEN_NHOM,MA_DOI_TUONG,TEN_DOI_TUONG,HE_SO_MON,HE_SO,DON_VI_PHI,SO_LO,HAN_DUNG,SO_LUONG_NHAP,DON_GIA_NT,THANH_TIEN_NT,DON_VI_TINH,IS_GIAM_TRU_30,s.TEN_DVT As TEN_DVT2 FROM DHOADON_IMPORT_XML_HANG h LEFT JOIN SDVT s ON h.DON_VI_TINH = s.MA_DVT   where DHOADON_IMPORT_XMLID={0} GROUP BY MA_HANG,TEN_HANG,MA_DON_VI_TINH,DON_GIA,VAT,MA_NHOM,TEN_NHOM,MA_DOI_TUONG,TEN_DOI_TUONG,HE_SO_MON,HE_SO,DON_VI_PHI,SO_LO,HAN_DUNG,SO_LUONG_NHAP,DON_GIA_NT,THANH_TIEN_NT,DON_VI_TINH,IS_GIAM_TRU_30,TEN_DVT,IS_GIAM_TRU   HAVING SUM(SO_LUONG)<>0", dHoadonId);
                if (isSuDungTran == 0) dstctu = SqlHelper.ExecuteDataset(connection, CommandType.Text, strSql);
                else dstctu = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSql);
                // The seller's tax code is used as the MA_DV key when reading SYSPARA.
                string maDvBan = Common.CheckNullString(dsrhd.Tables[0].Rows[0]["BEN_BAN_MA_SO_THUE"]);
                // Only two SYSPARA codes are read: the lookup-site URL and the flag that keeps
                // discount-adjustment amounts positive.
                strSql = @"SELECT A.ECUSSTRING,CODE FROM SYSPARA  A  WHERE A.MA_DV = @MA_DV AND (A.CODE='URL_WEB_TRA_CUU' or A.CODE='DIEU_CHINH_CHIET_KHAU_TIEN_DUONG')";
                if (isSuDungTran == 0) ds = SqlHelper.ExecuteDataset(connection, CommandType.Text, strSql, new SqlParameter("@MA_DV", maDvBan));
                else ds = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSql, new SqlParameter("@MA_DV", maDvBan));
                int isDieuChinhCKTienDuong = 0;
                // The loop reads every returned row, so the order of rows does not matter for the
                // flag.
                foreach (DataRow dr2 in ds.Tables[0].Rows)
                {
                    // A non-empty URL passed by the caller always wins. Otherwise the first
                    // SYSPARA row that sets a non-empty value fills it, since later rows find the
                    // variable already set.
                    if (Common.CheckNullString(dr2["CODE"]) == "URL_WEB_TRA_CUU" && String.IsNullOrEmpty(glbUrlWebTraCuu))
                    {
                        glbUrlWebTraCuu = Common.CheckNullString(dr2["ECUSSTRING"]);
                    }
                    // Only the exact text "1" turns the flag on. The flag is read only when the
                    // TToan sign multiplier is worked out.
                    if (dr2["CODE"].ToString() == "DIEU_CHINH_CHIET_KHAU_TIEN_DUONG" && dr2["ECUSSTRING"].ToString() == "1")
                        isDieuChinhCKTienDuong = 1;
                }
                // The payment method comes from HINH_THUC_THANH_TOAN through its alias.
                // HINH_THUC_TT is the fallback when that is empty.
                string PTTThanhToan = dsrhd.Tables[0].Rows[0]["TEN_HINHTHUCTT"].ToString();
                if (String.IsNullOrEmpty(PTTThanhToan))
                    PTTThanhToan = dsrhd.Tables[0].Rows[0]["HINH_THUC_TT"].ToString();
                // Both statements run in one batch, so the extension rows come back as Tables[0]
                // and the STHUE tax table as Tables[1]. Changing the order of the statements would
                // swap them.
                string strSqlVat = string.Format(@"SELECT * FROM DHOADON_IMPORT_XML_VAT_EXTENSION where DHOADON_IMPORT_XMLID={0};SELECT * FROM STHUE;", dHoadonId);
                DataTable tblSTHUE = null;
                DataSet dsNgoaiLeTT = null;
                if (isSuDungTran == 0)
                {
                    dset299 = SqlHelper.ExecuteDataset(connection, CommandType.Text, strSql, new SqlParameter("@MA_DV", maDvBan));
                    dsNgoaiLeTT = SqlHelper.ExecuteDataset(connection, CommandType.Text, strSqlVat);
                }
                else
                {
                    dset299 = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSql, new SqlParameter("@MA_DV", maDvBan));
                    dsNgoaiLeTT = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSqlVat);
                }
                // dtVatConfig rows add extra LTSuat entries with their own stored totals. They are
                // used only when no goods line carries IS_GIAM_TRU_30.
                dtVatConfig = dsNgoaiLeTT.Tables[0];
                // tblSTHUE decides, for each rate, whether its plain percentage may be written. A
                // rate with no row where VAT matches and IS_XML=1 is written in the "KHAC:" form
                // instead.
                tblSTHUE = dsNgoaiLeTT.Tables[1];
                // An empty invoice-type name falls back to the value-added-tax invoice title.
                string Ten_Loai_Hoa_Don = dr["TEN_LOAI_HOA_DON"].ToString();
                if (string.IsNullOrEmpty(Ten_Loai_Hoa_Don))
                    Ten_Loai_Hoa_Don = "Hóa đơn giá trị gia tăng";
                // The XML is built as text. Names and addresses pass through
                // Common.ConvertXMLData. Codes, numbers, dates and the amount in words are
                // appended as they are, so the final LoadXml is where any malformed text surfaces.
                StringBuilder xmls = new StringBuilder("");
                xmls.Append("<?xml version='1.0' encoding='utf-8'?>");
                xmls.Append("<HDon>");
                xmls.Append("<DLHDon Id='data123'>");
                xmls.Append("<TTChung>");
                // PBan takes the version stored on the invoice type and falls back to "2.0.0".
                if (!String.IsNullOrEmpty(dr["PHIEN_BAN_XML"].ToString()))
                    xmls.Append("<PBan>" + dr["PHIEN_BAN_XML"].ToString() + "</PBan>");
                else
                    xmls.Append("<PBan>2.0.0</PBan>");
                xmls.Append("<THDon>" + Ten_Loai_Hoa_Don + "</THDon>");
                // Form, series and number are copied from the header row without escaping.
                xmls.Append("<KHMSHDon>" + dr["MAU_SO_HOA_DON"].ToString() + "</KHMSHDon>");
                xmls.Append("<KHHDon>" + dr["KY_HIEU_HOA_DON"].ToString() + "</KHHDon>");
                xmls.Append("<SHDon>" + dr["SO_HOA_DON"].ToString() + "</SHDon>");
                // A database NULL turns into "" through ToString, which yields an empty NLap
                // element. Otherwise the date is written as yyyy-MM-dd, for example 2024-03-05.
                if (dr["NGAY_HOA_DON"].ToString() != "")
                    xmls.Append("<NLap>" + Convert.ToDateTime(dr["NGAY_HOA_DON"]).ToString("yyyy-MM-dd") + "</NLap>");
                else
                    xmls.Append("<NLap></NLap>");

                // HDDCKPTQuan is written only for the "02" and "04" values, as 0 and 1
                // respectively.
                if (TypeTT32 == "02") xmls.Append("<HDDCKPTQuan>0</HDDCKPTQuan>");
                else if (TypeTT32 == "04") xmls.Append("<HDDCKPTQuan>1</HDDCKPTQuan>");
                // A non-VND currency is replaced by VND at rate 1 when the foreign total is
                // positive and the VND total exceeds it by more than 1. Example: USD with
                // TONG_TIEN_HANG_NT 1000 and TONG_TIEN_HANG 24000000 gives VND and 1. With
                // TONG_TIEN_HANG 1000.5 the stored USD code and TY_GIA are kept.
                if (dr["DONG_TIEN_THANH_TOAN"].ToString().ToUpper() != "VND" && Common.CheckNullNumber(dr["TONG_TIEN_HANG_NT"]) > 0 && Common.CheckNullNumber(dr["TONG_TIEN_HANG"]) > (Common.CheckNullNumber(dr["TONG_TIEN_HANG_NT"]) + 1))
                {
                    xmls.Append("<DVTTe>VND</DVTTe>");
                    xmls.Append("<TGia>1</TGia>");
                }
                else
                {
                    xmls.Append("<DVTTe>" + dr["DONG_TIEN_THANH_TOAN"].ToString() + "</DVTTe>");
                    // The rate is rounded to 2 decimals and printed with the en-US culture, so
                    // 23456.789 becomes 23456.79.
                    xmls.Append("<TGia>" + Math.Round(Common.CheckNullNumber(dr["TY_GIA"]), 2) + "</TGia>");
                }

                if (TypeTT32 != "05" && TypeTT32 != "06")
                {
                    // HTTToan is written for every layout except "05" and "06", and is escaped.
                    xmls.Append("<HTTToan>" + Common.ConvertXMLData(PTTThanhToan) + "</HTTToan>");
                }
                xmls.Append("<MSTTCGP>0100000000</MSTTCGP>");
                // tthaidc is compared with the TRANG_THAI_DIEU_CHINH_HOA_DON values throughout the
                // method. The trade-discount state column is optional; when it is absent
                // tthaidcCKT stays 0.
                int tthaidc = Common.CheckNullInt(dr["TRANG_THAI_DIEU_CHINH"]);
                int tthaidcCKT = 0;
                if (dsrhd.Tables[0].Columns.Contains("TRANG_THAI_DIEU_CHINH_CK_THUONG_MAI")) tthaidcCKT = Common.CheckNullInt(dr["TRANG_THAI_DIEU_CHINH_CK_THUONG_MAI"]);
                // strTTinKhac collects TTin entries for the TTKhac block of the current section.
                // It is cleared after each block is appended so that entries do not carry into the
                // next section.
                string strTTinKhac = "";
                // Only replacement and adjustment invoices get the TTHDLQuan block that describes
                // the invoice they refer to.
                if (tthaidc == (int)HOA_DON_THAY_THE || tthaidc == (int)HOA_DON_DIEU_CHINH)
                {
                    // LHDCLQuan starts at 3. It becomes 1 only when the referenced DHOADON row is
                    // found and its IS_TT68 is 3.
                    int isloaiHD32_GOC = 3;
                    // When DHOADONID_GOC holds a positive id, the original invoice is read by that
                    // id. Otherwise it is matched by form, series, number and seller tax code.
                    if (Common.CheckNullNumber(dr["DHOADONID_GOC"]) > 0)
                    {
                        strSql = "SELECT IS_TT68 from DHOADON where DHOADONID =@DHOADONID";
                        DataTable tbl = null;
                        if (isSuDungTran == 0) tbl = SqlHelper.ExecuteDataset(connection, CommandType.Text, strSql, new SqlParameter("@DHOADONID", dr["DHOADONID_GOC"])).Tables[0];
                        else tbl = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSql, new SqlParameter("@DHOADONID", dr["DHOADONID_GOC"])).Tables[0];
                        if (tbl.Rows.Count > 0 && Common.CheckNullInt(tbl.Rows[0]["IS_TT68"]) == 3) isloaiHD32_GOC = 1;
                    }
                    else
                    {
                        // If no row matches these four values, isloaiHD32_GOC keeps its default of
                        // 3.
                        strSql = "SELECT IS_TT68 from DHOADON where MAU_SO =@MAU_SO and KY_HIEU =@KY_HIEU and SO_HOA_DON=@SO_HOA_DON and BEN_BAN_MA_DV =@BEN_BAN_MA_DV";
                        DataTable tbl = null;
                        if (isSuDungTran == 0) tbl = SqlHelper.ExecuteDataset(connection, CommandType.Text, strSql,
                            new SqlParameter("@MAU_SO", dr["MAU_SO_GOC"].ToString()), new SqlParameter("@KY_HIEU", dr["KY_HIEU_GOC"].ToString()),
                            new SqlParameter("@SO_HOA_DON", dr["SO_HOA_DON_GOC"].ToString()), new SqlParameter("@BEN_BAN_MA_DV", dr["BEN_BAN_MA_SO_THUE"].ToString())).Tables[0];
                        else tbl = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSql,
                            new SqlParameter("@MAU_SO", dr["MAU_SO_GOC"].ToString()), new SqlParameter("@KY_HIEU", dr["KY_HIEU_GOC"].ToString()),
                            new SqlParameter("@SO_HOA_DON", dr["SO_HOA_DON_GOC"].ToString()), new SqlParameter("@BEN_BAN_MA_DV", dr["BEN_BAN_MA_SO_THUE"].ToString())).Tables[0];
                        if (tbl.Rows.Count > 0 && Common.CheckNullInt(tbl.Rows[0]["IS_TT68"]) == 3) isloaiHD32_GOC = 1;
                    }
                    xmls.Append("<TTHDLQuan>");
                    // TCHDon is 1 for a replacement and 2 for an adjustment.
                    xmls.Append("<TCHDon>" + (tthaidc == (int)HOA_DON_THAY_THE ? "1" : "2") + "</TCHDon>");
                    xmls.Append("<LHDCLQuan>" + isloaiHD32_GOC.ToString() + "</LHDCLQuan>");
                    xmls.Append("<KHMSHDCLQuan>" + dr["MAU_SO_GOC"].ToString() + "</KHMSHDCLQuan>");
                    xmls.Append("<KHHDCLQuan>" + dr["KY_HIEU_GOC"].ToString() + "</KHHDCLQuan>");
                    xmls.Append("<SHDCLQuan>" + dr["SO_HOA_DON_GOC"].ToString() + "</SHDCLQuan>");

                    // NLHDCLQuan is left out entirely when the original date is NULL.
                    if (dr["NGAY_HOA_DON_GOC"].ToString() != "")
                        xmls.Append("<NLHDCLQuan>" + Convert.ToDateTime(dr["NGAY_HOA_DON_GOC"]).ToString("yyyy-MM-dd") + "</NLHDCLQuan>");
                    xmls.Append("</TTHDLQuan>");
                }

                // The TTChung TTKhac list always starts with the Mã TC entry. The lookup URL
                // follows when one is known, then the numeric adjustment state.
                strTTinKhac += "<TTin><TTruong>Mã TC</TTruong><KDLieu>string</KDLieu><DLieu>XXXXXXXXXX</DLieu></TTin>";
                if (!String.IsNullOrEmpty(glbUrlWebTraCuu))
                {
                        // The URL is escaped because it may hold characters such as "&".
                        strTTinKhac = strTTinKhac + "<TTin><TTruong>DCTC</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.ConvertXMLData(glbUrlWebTraCuu) + "</DLieu></TTin>";
                }
                // The state is written as its integer value, for example "0" for an invoice with
                // no adjustment state set.
                strTTinKhac = strTTinKhac + "<TTin><TTruong>Trang thái DC</TTruong><KDLieu>string</KDLieu><DLieu>" + tthaidc.ToString() + "</DLieu></TTin>";

                if (!String.IsNullOrEmpty(strTTinKhac)) xmls.Append("<TTKhac>" + strTTinKhac + "</TTKhac>");
                // The cleared accumulator is reused for the seller section.
                strTTinKhac = "";
                xmls.Append("</TTChung>");
                xmls.Append("<NDHDon>");
                xmls.Append("<NBan>");
                // The seller name is escaped and trimmed. The tax code is only trimmed.
                xmls.Append("<Ten>" + Common.ConvertXMLData(dr["BEN_BAN_TEN_DON_VI"].ToString().Trim()) + "</Ten>");
                xmls.Append("<MST>" + dr["BEN_BAN_MA_SO_THUE"].ToString().Trim() + "</MST>");
                // Layouts other than "05" and "06" list the seller's address, phone, bank account,
                // bank name and fax as separate tags, each of which may be empty.
                if (TypeTT32 != "05" && TypeTT32 != "06")
                {
                    xmls.Append("<DChi>" + Common.ConvertXMLData(dr["BEN_BAN_DIA_CHI"].ToString().Trim()) + "</DChi>");
                    xmls.Append("<SDThoai>" + Common.ConvertXMLData(dr["BEN_BAN_DIEN_THOAI"].ToString().Trim()) + "</SDThoai>");
                    xmls.Append("<STKNHang>" + Common.ConvertXMLData(dr["BEN_BAN_TAI_KHOAN_NGAN_HANG"].ToString().Trim()) + "</STKNHang>");
                    xmls.Append("<TNHang>" + Common.ConvertXMLData(dr["BEN_BAN_TEN_NGAN_HANG"].ToString().Trim()) + "</TNHang>");

                    xmls.Append("<Fax>" + Common.ConvertXMLData(dr["BEN_BAN_FAX"].ToString().Trim()) + "</Fax>");
                }
                else
                {
                    // Layout "05" writes the dispatch-order number first. Layout "06" writes the
                    // contract number and date. Both use the export warehouse code as DChi.
                    if (TypeTT32 == "05")
                    {
                        xmls.Append("<LDDNBo>" + Common.ConvertXMLData(dr["LENH_DIEU_DONG_SO"].ToString().Trim()) + "</LDDNBo>");
                        xmls.Append("<DChi>" + Common.ConvertXMLData(dr["MA_KHO_XUAT"].ToString().Trim()) + "</DChi>");
                        xmls.Append("<HDSo>" + Common.ConvertXMLData(dr["SO_HOP_DONG_VAN_CHUYEN"].ToString().Trim()) + "</HDSo>");
                        if (dr["NGUOI_XUAT_HANG"].ToString().Trim() != "")
                            xmls.Append("<HVTNXHang>" + Common.ConvertXMLData(dr["NGUOI_XUAT_HANG"].ToString().Trim()) + "</HVTNXHang>");
                        xmls.Append("<TNVChuyen>" + Common.ConvertXMLData(dr["HO_TEN_NGUOI_VAN_CHUYEN"].ToString().Trim()) + "</TNVChuyen>");
                        xmls.Append("<PTVChuyen>" + Common.ConvertXMLData(dr["MA_PHUONG_TIEN_VAN_CHUYEN"].ToString().Trim()) + "</PTVChuyen>");
                    }
                    else
                    {
                        xmls.Append("<HDKTSo>" + Common.ConvertXMLData(dr["SO_HOP_DONG"].ToString().Trim()) + "</HDKTSo>");
                        if (dr["NGAY_HOP_DONG"].ToString() != "")
                            xmls.Append("<HDKTNgay>" + Convert.ToDateTime(dr["NGAY_HOP_DONG"]).ToString("yyyy-MM-dd") + "</HDKTNgay>");
                        xmls.Append("<DChi>" + Common.ConvertXMLData(dr["MA_KHO_XUAT"].ToString()) + "</DChi>");
                        if (dr["NGUOI_XUAT_HANG"].ToString().Trim() != "")
                            xmls.Append("<HVTNXHang>" + Common.ConvertXMLData(dr["NGUOI_XUAT_HANG"].ToString().Trim()) + "</HVTNXHang>");
                        xmls.Append("<TNVChuyen>" + Common.ConvertXMLData(dr["HO_TEN_NGUOI_VAN_CHUYEN"].ToString().Trim()) + "</TNVChuyen>");
                        xmls.Append("<HDSo>" + Common.ConvertXMLData(dr["SO_HOP_DONG_VAN_CHUYEN"].ToString().Trim()) + "</HDSo>");
                        xmls.Append("<PTVChuyen>" + Common.ConvertXMLData(dr["MA_PHUONG_TIEN_VAN_CHUYEN"].ToString().Trim()) + "</PTVChuyen>");
                    }
                    // Seller contact details for layouts 05 and 06 are packed as child tags, held
                    // as text in one BanMR DLieu. Empty parts are skipped.
                    string strBanMR = "<DC>" + Common.ConvertXMLData(dr["BEN_BAN_DIA_CHI"].ToString().Trim()) + "</DC>";
                    if (dr["BEN_BAN_DIEN_THOAI"].ToString().Trim() != "")
                        strBanMR = strBanMR + "<DT>" + Common.ConvertXMLData(dr["BEN_BAN_DIEN_THOAI"].ToString().Trim()) + "</DT>";
                    if (dr["BEN_BAN_NGAN_HANG_TEN"].ToString().Trim() != "")
                        strBanMR = strBanMR + "<NH>" + Common.ConvertXMLData(dr["BEN_BAN_NGAN_HANG_TEN"].ToString().Trim()) + "</NH>";
                    if (dr["BEN_BAN_NGAN_HANG_TAI_KHOAN"].ToString().Trim() != "")
                        strBanMR = strBanMR + "<TK>" + Common.ConvertXMLData(dr["BEN_BAN_NGAN_HANG_TAI_KHOAN"].ToString().Trim()) + "</TK>";
                    if (dr["BEN_BAN_FAX"].ToString().Trim() != "")
                        strBanMR = strBanMR + "<FX>" + Common.ConvertXMLData(dr["BEN_BAN_FAX"].ToString().Trim()) + "</FX>";
                    if (dr["LENH_DIEU_DONG_CUA"].ToString().Trim() != "")
                        strBanMR = strBanMR + "<LDD>" + Common.ConvertXMLData(dr["LENH_DIEU_DONG_CUA"].ToString().Trim()) + "</LDD>";
                    if (dr["LENH_DIEU_DONG_VE_VIEC"].ToString().Trim() != "")
                        strBanMR = strBanMR + "<VV>" + Common.ConvertXMLData(dr["LENH_DIEU_DONG_VE_VIEC"].ToString().Trim()) + "</VV>";
                    strTTinKhac = strTTinKhac + "<TTin><TTruong>BanMR</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.ConvertXMLData(strBanMR) + "</DLieu></TTin>";
                }
                // Only the "05" and "06" branches put a BanMR entry into the accumulator, so other
                // layouts write no seller TTKhac.
                if (!String.IsNullOrEmpty(strTTinKhac)) xmls.Append("<TTKhac>" + strTTinKhac + "</TTKhac>");
                strTTinKhac = "";
                xmls.Append("</NBan>");
                xmls.Append("<NMua>");
                // TenDonVi, DienThoai and BenMuaHoTen are trimmed, and BenMuaDiaChi goes through
                // Replace, before any null check. A null in any of them throws, and the method
                // returns "". Empty strings are fine.
                string TenDonVi = BenMuaTenDonVi;
                if (!string.IsNullOrEmpty(TenDonVi.Trim()))
                    xmls.Append("<Ten>" + Common.ConvertXMLData(TenDonVi.Trim()) + "</Ten>");
                // The buyer's MST is written only when supplied, so buyers without a tax code get
                // no MST tag.
                if (!string.IsNullOrEmpty(BenMuaMaSoThue))
                    xmls.Append("<MST>" + Common.ConvertXMLData(BenMuaMaSoThue.Trim()) + "</MST>");
                if (TypeTT32 != "05" && TypeTT32 != "06")
                {
                    // DChi is always written, even when empty, with line feeds removed so the
                    // address stays on one line.
                    xmls.Append("<DChi>" + Common.ConvertXMLData(BenMuaDiaChi.Replace("\n", "")) + "</DChi>");
                    // Customer code, phone and contact name are written only when non-empty, and
                    // also have line feeds removed.
                    if (!string.IsNullOrEmpty(BenMuaMa))
                        xmls.Append("<MKHang>" + Common.ConvertXMLData(BenMuaMa.Trim().Replace("\n", "")) + "</MKHang>");
                    if (!string.IsNullOrEmpty(DienThoai.Trim()))
                        xmls.Append("<SDThoai>" + Common.ConvertXMLData(DienThoai.Trim().Replace("\n", "")) + "</SDThoai>");
                    if (!string.IsNullOrEmpty(BenMuaHoTen.Trim()))
                        xmls.Append("<HVTNMHang>" + Common.ConvertXMLData(BenMuaHoTen.Trim().Replace("\n", "")) + "</HVTNMHang>");
                    if (!string.IsNullOrEmpty(SoTaiKhoan))
                        xmls.Append("<STKNHang>" + Common.ConvertXMLData(SoTaiKhoan.Trim()) + "</STKNHang>");
                    if (!string.IsNullOrEmpty(TenNganHang))
                        xmls.Append("<TNHang>" + Common.ConvertXMLData(TenNganHang.Trim()) + "</TNHang>");
                }
                else
                {
                    // For "05" and "06" the buyer side is the receiving warehouse and receiver
                    // name, read from the header row instead of the parameters.
                    if (TypeTT32 == "05")
                    {
                        xmls.Append("<DChi>" + Common.ConvertXMLData(dr["MA_KHO_NHAP"].ToString().Trim()) + "</DChi>");
                        if (dr["NGUOI_NHAP_HANG"].ToString().Trim() != "")
                            xmls.Append("<HVTNNHang>" + Common.ConvertXMLData(dr["NGUOI_NHAP_HANG"].ToString().Trim()) + "</HVTNNHang>");
                    }
                    else
                    {
                        if (dr["NGUOI_NHAP_HANG"].ToString().Trim() != "")
                            xmls.Append("<HVTNNHang>" + Common.ConvertXMLData(dr["NGUOI_NHAP_HANG"].ToString().Trim()) + "</HVTNNHang>");
                        xmls.Append("<DChi>" + Common.ConvertXMLData(dr["MA_KHO_NHAP"].ToString().Trim()) + "</DChi>");
                    }
                }
                if (!String.IsNullOrEmpty(strTTinKhac)) xmls.Append("<TTKhac>" + strTTinKhac + "</TTKhac>");
                strTTinKhac = "";
                xmls.Append("</NMua>");

                // ktraHHDV records whether any goods line has a nature code other than "4". An
                // adjustment invoice writes THTTLTSuat only when this is true.
                bool ktraHHDV = false;
                // When every group was removed by HAVING, or no lines exist, the DSHHDVu element
                // is omitted.
                if (dstctu.Tables[0].Rows.Count > 0)
                {
                    xmls.Append("<DSHHDVu>");
                    foreach (DataRow dr1 in dstctu.Tables[0].Rows)
                    {
                        xmls.Append("<HHDVu>");
                        // TChat starts at "1". A line whose summed amount was negative becomes
                        // "3", except on an adjustment invoice.
                        string TChat = "1";
                        if (dr1["IS_DIEU_CHINH"].ToString() == "-1" && tthaidc != (int)HOA_DON_DIEU_CHINH) TChat = "3";
                        // Any positive TINH_CHAT replaces the value chosen just above, and the
                        // line query supplies 1 for TINH_CHAT on every row.
                        if (dstctu.Tables[0].Columns.Contains("TINH_CHAT")
                            && Common.CheckNullInt(dr1["TINH_CHAT"]) > 0) TChat = dr1["TINH_CHAT"].ToString();
                        // In either discount-adjustment state, every line that is not "4" is
                        // forced to "3", unless the invoice itself is an adjustment invoice.
                        if ((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU) && TChat != "4" && tthaidc != (int)HOA_DON_DIEU_CHINH) TChat = "3";
                        // Lines with nature "4" carry no amount or rate below, so they do not
                        // count as goods for the summary check.
                        if (TChat != "4") ktraHHDV = true;
                        xmls.Append("<TChat>" + TChat + "</TChat>");
                        // STT is the ROW_NUMBER value, so lines are numbered 1 to n in the order
                        // the query returned them.
                        if (dr1["STT"].ToString() != "")
                            xmls.Append("<STT>" + dr1["STT"].ToString() + "</STT>");
                        if (!string.IsNullOrEmpty(dr1["MA_HANG"].ToString().Trim()))
                            xmls.Append("<MHHDVu>" + Common.ConvertXMLData(dr1["MA_HANG"].ToString().Trim()) + "</MHHDVu>");
                        xmls.Append("<THHDVu>" + Common.ConvertXMLData(dr1["TEN_HANG"].ToString().Trim()) + "</THHDVu>");
                        // The unit name comes from the SDVT join. A unit code with no match in
                        // SDVT leaves DVTinh out.
                        string Ten_DVT = dr1["TEN_DVT2"].ToString().Trim();
                        if (!string.IsNullOrEmpty(Ten_DVT))
                            xmls.Append("<DVTinh>" + Common.ConvertXMLData(Ten_DVT) + "</DVTinh>");

                        // Quantity and price are made positive and rounded to 6 decimals, so 2.5
                        // is written as "2.5". A NULL omits the tag.
                        if (!(dr1["SO_LUONG"] == System.DBNull.Value))
                        {
                            xmls.Append("<SLuong>" + Math.Round(Math.Abs(Common.CheckNullNumber(dr1["SO_LUONG"])), 6).ToString() + "</SLuong>");
                        }
                        if (!(dr1["DON_GIA"] == System.DBNull.Value))
                        {
                            xmls.Append("<DGia>" + Math.Round(Math.Abs(Common.CheckNullNumber(dr1["DON_GIA"])), 6).ToString() + "</DGia>");
                        }

                        // Lines of nature "4" get neither ThTien nor TSuat.
                        if (TChat != "4")
                        {
                            xmls.Append("<ThTien>" + Math.Round(Math.Abs(Common.CheckNullNumber(dr1["THANH_TIEN"])), 6).ToString() + "</ThTien>");
                            if (TypeTT32 == "01" || TypeTT32 == "03" || TypeTT32 == "11")
                            {
                                // TSuat defaults to "KHAC" and stays so for a negative rate other
                                // than -1 and -2. A rate of 0 or more starts as the plain
                                // percentage, for example "10%".
                                string strThueHH = "KHAC";   //tinh_thue_hang_hoa
                                string Vatc = Common.CheckNullString(dr1["VAT"]);
                                int IS_GIAM_TRU_30 = Common.CheckNullInt(dr1["IS_GIAM_TRU_30"]);
                                if (Common.CheckNullDecimal(Vatc) >= 0)
                                {
                                    strThueHH = Vatc + "%";
                                    if (IS_GIAM_TRU_30 > 0)
                                    {
                                        // The reduced rate is the line rate cut by IS_GIAM_TRU_30
                                        // percent. Example: VAT 10 with IS_GIAM_TRU_30 20 gives
                                        // (80×10)/100 = 8, written "8%". VAT 10 with 30 gives 7,
                                        // which has no "." and becomes "KHAC:07.00%".
                                        decimal dvat30 = (((100 - IS_GIAM_TRU_30) * Common.CheckNullDecimal(Vatc)) / 100);
                                        if (dvat30 == 8) strThueHH = Common.CheckNullInt(dvat30).ToString() + "%";
                                        else
                                        {
                                            int viTriCham = dvat30.ToString().IndexOf(".");
                                            string strPhanNguyen = "";
                                            string strPhanThapPhan = "";
                                            if (viTriCham >= 0)
                                            {
                                                strPhanNguyen = "0" + dvat30.ToString().Substring(0, viTriCham);
                                                strPhanThapPhan = dvat30.ToString().Substring(viTriCham + 1, dvat30.ToString().Length - viTriCham - 1);
                                                // A single decimal digit is padded to two. Example:
                                                // VAT 5 with IS_GIAM_TRU_30 30 gives 3.5, split as
                                                // "0"+"3" and "5"+"0", giving "KHAC:03.50%".
                                                strPhanThapPhan += strPhanThapPhan.Length <= 1 ? "0" : "";
                                            }
                                            else
                                            {
                                                strPhanNguyen = "0" + dvat30.ToString();
                                                strPhanThapPhan = "00";
                                            }
                                            strThueHH = "KHAC:" + strPhanNguyen + "." + strPhanThapPhan + "%";
                                        }
                                    }
                                    else if (tblSTHUE.Rows.Count > 0)
                                    {
                                        // With no reduction, the rate keeps its plain form only if
                                        // STHUE has a row for that VAT with IS_XML=1. Otherwise it
                                        // gets the KHAC form: a missing rate "8" becomes
                                        // "KHAC:08.00%". When tblSTHUE is empty, the plain "8%"
                                        // stays.
                                        DataRow[] dr2 = tblSTHUE.Select("VAT=" + Vatc + " AND IS_XML=1");
                                        if (dr2.Length == 0)
                                        {
                                            int viTriCham = Vatc.IndexOf(".");
                                            string strPhanNguyen = "";
                                            string strPhanThapPhan = "";
                                            if (viTriCham >= 0)
                                            {
                                                strPhanNguyen = "0" + Vatc.Substring(0, viTriCham);
                                                strPhanThapPhan = Vatc.Substring(viTriCham + 1, Vatc.Length - viTriCham - 1);
                                                strPhanThapPhan += strPhanThapPhan.Length <= 1 ? "0" : "";
                                            }
                                            else
                                            {
                                                strPhanNguyen = "0" + Vatc;
                                                strPhanThapPhan = "00";
                                            }
                                            strThueHH = "KHAC:" + strPhanNguyen + "." + strPhanThapPhan + "%";
                                        }
                                    }
                                }
                                else if (Common.CheckNullDecimal(Vatc) == -1) strThueHH = "KCT";
                                else if (Common.CheckNullDecimal(Vatc) == -2) strThueHH = "KKKNT";
                                // Negative rates are codes: -1 gives KCT and -2 gives KKKNT. TSuat
                                // is written only for layouts "01", "03" and "11".
                                xmls.Append("<TSuat>" + strThueHH + "</TSuat>");
                            }
                
                        }

                        // TCDChinh marks the direction of each line on adjustment and discount
                        // invoices: 2 when isDieuChinhHH is -1 and 1 when it is 1. Lines with
                        // nature "4" get none.
                        string strTTinKhacHH = "";
                        int isDieuChinhHH = Common.CheckNullInt(dr1["IS_DIEU_CHINH"]);
                        // In a discount state every line counts as a decrease, so only TCDChinh 2
                        // can be written in the invoice-level discount state.
                        if (tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU)
                            isDieuChinhHH = -1;

                        if (isDieuChinhHH != 0 && (tthaidc == (int)HOA_DON_DIEU_CHINH || tthaidc == (int)HOA_DON_DC_CHIET_KHAU) && TChat != "4")
                            if (isDieuChinhHH == -1) strTTinKhacHH = "<TTin><TTruong>TCDChinh</TTruong><KDLieu>numeric</KDLieu><DLieu>2</DLieu></TTin>";
                            else if (isDieuChinhHH == 1) strTTinKhacHH = "<TTin><TTruong>TCDChinh</TTruong><KDLieu>numeric</KDLieu><DLieu>1</DLieu></TTin>";

                        // The line's tax amount goes into TTKhac as a positive number rounded to 6
                        // decimals, for example 80000.
                        if (((TypeTT32 == "01" || TypeTT32 == "03" || TypeTT32 == "11") && TChat != "4"))
                        {
                            strTTinKhacHH = strTTinKhacHH + "<TTin><TTruong>Tiền thuế</TTruong><KDLieu>numeric</KDLieu><DLieu>" + Math.Round(Math.Abs(Common.CheckNullNumber(dr1["VAT_TIEN"])), 6).ToString() + "</DLieu></TTin>";
                        }
                        // A line gets a TTKhac block only when TCDChinh or the tax entry was
                        // produced.
                        if (!String.IsNullOrEmpty(strTTinKhacHH)) xmls.Append("<TTKhac>" + strTTinKhacHH + "</TTKhac>");
                        xmls.Append("</HHDVu>");
                    }
                    xmls.Append("</DSHHDVu>");
                }
                // TToan is written for every layout except "05" and "06". The sign multiplier
                // computed next applies to every amount inside it.
                if (TypeTT32 != "05" && TypeTT32 != "06")
                {
                    // Sign multiplier for every amount in TToan, including the rate summaries. It
                    // is -1 in three cases: state 9; discount state 9 without state 5; or discount
                    // state 9 with state 5 when TONG_TIEN_HANG or TONG_TIEN_THANH_TOAN is positive. In
                    // state 9 the amounts are also passed through Math.Abs first, so 1,000,000 and
                    // -1,000,000 both come out as -1000000. When SYSPARA sets
                    // DIEU_CHINH_CHIET_KHAU_TIEN_DUONG to "1", the multiplier stays 1, and the
                    // same amount comes out as 1000000.
                    int iSignOn = 1;
                    if (isDieuChinhCKTienDuong == 0)
                    {
                        if (tthaidc == (int)HOA_DON_DC_CHIET_KHAU || (tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU && tthaidc != (int)HOA_DON_DIEU_CHINH))
                            iSignOn = -1;
                        else if (tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU && tthaidc == (int)HOA_DON_DIEU_CHINH && (Common.CheckNullNumber(dr["TONG_TIEN_HANG"]) > 0 || Common.CheckNullNumber(dr["TONG_TIEN_THANH_TOAN"]) > 0))
                            iSignOn = -1;
                    }
                    // Inside TToan, the per-rate summaries come first, then the grand totals,
                    // fees, discount and payable amounts.
                    xmls.Append("<TToan>");

                    if (TypeTT32 == "01" || TypeTT32 == "03" || TypeTT32 == "11")
                    {
                        // Non-adjustment invoices always get THTTLTSuat. Adjustment invoices get
                        // it only when they have goods lines and at least one is not "4".
                        if (tthaidc != (int)HOA_DON_DIEU_CHINH || (tthaidc == (int)HOA_DON_DIEU_CHINH && dstctu.Tables[0].Rows.Count > 0 && ktraHHDV))
                        {
                            xmls.Append("<THTTLTSuat>");
                            // The filter compares the VAT column numerically, so only rows whose
                            // rate code is -2 are summed for KKKNT.
                            DataRow[] drr = dstctu.Tables[0].Select("VAT=-2");
                            if (drr.Length != 0)
                            {
                                decimal dThtienKKKNT = 0;
                                dThtienKKKNT = 0;
                                for (int i = 0; i < drr.Length; i++)
                                {
                                    // Each amount was made positive by the query, so the sign is
                                    // rebuilt per row. It stays 1 outside adjustment invoices, and
                                    // takes the row's IS_DIEU_CHINH on an adjustment invoice.
                                    // Example: +300000 and a -1 row of 100000 sum to 200000.
                                    int isDieuChinhKKKNT = 1;
                                    if (tthaidc == (int)HOA_DON_DIEU_CHINH && Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) != 0)
                                        isDieuChinhKKKNT = Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]);
                                    if (Common.CheckNullInt(drr[i]["TINH_CHAT"]) == 3) isDieuChinhKKKNT = -1;
                                    dThtienKKKNT += Common.CheckNullNumberD(drr[i]["THANH_TIEN"]) * isDieuChinhKKKNT;
                                }
                                xmls.Append("<LTSuat><TSuat>KKKNT</TSuat>");
                                // The sum is made positive in either discount state, then
                                // multiplied by the sign, rounded to 6 decimals and printed with
                                // the en-US culture. Zero tax is written as a literal for this
                                // rate.
                                xmls.Append("<ThTien>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThtienKKKNT) : dThtienKKKNT) * iSignOn, 6).ToString() + "</ThTien>");
                                xmls.Append("<TThue>0</TThue>");
                                xmls.Append("</LTSuat>");
                            }
                            // KCT lines, with rate code -1, are summed with the same sign rules as
                            // KKKNT.
                            drr = dstctu.Tables[0].Select("VAT=-1");
                            if (drr.Length > 0)
                            {
                                decimal dThtienKCT = 0;
                                dThtienKCT = 0;
                                for (int i = 0; i < drr.Length; i++)
                                {
                                    int isDieuChinhKCT = 1;
                                    if (tthaidc == (int)HOA_DON_DIEU_CHINH && Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) != 0)
                                        isDieuChinhKCT = Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]);
                                    if (Common.CheckNullInt(drr[i]["TINH_CHAT"]) == 3) isDieuChinhKCT = -1;
                                    dThtienKCT += Common.CheckNullNumberD(drr[i]["THANH_TIEN"]) * isDieuChinhKCT;
                                }
                                xmls.Append("<LTSuat><TSuat>KCT</TSuat>");
                                xmls.Append("<ThTien>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThtienKCT) : dThtienKCT) * iSignOn, 6).ToString() + "</ThTien>");
                                xmls.Append("<TThue>0</TThue>");
                                xmls.Append("</LTSuat>");
                            }
                            // The 0% group uses TONG_TIEN_HANG0 from the header when it is
                            // non-zero. Otherwise it sums the 0% lines with the same sign rules.
                            drr = dstctu.Tables[0].Select("VAT=0");
                            if (drr.Length != 0)
                            {
                                decimal dThtien0 = 0;
                                dThtien0 = 0;
                                if (Common.CheckNullNumberD(dr["TONG_TIEN_HANG0"]) != 0)
                                {
                                    dThtien0 = Common.CheckNullNumberD(dr["TONG_TIEN_HANG0"]);
                                }
                                else
                                {
                                    for (int i = 0; i < drr.Length; i++)
                                    {
                                        int isDieuChinh0 = 1;
                                        if (tthaidc == (int)HOA_DON_DIEU_CHINH && Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) != 0)
                                            isDieuChinh0 = Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]);
                                        if (Common.CheckNullInt(drr[i]["TINH_CHAT"]) == 3) isDieuChinh0 = -1;
                                        dThtien0 += Common.CheckNullNumberD(drr[i]["THANH_TIEN"]) * isDieuChinh0;
                                    }
                                }
                                xmls.Append("<LTSuat><TSuat>0%</TSuat>");
                                xmls.Append("<ThTien>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThtien0) : dThtien0) * iSignOn, 6).ToString() + "</ThTien>");
                                xmls.Append("<TThue>0</TThue>");
                                xmls.Append("</LTSuat>");
                            }

                            // The summaries take one of two routes. Without any reduced line they
                            // write plain 5% and 10% groups plus the extension rows. When at least
                            // one line carries IS_GIAM_TRU_30 they write reduced-rate groups
                            // instead.
                            DataRow[] drDK = dstctu.Tables[0].Select("IS_GIAM_TRU_30>0");
                            if (drDK.Length == 0)
                            {
                                // For 5%, non-zero header totals (TONG_TIEN_HANG5 and TONG_VAT5)
                                // are used as they are. Only a total that is zero is rebuilt from
                                // the 5% lines.
                                drr = dstctu.Tables[0].Select("VAT=5");
                                if (drr.Length != 0)
                                {
                                    decimal dThtien5 = 0;
                                    decimal dTVat5 = 0;
                                    dThtien5 = Common.CheckNullNumberD(dr["TONG_TIEN_HANG5"]);
                                    dTVat5 = Common.CheckNullNumberD(dr["TONG_VAT5"]);
                                    if (dThtien5 == 0 || dTVat5 == 0)
                                    {
                                        // Each flag is fixed before the loop, so a total that
                                        // starts non-zero is never added to.
                                        bool tthien5 = (dThtien5 == 0), tvat5 = (dTVat5 == 0);
                                        for (int i = 0; i < drr.Length; i++)
                                        {
                                            int isDieuChinh5 = 1;
                                            // Unlike the 0%, KCT and KKKNT groups, the 5% and 10%
                                            // groups take the sign of IS_DIEU_CHINH on every
                                            // invoice, not only on adjustments. A line whose
                                            // summed amount was negative therefore subtracts:
                                            // 400000 (+1) and 100000 (-1) give 300000.
                                            if (Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) != 0 &&
                                                (Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) == 1 || Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) == -1))
                                                isDieuChinh5 = Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]);
                                            if (tthaidc == (int)HOA_DON_DIEU_CHINH && Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) != 0)
                                                isDieuChinh5 = Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]);
                                            if (Common.CheckNullInt(drr[i]["TINH_CHAT"]) == 3) isDieuChinh5 = -1;
                                            if (tvat5) dTVat5 += Common.CheckNullNumberD(drr[i]["VAT_TIEN"]) * isDieuChinh5;
                                            if (tthien5) dThtien5 += Common.CheckNullNumberD(drr[i]["THANH_TIEN"]) * isDieuChinh5;
                                        }
                                    }
                                    xmls.Append("<LTSuat><TSuat>5%</TSuat>");
                                    xmls.Append("<ThTien>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThtien5) : dThtien5) * iSignOn, 6).ToString() + "</ThTien>");
                                    xmls.Append("<TThue>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dTVat5) : dTVat5) * iSignOn, 6).ToString() + "</TThue>");
                                    xmls.Append("</LTSuat>");
                                }

                                // The 10% group reads the amount from TONG_TIEN_HANG10 and the tax
                                // from TONG_VAT, the alias of TIEN_THUE_VAT. Either one that is
                                // zero is rebuilt from the 10% lines.
                                drr = dstctu.Tables[0].Select("VAT=10");
                                if (drr.Length != 0)
                                {
                                    decimal dTVat10 = 0;
                                    decimal dThtien10 = 0;
                                    dThtien10 = Common.CheckNullNumberD(dr["TONG_TIEN_HANG10"]);
                                    // Example: TONG_VAT 120000 and TONG_TIEN_HANG10 0 keep the tax
                                    // at 120000 while ThTien is summed from the lines.
                                    dTVat10 = Common.CheckNullNumberD(dr["TONG_VAT"]);
                                    if (dThtien10 == 0 || dTVat10 == 0)
                                    {
                                        bool tthien10 = (dThtien10 == 0), tvat10 = (dTVat10 == 0);
                                        for (int i = 0; i < drr.Length; i++)
                                        {
                                            int isDieuChinh10 = 1;
                                            if (Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) != 0 &&
                                                (Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) == 1 || Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) == -1))
                                                isDieuChinh10 = Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]);
                                            if (tthaidc == (int)HOA_DON_DIEU_CHINH && Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) != 0)
                                                isDieuChinh10 = Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]);
                                            if (Common.CheckNullInt(drr[i]["TINH_CHAT"]) == 3) isDieuChinh10 = -1;
                                            if (tvat10) dTVat10 += Common.CheckNullNumberD(drr[i]["VAT_TIEN"]) * isDieuChinh10;
                                            if (tthien10) dThtien10 += Common.CheckNullNumberD(drr[i]["THANH_TIEN"]) * isDieuChinh10;
                                        }
                                    }
                                    xmls.Append("<LTSuat><TSuat>10%</TSuat>");
                                    xmls.Append("<ThTien>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThtien10) : dThtien10) * iSignOn, 6).ToString() + "</ThTien>");
                                    xmls.Append("<TThue>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dTVat10) : dTVat10) * iSignOn, 6).ToString() + "</TThue>");
                                    xmls.Append("</LTSuat>");
                                }

                                // Each extension row adds one more summary, with its amount and
                                // tax copied from that row instead of from the goods lines.
                                if (dtVatConfig.Rows.Count > 0)
                                {
                                    foreach (DataRow drX in dtVatConfig.Rows)
                                    {
                                        decimal phtramThue = Common.CheckNullNumberD(drX["VAT"]);
                                        string stthue = "";
                                        // A rate listed in STHUE with IS_XML=1 is written as its
                                        // integer part, so 8 gives "8". Other rates use the KHAC
                                        // form; for example a rate stored as 3.50 gives
                                        // "KHAC:03.50". The "%" is added when the tag is written.
                                        DataRow[] drXT = tblSTHUE.Select("VAT=" + phtramThue.ToString() + " AND IS_XML=1");
                                        if (drXT.Length != 0) stthue = Common.CheckNullInt(phtramThue).ToString();
                                        else
                                        {
                                            int viTriCham = phtramThue.ToString().IndexOf(".");
                                            string strPhanNguyen = "";
                                            string strPhanThapPhan = "";
                                            if (viTriCham >= 0)
                                            {
                                                strPhanNguyen = "0" + phtramThue.ToString().Substring(0, viTriCham);
                                                strPhanThapPhan = phtramThue.ToString().Substring(viTriCham + 1, phtramThue.ToString().Length - viTriCham - 1);
                                                strPhanThapPhan += strPhanThapPhan.Length <= 1 ? "0" : "";
                                            }
                                            else
                                            {
                                                strPhanNguyen = "0" + phtramThue.ToString();
                                                strPhanThapPhan = "00";
                                            }
                                            stthue = "KHAC:" + strPhanNguyen + "." + strPhanThapPhan;
                                        }

                                        // These stored totals still go through the same Abs and
                                        // sign rules as the computed groups.
                                        double dxThtien = Common.CheckNullNumber(drX["TONG_TIEN_HANG"]);
                                        double dxThuevat = Common.CheckNullNumber(drX["TONG_TIEN_THUE"]);

                                        xmls.Append("<LTSuat><TSuat>" + stthue + "%</TSuat>");
                                        xmls.Append("<ThTien>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dxThtien) : dxThtien) * iSignOn, 6).ToString() + "</ThTien>");
                                        xmls.Append("<TThue>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dxThuevat) : dxThuevat) * iSignOn, 6).ToString() + "</TThue>");
                                        xmls.Append("</LTSuat>");

                                    }
                                }
                                    
                            }
                            else
                            {
                                // lay luot T5,T10
                                drr = dstctu.Tables[0].Select("VAT=5");
                                // On the reduced route, a 5% group whose lines carry no reduction
                                // behaves as on the plain route and may use the header totals.
                                if (drr.Length != 0)
                                {
                                    // If some 5% lines are reduced, only the unreduced 5% lines
                                    // are summed here, always from the lines and never from the
                                    // header. The reduced ones are written later under their
                                    // reduced rate.
                                    DataRow[] drX1 = dstctu.Tables[0].Select("VAT=5 and IS_GIAM_TRU_30>0");
                                    if (drX1.Length == 0)
                                    {
                                        decimal dThtien5 = 0;
                                        decimal dTVat5 = 0;
                                        dThtien5 = Common.CheckNullNumberD(dr["TONG_TIEN_HANG5"]);
                                        dTVat5 = Common.CheckNullNumberD(dr["TONG_VAT5"]);
                                        if (dThtien5 == 0 || dTVat5 == 0)
                                        {
                                            bool tthien5 = (dThtien5 == 0), tvat5 = (dTVat5 == 0);
                                            for (int i = 0; i < drr.Length; i++)
                                            {
                                                int isDieuChinh5 = 1;
                                                if (Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) != 0 &&
                                                    (Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) == 1 || Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) == -1))
                                                    isDieuChinh5 = Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]);
                                                if (tthaidc == (int)HOA_DON_DIEU_CHINH && Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) != 0)
                                                    isDieuChinh5 = Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]);
                                                if (Common.CheckNullInt(drr[i]["TINH_CHAT"]) == 3) isDieuChinh5 = -1;
                                                if (tvat5) dTVat5 += Common.CheckNullNumberD(drr[i]["VAT_TIEN"]) * isDieuChinh5;
                                                if (tthien5) dThtien5 += Common.CheckNullNumberD(drr[i]["THANH_TIEN"]) * isDieuChinh5;
                                            }
                                        }
                                        xmls.Append("<LTSuat><TSuat>5%</TSuat>");
                                        xmls.Append("<ThTien>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThtien5) : dThtien5) * iSignOn, 6).ToString() + "</ThTien>");
                                        xmls.Append("<TThue>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dTVat5) : dTVat5) * iSignOn, 6).ToString() + "</TThue>");
                                        xmls.Append("</LTSuat>");
                                    }
                                    else
                                    {
                                        // A NULL IS_GIAM_TRU_30 counts as unreduced, like 0.
                                        DataRow[] drX = dstctu.Tables[0].Select("VAT=5 and (IS_GIAM_TRU_30=0 or IS_GIAM_TRU_30 is null)");
                                        if (drX.Length != 0)
                                        {
                                            decimal dThtien5 = 0;
                                            decimal dTVat5 = 0;
                                            for (int i = 0; i < drX.Length; i++)
                                            {
                                                int isDieuChinh5 = 1;
                                                if (Common.CheckNullInt(drX[i]["IS_DIEU_CHINH"]) != 0 &&
                                                    (Common.CheckNullInt(drX[i]["IS_DIEU_CHINH"]) == 1 || Common.CheckNullInt(drX[i]["IS_DIEU_CHINH"]) == -1))
                                                    isDieuChinh5 = Common.CheckNullInt(drX[i]["IS_DIEU_CHINH"]);
                                                if (tthaidc == (int)HOA_DON_DIEU_CHINH && Common.CheckNullInt(drX[i]["IS_DIEU_CHINH"]) != 0)
                                                    isDieuChinh5 = Common.CheckNullInt(drX[i]["IS_DIEU_CHINH"]);
                                                if (Common.CheckNullInt(drX[i]["TINH_CHAT"]) == 3) isDieuChinh5 = -1;
                                                dTVat5 += Common.CheckNullNumberD(drX[i]["VAT_TIEN"]) * isDieuChinh5;
                                                dThtien5 += Common.CheckNullNumberD(drX[i]["THANH_TIEN"]) * isDieuChinh5;
                                            }
                                            xmls.Append("<LTSuat><TSuat>5%</TSuat>");
                                            xmls.Append("<ThTien>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThtien5) : dThtien5) * iSignOn, 6).ToString() + "</ThTien>");
                                            xmls.Append("<TThue>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dTVat5) : dTVat5) * iSignOn, 6).ToString() + "</TThue>");
                                            xmls.Append("</LTSuat>");
                                        }
                                    }
                                }

                                // The 10% group on the reduced route is always summed from its
                                // lines. The header TONG_TIEN_HANG10 and TONG_VAT are not
                                // consulted here.
                                drr = dstctu.Tables[0].Select("VAT=10");
                                if (drr.Length != 0)
                                {
                                    DataRow[] drX1 = dstctu.Tables[0].Select("VAT=10 and IS_GIAM_TRU_30>0");
                                    if (drX1.Length == 0)
                                    {
                                        decimal dTVat10 = 0;
                                        decimal dThtien10 = 0;

                                        // Both totals start at zero and every 10% line is added
                                        // with its sign.
                                        for (int i = 0; i < drr.Length; i++)
                                        {
                                            int isDieuChinh10 = 1;
                                            if (Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) != 0 &&
                                                (Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) == 1 || Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) == -1))
                                                isDieuChinh10 = Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]);
                                            if (tthaidc == (int)HOA_DON_DIEU_CHINH && Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]) != 0)
                                                isDieuChinh10 = Common.CheckNullInt(drr[i]["IS_DIEU_CHINH"]);
                                            if (Common.CheckNullInt(drr[i]["TINH_CHAT"]) == 3) isDieuChinh10 = -1;
                                            dTVat10 += Common.CheckNullNumberD(drr[i]["VAT_TIEN"]) * isDieuChinh10;
                                            dThtien10 += Common.CheckNullNumberD(drr[i]["THANH_TIEN"]) * isDieuChinh10;
                                        }

                                        xmls.Append("<LTSuat><TSuat>10%</TSuat>");
                                        xmls.Append("<ThTien>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThtien10) : dThtien10) * iSignOn, 6).ToString() + "</ThTien>");
                                        xmls.Append("<TThue>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dTVat10) : dTVat10) * iSignOn, 6).ToString() + "</TThue>");
                                        xmls.Append("</LTSuat>");
                                    }
                                    else
                                    {

                                        // Only the unreduced 10% lines are summed when some 10%
                                        // lines are reduced.
                                        DataRow[] drX = dstctu.Tables[0].Select("VAT=10 and (IS_GIAM_TRU_30=0 or IS_GIAM_TRU_30 is null)");
                                        if (drX.Length != 0)
                                        {
                                            decimal dThtien10 = 0;
                                            decimal dTVat10 = 0;
                                            for (int i = 0; i < drX.Length; i++)
                                            {
                                                int isDieuChinh10 = 1;
                                                if (Common.CheckNullInt(drX[i]["IS_DIEU_CHINH"]) != 0 &&
                                                    (Common.CheckNullInt(drX[i]["IS_DIEU_CHINH"]) == 1 || Common.CheckNullInt(drX[i]["IS_DIEU_CHINH"]) == -1))
                                                    isDieuChinh10 = Common.CheckNullInt(drX[i]["IS_DIEU_CHINH"]);
                                                if (tthaidc == (int)HOA_DON_DIEU_CHINH && Common.CheckNullInt(drX[i]["IS_DIEU_CHINH"]) != 0)
                                                    isDieuChinh10 = Common.CheckNullInt(drX[i]["IS_DIEU_CHINH"]);
                                                if (Common.CheckNullInt(drX[i]["TINH_CHAT"]) == 3) isDieuChinh10 = -1;
                                                dTVat10 += Common.CheckNullNumberD(drX[i]["VAT_TIEN"]) * isDieuChinh10;
                                                dThtien10 += Common.CheckNullNumberD(drX[i]["THANH_TIEN"]) * isDieuChinh10;
                                            }
                                            xmls.Append("<LTSuat><TSuat>10%</TSuat>");
                                            xmls.Append("<ThTien>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThtien10) : dThtien10) * iSignOn, 6).ToString() + "</ThTien>");
                                            xmls.Append("<TThue>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dTVat10) : dTVat10) * iSignOn, 6).ToString() + "</TThue>");
                                            xmls.Append("</LTSuat>");
                                        }
                                    }
                                }


                                // drDK is non-empty on this route, so its first row exists. Its
                                // reduction percentage is used for every reduced group below.
                                // Lines with a different percentage are not matched by the filters
                                // that follow.
                                int iGT30 = Common.CheckNullInt(drDK[0]["IS_GIAM_TRU_30"]);

                                // When every line is reduced, a single summary is written with the
                                // rate and percentage of the first reduced line.
                                if (drDK.Length == dstctu.Tables[0].Rows.Count)
                                {
                                    // The rate is read as an integer, so only whole-number rates
                                    // give the expected label.
                                    int iVat = Common.CheckNullInt(drDK[0]["VAT"]);
                                    string stthue = "";
                                    // Example: VAT 10 and IS_GIAM_TRU_30 20 give 8 and the label
                                    // "8%". VAT 5 and 30 give 3.5 and the label "KHAC:03.50%".
                                    decimal dvat30 = (Convert.ToDecimal((100 - iGT30) * iVat) / 100);
                                    if (dvat30 == 8) stthue = Common.CheckNullInt(dvat30).ToString();
                                    else
                                    {
                                        int viTriCham = dvat30.ToString().IndexOf(".");
                                        string strPhanNguyen = "";
                                        string strPhanThapPhan = "";
                                        if (viTriCham >= 0)
                                        {
                                            strPhanNguyen = "0" + dvat30.ToString().Substring(0, viTriCham);
                                            strPhanThapPhan = dvat30.ToString().Substring(viTriCham + 1, dvat30.ToString().Length - viTriCham - 1);
                                            strPhanThapPhan += strPhanThapPhan.Length <= 1 ? "0" : "";
                                        }
                                        else
                                        {
                                            strPhanNguyen = "0" + dvat30.ToString();
                                            strPhanThapPhan = "00";
                                        }
                                        stthue = "KHAC:" + strPhanNguyen + "." + strPhanThapPhan;
                                    }
                                    xmls.Append("<LTSuat><TSuat>" + stthue + "%</TSuat>");
                                    decimal dThtien10 = 0, dTVat10 = 0;
                                    // A reduced rate above 5 reads the 10% header totals
                                    // (TONG_TIEN_HANG10 and TONG_VAT). A rate of 5 or below reads
                                    // TONG_TIEN_HANG5 and TONG_VAT5.
                                    if (dvat30 > 5)
                                    {
                                        dThtien10 = Common.CheckNullNumberD(dr["TONG_TIEN_HANG10"]);
                                        dTVat10 = Common.CheckNullNumberD(dr["TONG_VAT"]);
                                    }
                                    else
                                    {
                                        dThtien10 = Common.CheckNullNumberD(dr["TONG_TIEN_HANG5"]);
                                        dTVat10 = Common.CheckNullNumberD(dr["TONG_VAT5"]);
                                    }

                                    // Only the totals still at zero are rebuilt from the reduced
                                    // lines with this rate and percentage.
                                    if (dThtien10 == 0 || dTVat10 == 0)
                                    {
                                        bool tthien10 = (dThtien10 == 0), tvat10 = (dTVat10 == 0);
                                        DataRow[] drX = dstctu.Tables[0].Select("VAT=" + iVat + " AND IS_GIAM_TRU_30=" + iGT30.ToString());

                                        for (int i = 0; i < drX.Length; i++)
                                        {
                                            int isDieuChinh10 = 1;
                                            // Sign precedence is IS_GIAM_TRU 1 first, then any
                                            // non-zero IS_DIEU_CHINH, then TINH_CHAT 3. Each later
                                            // rule overrides the earlier ones.
                                            if (Common.CheckNullInt(drX[i]["IS_GIAM_TRU"]) == 1) isDieuChinh10 = -1;
                                            if (Common.CheckNullInt(drX[i]["IS_DIEU_CHINH"]) != 0) isDieuChinh10 = Common.CheckNullInt(drX[i]["IS_DIEU_CHINH"]);
                                            if (Common.CheckNullInt(drX[i]["TINH_CHAT"]) == 3) isDieuChinh10 = -1;

                                            if (tvat10) dTVat10 += Common.CheckNullNumberD(drX[i]["VAT_TIEN"]) * isDieuChinh10;
                                            if (tthien10) dThtien10 += Common.CheckNullNumberD(drX[i]["THANH_TIEN"]) * isDieuChinh10;
                                        }
                                    }
                                    xmls.Append("<ThTien>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThtien10) : dThtien10) * iSignOn, 6).ToString() + "</ThTien>");
                                    xmls.Append("<TThue>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dTVat10) : dTVat10) * iSignOn, 6).ToString() + "</TThue>");
                                    xmls.Append("</LTSuat>");
                                }
                                else
                                {
                                    // ToTable(true, "VAT") gives the distinct rates among all
                                    // goods lines, so one summary is written per rate that has
                                    // reduced lines.
                                    DataTable dt = dstctu.Tables[0].DefaultView.ToTable(true, "VAT");
                                    for (int i = 0; i < dt.Rows.Count; i++)
                                    {
                                        int iVat = Common.CheckNullInt(dt.Rows[i]["VAT"]);
                                        // Rates whose lines carry no reduction, or carry a
                                        // different percentage, produce no summary here.
                                        DataRow[] druVat = dstctu.Tables[0].Select("VAT=" + iVat + " AND IS_GIAM_TRU_30=" + iGT30.ToString());
                                        if (druVat.Length != 0)
                                        {
                                            decimal dThtien10 = 0;
                                            decimal dTVat10 = 0;
                                            string stthue = "";
                                            // Each rate is reduced by the same percentage, so VAT
                                            // 10 and VAT 5 with 20 give 8 and 4. The 4 becomes
                                            // "KHAC:04.00".
                                            decimal dvat30 = (Convert.ToDecimal((100 - iGT30) * iVat) / 100);
                                            if (dvat30 == 8) stthue = Common.CheckNullInt(dvat30).ToString();
                                            else
                                            {
                                                int viTriCham = dvat30.ToString().IndexOf(".");
                                                string strPhanNguyen = "";
                                                string strPhanThapPhan = "";
                                                if (viTriCham >= 0)
                                                {
                                                    strPhanNguyen = "0" + dvat30.ToString().Substring(0, viTriCham);
                                                    strPhanThapPhan = dvat30.ToString().Substring(viTriCham + 1, dvat30.ToString().Length - viTriCham - 1);
                                                    strPhanThapPhan += strPhanThapPhan.Length <= 1 ? "0" : "";
                                                }
                                                else
                                                {
                                                    strPhanNguyen = "0" + dvat30.ToString();
                                                    strPhanThapPhan = "00";
                                                }
                                                stthue = "KHAC:" + strPhanNguyen + "." + strPhanThapPhan;
                                            }

                                            // Both totals start at zero here, so each group is
                                            // always summed from its own lines.
                                            if (dThtien10 == 0 || dTVat10 == 0)
                                            {
                                                bool tthien10 = (dThtien10 == 0), tvat10 = (dTVat10 == 0);

                                                for (int ii = 0; ii < druVat.Length; ii++)
                                                {
                                                    int isDieuChinh10 = 1;
                                                    if (Common.CheckNullInt(druVat[ii]["IS_GIAM_TRU"]) == 1) isDieuChinh10 = -1;
                                                    if (Common.CheckNullInt(druVat[ii]["IS_DIEU_CHINH"]) != 0) isDieuChinh10 = Common.CheckNullInt(druVat[ii]["IS_DIEU_CHINH"]);
                                                    if (Common.CheckNullInt(druVat[ii]["TINH_CHAT"]) == 3) isDieuChinh10 = -1;

                                                    if (tvat10) dTVat10 += Common.CheckNullNumberD(druVat[ii]["VAT_TIEN"]) * isDieuChinh10;
                                                    if (tthien10) dThtien10 += Common.CheckNullNumberD(druVat[ii]["THANH_TIEN"]) * isDieuChinh10;
                                                }
                                            }
                                            // neu chi gom 1 nhom thue 10 hoac T5 , ma thue giam tru khac null thi tong tien tcue láy tong tien hang T1O hoac T5
                                            if (dt.Rows.Count == 1 && dstctu.Tables[0].Select("(VAT=10 or VAT=5) and (IS_GIAM_TRU_30=0 or IS_GIAM_TRU_30 is null)").Length == 0)
                                                dTVat10 = Common.CheckNullNumberD(dr["TONG_VAT"]);

                                            // When only one rate exists and no unreduced 5% or 10%
                                            // line does, the tax printed is the header TONG_VAT
                                            // rather than the line sum.
                                            xmls.Append("<LTSuat><TSuat>" + stthue + "%</TSuat>");
                                            xmls.Append("<ThTien>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThtien10) : dThtien10) * iSignOn, 6).ToString() + "</ThTien>");
                                            xmls.Append("<TThue>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dTVat10) : dTVat10) * iSignOn, 6).ToString() + "</TThue>");
                                            xmls.Append("</LTSuat>");
                                        }
                                    }
                                }
                            }
                            xmls.Append("</THTTLTSuat>");
                        }

                        // TgTCThue is the header TONG_TIEN_HANG as stored, not a sum of the
                        // summaries above.
                        double tgTCThue = Common.CheckNullNumber(dr["TONG_TIEN_HANG"]); // Cộng tiền chưa thuế  
                        double tgTThue = 0; // Cộng tiền thuế  
                        // The header TONG_TIEN_THUE is used when that column exists and is
                        // non-zero. Otherwise the total tax is TONG_VAT plus TONG_VAT5: for
                        // example 100000 + 25000 gives 125000.
                        if (dsrhd.Tables[0].Columns.Contains("TONG_TIEN_THUE"))
                        {
                            tgTThue = Common.CheckNullNumber(dr["TONG_TIEN_THUE"]);
                            if (tgTThue == 0)
                                tgTThue = Common.CheckNullNumber(dr["TONG_VAT"]) + Common.CheckNullNumber(dr["TONG_VAT5"]);
                        }
                        else
                        {
                            tgTThue = Common.CheckNullNumber(dr["TONG_VAT"]) + Common.CheckNullNumber(dr["TONG_VAT5"]); // Cộng tiền thuế
                        }

                        // Grand totals follow the same rule as the summaries. They are made
                        // positive in either discount state, multiplied by the sign and rounded to
                        // 6 decimals.
                        xmls.Append("<TgTCThue>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(tgTCThue) : tgTCThue) * iSignOn, 6).ToString() + "</TgTCThue>");
                        xmls.Append("<TgTThue>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(tgTThue) : tgTThue) * iSignOn, 6).ToString() + "</TgTThue>");

                    }
                    else if (TypeTT32 == "02" || TypeTT32 == "04")
                        strTTinKhac = "<TTin><TTruong>Tổng tiền hàng</TTruong><KDLieu>numeric</KDLieu><DLieu>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(Common.CheckNullNumber(dr["TONG_TIEN_HANG"])) : Common.CheckNullNumber(dr["TONG_TIEN_HANG"])) * iSignOn, 6).ToString() + "</DLieu></TTin>";
                    // A single "Phí khác" fee is written only when TIEN_PHI_KHAC is positive. It
                    // is rounded but, unlike the other amounts, not sign-adjusted.
                    if (Common.CheckNullNumber(dr["TIEN_PHI_KHAC"]) > 0)
                    {
                        decimal tongPhi = Common.CheckNullDecimal(dr["TIEN_PHI_KHAC"]);
                        xmls.Append("<DSLPhi>");
                        xmls.Append("<LPhi>");
                        xmls.Append("<TLPhi>Phí khác</TLPhi>");
                        xmls.Append("<TPhi>" + Math.Round(tongPhi, 6).ToString() + "</TPhi>");
                        xmls.Append("</LPhi>");
                        xmls.Append("</DSLPhi>");
                    }
                    // TTCKTMai appears only for a positive discount. A zero or negative value
                    // omits it.
                    if (Common.CheckNullNumber(dr["TIEN_CHIET_KHAU"]) > 0)
                        xmls.Append("<TTCKTMai>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(Common.CheckNullNumber(dr["TIEN_CHIET_KHAU"])) : Common.CheckNullNumber(dr["TIEN_CHIET_KHAU"])) * iSignOn, 6).ToString() + "</TTCKTMai>");
                    // TgTTTBSo is always written, with the same Abs and sign rules, so a discount
                    // adjustment of 5000000 is written as -5000000 when the multiplier is -1.
                    xmls.Append("<TgTTTBSo>" + Math.Round((tthaidc == (int)HOA_DON_DC_CHIET_KHAU || tthaidcCKT == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(Common.CheckNullNumber(dr["TONG_TIEN_THANH_TOAN"])) : Common.CheckNullNumber(dr["TONG_TIEN_THANH_TOAN"])) * iSignOn, 6).ToString() + "</TgTTTBSo>");
                    // The amount in words is appended without escaping.
                    xmls.Append("<TgTTTBChu>" + dr["TONG_TIEN_THANH_TOAN_BANG_CHU"].ToString() + "</TgTTTBChu>");

                    // For "02" and "04" the accumulator holds the goods total produced by the
                    // else-if branch above, and it is written as TToan's TTKhac.
                    if (!String.IsNullOrEmpty(strTTinKhac)) xmls.Append("<TTKhac>" + strTTinKhac + "</TTKhac>");
                    strTTinKhac = "";
                    xmls.Append("</TToan>");
                }

                xmls.Append("</NDHDon>");
                
                #region Loại hiển thị
                string Loai_Hien_Thi;
                Loai_Hien_Thi = "HD";


                // DLHDon always ends with a TTKhac holding the display-type entry "HD".
                xmls.Append("<TTKhac>");
                xmls.Append("<TTin><TTruong>Loại hiển thị</TTruong><KDLieu>string</KDLieu><DLieu>" + Loai_Hien_Thi + "</DLieu></TTin>");
                #endregion

                if (!String.IsNullOrEmpty(strTTinKhac)) xmls.Append(strTTinKhac);
                xmls.Append("</TTKhac>");

                xmls.Append("</DLHDon>");
                xmls.Append("</HDon>");
                // Common.RemoveAll_InvalidChar takes the text by ref, so whatever it returns
                // replaces the string that is parsed.
                string strXMLNoiDung = xmls.ToString();
                Common.RemoveAll_InvalidChar(ref strXMLNoiDung);
                XmlDocument doc = new XmlDocument();
                // LoadXml throws on malformed text, such as an unescaped "&" in one of the raw
                // fields. The catch then turns that into an empty result. OuterXml returns the
                // text as re-serialized by XmlDocument.
                doc.LoadXml(strXMLNoiDung);
                return doc.OuterXml;

            }
            catch (Exception ex)
            {
                // The error from MsgLib.LoiXuatHoaDon is assigned to the ref parameter with the
                // exception text as its Description. Callers must treat "" as failure. The finally
                // block still closes an owned connection and restores the culture.
                error = MsgLib.LoiXuatHoaDon; error.Description = ex.Message;
                return "";
            }
            finally { if (isSuDungTran == 0) connection.Close(); Thread.CurrentThread.CurrentCulture = oldCI; }
        }


    }

}
