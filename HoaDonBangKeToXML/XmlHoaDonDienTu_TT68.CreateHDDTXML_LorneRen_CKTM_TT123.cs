/*
 * Builds the XML text of one electronic invoice from its database rows and returns it as a string,
 * or returns an empty string with error filled in when any step fails. The single method first
 * loads the invoice header, goods lines, the optional consolidated-goods row, extension values,
 * the VAT catalog and seller settings, each query going through either the connection or the given
 * transaction according to isSuDungTran. It then appends the TTChung, NBan, NMua, DSHHDVu, TToan
 * and trailing TTKhac blocks to one StringBuilder in that order. CreateNoteExtension_TT68_HoaDon
 * adds configured extra items to each block. The adjustment status and the invoice type code
 * decide which elements appear and whether amounts are negated. Before returning, the text is
 * parsed with XmlDocument, so malformed output ends in the catch block instead of being returned.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using System.Globalization;
using System.Threading;
using Ict.HDDT.DA;
using static HoaDonBangKeToXML.TRANG_THAI_DIEU_CHINH_HOA_DON;

namespace HoaDonBangKeToXML
{
    using Common = global::Common.Common;
    public static partial class XmlHoaDonDienTu_TT68
    {
       
        #region HOADON APP TT123
      
        /// <summary>
        /// error is written only on failure. When glbUrlWebTraCuu is empty, a URL is looked up for
        /// the seller. isBangKe_ShowHangChung together with THONG_BAO_BANG_KE = 1 collapses the
        /// goods into one summary line. isSuDungTran 0 means every query runs on connection; any
        /// other value runs them on sTransaction, which must then be non-null. isChiNhanh is only
        /// passed on to the config loader.
        /// </summary>
        public static string CreateHDDTXML_LorneRen_CKTM_TT123(decimal dHoadonId, ref MsgError error, SqlConnection connection, string glbUrlWebTraCuu, bool isBangKe_ShowHangChung, SqlTransaction sTransaction = null, int isSuDungTran = 0, int isChiNhanh = 0)
        {
            // The caller's culture is saved so that finally can put it back. en-US makes every
            // decimal ToString in the XML use "." as the decimal separator whatever the server's
            // regional settings are, so 0.5 is written as "0.5" and not "0,5".
            CultureInfo oldCI = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            // Each DataSet stays null until its query runs, and only Tables[0] of each is read.
            DataSet ds = null;
            DataSet dsHangHoa = null;
            DataSet dsExtension = null;
            DataSet dsPara_HangHoa = null;
            DataSet dsVAT = null;
            DataSet dsHangChung = null;
            DataSet dsHangHoa_Extension = null;
            // Stays empty unless the seller has a DOC_TIEN_AM setting. While it is empty, the
            // negative-amount wording step near the end is skipped.
            string docTienAmCode = string.Empty;
            try
            {
                // In connection mode the method owns the connection's lifetime: it opens the
                // connection if needed, and finally closes it even when it was already open on
                // entry. In transaction mode it never opens or closes anything, so the
                // transaction's connection must already be open.
                if (isSuDungTran == 0)
                {
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }
                }
                // sSql is reused for every query in turn, and each result is read before the
                // string is overwritten.
                string sSql = "";



                // lấy dữ liệu chi tiết hóa đơn
                sSql = String.Format(@"SELECT a.*,b.TEN_LOAI_HOA_DON,c.TEN_HINHTHUCTT,TRANG_THAI_DIEU_CHINH,[NGAY_DIEU_CHINH],[NOI_DUNG_DIEU_CHINH],[SO_HOA_DON_GOC],[KY_HIEU_GOC],[NGAY_HOA_DON_GOC],[MAU_SO_GOC],dt.MA_QR_CODE,dv.EMAIL,dt.DHOADONID_GOC,cn.TEN_CN as CN_TEN_CN,cn.DIA_CHI as CN_DIA_CHI,cn.DIEN_THOAI as CN_DIEN_THOAI,cn.FAX as CN_FAX,cn.NGUOI_LIEN_HE as CN_NGUOI_LIEN_HE,b.PHIEN_BAN_XML FROM DHOADON a inner join DHOADON_DIEN_TU dt on a.DHOADONID=dt.DHOADONID left join SDONVI dv on a.BEN_BAN_MA_DV = dv.MA_DV  left join SLOAI_HOA_DON b 
                on a.MA_LOAI_HOA_DON=b.MA_LOAI_HOA_DON left join SHINHTHUCTT c on a.MA_HINHTHUCTT =c.MA_HINHTHUCTT left join SCHI_NHANH cn on a.MA_CN=cn.MA_CN  WHERE a.DHOADONID = {0}", dHoadonId);
                // Every query below repeats this branch: with isSuDungTran 0 it runs on the
                // connection, otherwise on sTransaction.
                if (isSuDungTran == 0)
                    ds = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSql);
                else
                    ds = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sSql);
                // The invoice must exist. With no matching row, Rows[0] throws
                // IndexOutOfRangeException, the catch block sets error, and the method returns "".
                // row and ds.Tables[0].Rows[0] refer to the same header row throughout.
                DataRow row = ds.Tables[0].Rows[0];
                // show_bang_ke = 1 on its own only changes the trailing "Loại hiển thị" value to
                // BK. It must be combined with isBangKe_ShowHangChung to switch the goods into the
                // single summary line and write SBKe/NBKe.
                var show_bang_ke = Common.CheckNullNumber(row["THONG_BAO_BANG_KE"]);
                int trang_thai_dieu_chinh = Common.CheckNullInt(row["TRANG_THAI_DIEU_CHINH"]);
                // dsHangChung is only loaded under this exact condition, and the summary-mode branch
                // below repeats it, so it is never null where it is read.
                if (show_bang_ke == 1 && isBangKe_ShowHangChung )
                {
                    // lấy dữ liệu hàng hóa chung
                    sSql = String.Format(@"SELECT * FROM DHOADON_HANG_CHUNG WHERE DHOADONID = {0}", dHoadonId);
                    if (isSuDungTran == 0)
                        dsHangChung = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSql);
                    else
                        dsHangChung = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sSql);
                }
                // lấy dữ liệu hàng hóa
                sSql = String.Format("SELECT h.*, s.TEN_DVT As TEN_DVT2 FROM DHOADON_HANG h LEFT JOIN SDVT s ON h.MA_DVT=s.MA_DVT WHERE DHOADONID={0}", dHoadonId);
                // Goods lines are loaded in every mode, because the summary mode still reads them
                // for its single TSuat and for the TToan rate groups.
                if (isSuDungTran == 0)
                    dsHangHoa = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSql);
                else
                    dsHangHoa = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sSql);
                //Lấy đường dẫn Url Tra Cứu
                if (String.IsNullOrEmpty(glbUrlWebTraCuu))
                {
                    // Runs only when the caller passed no URL. A value found here changes only the
                    // local parameter and feeds the DCTC item in TTChung. The row is read as
                    // "ECUSString" while the query selects ECUSSTRING, and DataRow column lookup
                    // falls back to a case-insensitive match, so the value is still found.
                    sSql = "SELECT A.ECUSSTRING FROM SYSPARA  A  WHERE A.MA_DV = @MA_DV AND A.CODE='URL_WEB_TRA_CUU'";
                    if (isSuDungTran == 0)
                        dsPara_HangHoa = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSql, new SqlParameter("@MA_DV", Common.CheckNullString(ds.Tables[0].Rows[0]["BEN_BAN_MA_DV"])));
                    else
                        dsPara_HangHoa = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sSql, new SqlParameter("@MA_DV", Common.CheckNullString(ds.Tables[0].Rows[0]["BEN_BAN_MA_DV"])));
                    // With no SYSPARA row the URL stays empty, and the DCTC item is then left out.
                    if (dsPara_HangHoa.Tables[0].Rows.Count > 0)
                    {
                        glbUrlWebTraCuu = dsPara_HangHoa.Tables[0].Rows[0]["ECUSString"].ToString();
                    }
                }

                // The payment method name comes from the SHINHTHUCTT join. When the join finds no
                // row, the free-text HINH_THUC_TT column on the invoice is used.
                string HINH_THUC_TT = ds.Tables[0].Rows[0]["TEN_HINHTHUCTT"].ToString();
                if (string.IsNullOrEmpty(HINH_THUC_TT))
                    HINH_THUC_TT = ds.Tables[0].Rows[0]["HINH_THUC_TT"].ToString();

                // Extension values are restricted to the seller unit's configuration through
                // @MA_DV. dsExtension feeds the header-level note sections 1 to 5.
                sSql = String.Format("SELECT a.*, b.* FROM DHOADON_EXTENSION  a INNER JOIN [DHOADON_EXTENSION_CAUHINH] b on a.MA_TIEU_CHI=b.MA_TIEU_CHI WHERE a.DHOADONID={0} and b.MA_DV=@MA_DV ", dHoadonId);
                if (isSuDungTran == 0)
                    dsExtension = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSql, new SqlParameter("@MA_DV", ds.Tables[0].Rows[0]["BEN_BAN_MA_DV"].ToString()));
                else
                    dsExtension = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sSql, new SqlParameter("@MA_DV", ds.Tables[0].Rows[0]["BEN_BAN_MA_DV"].ToString()));
                // lấy dữ liệu mở rộng hàng hóa
                sSql = string.Format("SELECT * FROM DHOADON_HANG_EXTENSION WHERE DHOADONID = {0}", dHoadonId);
                // Line-level extension values are loaded for every line of the invoice. They are
                // paired with tableConfigHH in the per-line note call.
                if (isSuDungTran == 0)
                    dsHangHoa_Extension = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSql);
                else
                    dsHangHoa_Extension = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sSql);

                // lấy danh sách dữ liệu mở rộng theo mã đơn vị lập hóa đơn
                sSql = "SELECT * FROM DHOADON_HANG_EXTENSION_CAUHINH WHERE MA_DV = @MA_DV";
                // Only rates in use and at or above 0, in ascending order. The negative codes -1
                // and -2 are summed separately in the TToan block.
                string sSql_Vat = "SELECT * FROM STHUE where LOAI = 'GTGT' and isnull(IS_SU_DUNG,0)=1 and isnull(VAT,0)>=0 order by  VAT ";
                if (isSuDungTran == 0)
                {
                    // dsPara_HangHoa is overwritten here with the line-extension config rows. The
                    // URL query result held before is no longer needed at this point.
                    dsPara_HangHoa = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSql, new SqlParameter("@MA_DV", row["BEN_BAN_MA_DV"].ToString()));
                    dsVAT = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSql_Vat);
                }
                else
                {
                    dsPara_HangHoa = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sSql, new SqlParameter("@MA_DV", row["BEN_BAN_MA_DV"].ToString()));
                    dsVAT = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sSql_Vat);
                }
                // The negative-amount wording code is read as a single scalar for the seller unit.
                sSql = " SELECT ECUSString FROM SYSPARA WHERE MA_DV = @MA_DV and Code ='DOC_TIEN_AM'";
                if (isSuDungTran == 0)
                {
                    docTienAmCode = Common.CheckNullString(SqlHelper.ExecuteScalar(connection, CommandType.Text, sSql, new SqlParameter("@MA_DV", ds.Tables[0].Rows[0]["BEN_BAN_MA_DV"].ToString())));
                }
                else
                    docTienAmCode = Common.CheckNullString(SqlHelper.ExecuteScalar(sTransaction, CommandType.Text, sSql, new SqlParameter("@MA_DV", ds.Tables[0].Rows[0]["BEN_BAN_MA_DV"].ToString())));
                // An invoice type with no catalog name falls back to the fixed name written in
                // THDon.
                string TenLoaiHoaDon = row["TEN_LOAI_HOA_DON"].ToString();
                if (String.IsNullOrEmpty(TenLoaiHoaDon)) TenLoaiHoaDon = "Hóa đơn giá trị gia tăng";

                DataTable tableConfig = null;
                DataTable tableConfigHH = null;
                bool config_column_KhuyenMai = true;
                bool config_column_KhuyenMai_HH = true;
                // Fills the seller's two column-config tables by ref. tableConfig goes with
                // dsExtension for the header sections, and tableConfigHH goes with
                // dsHangHoa_Extension for the lines. The loader receives both the connection and
                // the transaction and chooses between them with isSuDungTran.
                Common.GetTableConfigXML_32KhuyenNghi(connection, row["BEN_BAN_MA_DV"].ToString(), ref tableConfig, ref tableConfigHH, ref config_column_KhuyenMai, ref config_column_KhuyenMai_HH, sTransaction, isSuDungTran, isChiNhanh);
                // This code steers the layout: "01" and "03" get tax rates and the rate summary,
                // "02" and "04" get HDDCKPTQuan and a goods-total note, and "05" and "06" drop the
                // payment method and the TToan block and use warehouse and transport fields
                // instead.
                string MA_LOAI_HOA_DON = row["MA_LOAI_HOA_DON"].ToString();

                // The XML is assembled as plain text. Values are escaped one by one through
                // ConvertXMLData where it is called, and only the LoadXml at the end checks that
                // the whole result is well formed.
                StringBuilder xmlBuild_HDon = new StringBuilder("");

                // The declaration uses single quotes, which XmlDocument accepts. The final
                // OuterXml serializes the parsed document again.
                xmlBuild_HDon.Append(@"<?xml version='1.0' encoding='utf-8'?>");
                xmlBuild_HDon.Append(@"<HDon>");
                xmlBuild_HDon.Append(@"<DLHDon Id='data123'>");

                #region Thông tin chung
                xmlBuild_HDon.Append(@"<TTChung>");
                // PBan comes from the invoice type's PHIEN_BAN_XML. It falls back to 2.0.0 when
                // that value is empty or the type join found no row.
                if (!String.IsNullOrEmpty(row["PHIEN_BAN_XML"].ToString()))
                    xmlBuild_HDon.Append(@"<PBan>" + row["PHIEN_BAN_XML"].ToString() + "</PBan>");
                else
                    xmlBuild_HDon.Append(@"<PBan>2.0.0</PBan>");

                // These values skip ConvertXMLData. A "<" or "&" in them makes the LoadXml at the
                // end throw, and the whole export then fails.
                xmlBuild_HDon.Append(@"<THDon>" + TenLoaiHoaDon + "</THDon>");
                xmlBuild_HDon.Append(@"<KHMSHDon>" + row["MAU_SO"].ToString() + "</KHMSHDon>");
                xmlBuild_HDon.Append(@"<KHHDon>" + row["KY_HIEU"].ToString() + "</KHHDon>");
                xmlBuild_HDon.Append(@"<SHDon>" + row["SO_HOA_DON"].ToString() + "</SHDon>");
                // A DBNull date gives "" from ToString, so the empty-element branch is taken and
                // Convert.ToDateTime never sees a null. Dates are written as yyyy-MM-dd, for
                // example 2024-03-05.
                if (row["NGAY_HOA_DON"].ToString() != "")
                    xmlBuild_HDon.Append(@"<NLap>" + Convert.ToDateTime(row["NGAY_HOA_DON"]).ToString("yyyy-MM-dd") + "</NLap>");
                else xmlBuild_HDon.Append(@"<NLap></NLap>");
                // tình trạng hóa đơn điều chỉnh
                if (MA_LOAI_HOA_DON == "02") xmlBuild_HDon.Append(@"<HDDCKPTQuan>0</HDDCKPTQuan>");
                else if (MA_LOAI_HOA_DON == "04") xmlBuild_HDon.Append(@"<HDDCKPTQuan>1</HDDCKPTQuan>");
                // Status 9 takes the related-list number and date, with the invoice date as
                // fallback. It also negates every line amount (goods loop) and every total (TToan
                // block).
                if (trang_thai_dieu_chinh == (int)HOA_DON_DC_CHIET_KHAU)
                {

                    // The related-list number is written even when it is empty, which gives an
                    // empty SBKe element.
                    xmlBuild_HDon.Append(@"<SBKe>" + row["SO_BANG_KE_LIEN_QUAN"].ToString() + "</SBKe>");

                    if (row["NGAY_BANG_KE_LIEN_QUAN"].ToString() != "")
                        xmlBuild_HDon.Append(@"<NBKe>" + Convert.ToDateTime(row["NGAY_BANG_KE_LIEN_QUAN"]).ToString("yyyy-MM-dd") + "</NBKe>");
                    else if (row["NGAY_HOA_DON"].ToString() != "")
                        xmlBuild_HDon.Append(@"<NBKe>" + Convert.ToDateTime(row["NGAY_HOA_DON"]).ToString("yyyy-MM-dd") + "</NBKe>");
                    else
                        xmlBuild_HDon.Append(@"<NBKe></NBKe>");
                }
                else
                {
                    //Bảng kê hàng hóa không hợp nhất
                    if (show_bang_ke == 1 && isBangKe_ShowHangChung)
                    {
                        // In summary mode the order number doubles as the list number. The list
                        // date is the print date, falling back to the invoice date and then to an
                        // empty element. Invoices outside status 9 and summary mode get no SBKe or
                        // NBKe at all.
                        xmlBuild_HDon.Append(@"<SBKe>" + row["SO_DON_HANG"].ToString() + "</SBKe>");
                        if (row["NGAY_IN_BANG_KE"].ToString() != "")
                            xmlBuild_HDon.Append(@"<NBKe>" + Convert.ToDateTime(row["NGAY_IN_BANG_KE"]).ToString("yyyy-MM-dd") + "</NBKe>");
                        else if (row["NGAY_HOA_DON"].ToString() != "")
                            xmlBuild_HDon.Append(@"<NBKe>" + Convert.ToDateTime(row["NGAY_HOA_DON"]).ToString("yyyy-MM-dd") + "</NBKe>");
                        else
                            xmlBuild_HDon.Append(@"<NBKe></NBKe>");
                    } 
                }
                xmlBuild_HDon.Append(@"<DVTTe>" + row["MA_NT"].ToString() + "</DVTTe>");
                // The exchange rate is rounded to two decimals, so 23456.789 is written as
                // 23456.79.
                xmlBuild_HDon.Append(@"<TGia>" + Math.Round(Common.CheckNullNumber(row["TY_GIA"]), 2).ToString() + "</TGia>");
                // Types 05 and 06 carry no HTTToan element.
                if (MA_LOAI_HOA_DON != "05" && MA_LOAI_HOA_DON != "06")
                {
                    xmlBuild_HDon.Append(@"<HTTToan>" + Common.ConvertXMLData(HINH_THUC_TT) + "</HTTToan>");
                }
                xmlBuild_HDon.Append(@"<MSTTCGP>0000000000</MSTTCGP>");
                string xmlSubItem = "";
                // TTHDLQuan is written only for HOA_DON_THAY_THE or HOA_DON_DIEU_CHINH. TCHDon is
                // 1 for the first and 2 for the second.
                if (trang_thai_dieu_chinh == (int)HOA_DON_THAY_THE || trang_thai_dieu_chinh == (int)HOA_DON_DIEU_CHINH)
                {
                    // LHDCLQuan stays 3 unless DHOADONID_GOC points to an existing invoice whose
                    // IS_TT68 is 3, in which case it becomes 1. A missing or zero source id, or a
                    // source row that is not found, keeps 3.
                    int LHDCLQuan = 3;
                    if (Common.CheckNullNumber(row["DHOADONID_GOC"]) > 0)
                    {
                        sSql = string.Format("SELECT IS_TT68 from DHOADON where DHOADONID ={0}", row["DHOADONID_GOC"]);
                        DataTable dt = null;
                        if (isSuDungTran == 0)
                            dt = SqlHelper.ExecuteDataset(connection, CommandType.Text, sSql).Tables[0];
                        else
                            dt = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sSql).Tables[0];

                        if (dt.Rows.Count>0 && Common.CheckNullInt(dt.Rows[0]["IS_TT68"]) == 3)
                            LHDCLQuan = 1;


                    }
                    xmlBuild_HDon.Append(@"<TTHDLQuan>");
                    xmlBuild_HDon.Append(@"<TCHDon>" + (trang_thai_dieu_chinh == (int)HOA_DON_THAY_THE ? "1" : "2") + "</TCHDon>");
                    xmlBuild_HDon.Append(@"<LHDCLQuan>" + LHDCLQuan.ToString() + "</LHDCLQuan>");
                    xmlBuild_HDon.Append(@"<KHMSHDCLQuan>" + row["MAU_SO_GOC"].ToString() + "</KHMSHDCLQuan>");
                    xmlBuild_HDon.Append(@"<KHHDCLQuan>" + row["KY_HIEU_GOC"].ToString() + "</KHHDCLQuan>");
                    xmlBuild_HDon.Append(@"<SHDCLQuan>" + row["SO_HOA_DON_GOC"].ToString() + "</SHDCLQuan>");
                    // NLHDCLQuan is left out entirely, not written empty, when the source invoice
                    // date is missing.
                    if (row["NGAY_HOA_DON_GOC"].ToString() != "")
                        xmlBuild_HDon.Append(@"<NLHDCLQuan>" + Convert.ToDateTime(row["NGAY_HOA_DON_GOC"]).ToString("yyyy-MM-dd") + "</NLHDCLQuan>");
                    xmlBuild_HDon.Append(@"</TTHDLQuan>");

                }
                // The "Mã TC" item is added unconditionally, so xmlSubItem is never empty here and
                // TTChung always gets a TTKhac block.
                xmlSubItem += "<TTin><TTruong>Mã TC</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.ConvertXMLData(row["MA_NHAN_HOA_DON"].ToString()) + "</DLieu></TTin>";
                if (!String.IsNullOrEmpty(glbUrlWebTraCuu))
                {
                    xmlSubItem += "<TTin><TTruong>DCTC</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.ConvertXMLData(glbUrlWebTraCuu) + "</DLieu></TTin>";
                }
                // The adjustment status is written as its plain integer value.
                xmlSubItem += "<TTin><TTruong>Trang thái DC</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.ConvertXMLData(trang_thai_dieu_chinh.ToString()) + "</DLieu></TTin>";
               
                // The first argument selects the note section: 1 for TTChung, 2 for NBan, 3 for
                // NMua, 4 for TToan and 5 for the trailing TTKhac. The header-level calls pass
                // false and a multiplier of 1, while the per-line call passes true and the line's
                // sign.
                xmlSubItem += CreateNoteExtension_TT68_HoaDon(1, MA_LOAI_HOA_DON, trang_thai_dieu_chinh.ToString(), row, tableConfig, dsExtension,false,1);
                if (!String.IsNullOrEmpty(xmlSubItem))
                    xmlBuild_HDon.Append(@"<TTKhac>" + xmlSubItem + "</TTKhac>");
                // Cleared so that the seller block starts with no leftover items.
                xmlSubItem = "";
                xmlBuild_HDon.Append(@"</TTChung>");
                #endregion
                xmlBuild_HDon.Append(@"<NDHDon>");

                #region Thông tin bên bán
                xmlBuild_HDon.Append(@"<NBan>");
                xmlBuild_HDon.Append(@"<Ten>" + Common.ConvertXMLData(row["BEN_BAN_TEN_DV"].ToString().Trim()) + "</Ten>");
                xmlBuild_HDon.Append(@"<MST>" + row["BEN_BAN_MA_DV"].ToString().Trim() + "</MST>");
                // All types except 05 and 06 write every seller contact element, even when it is
                // empty.
                if (MA_LOAI_HOA_DON != "05" && MA_LOAI_HOA_DON != "06")
                {
                    xmlBuild_HDon.Append(@"<DChi>" + Common.ConvertXMLData(row["BEN_BAN_DIA_CHI"].ToString().Trim()) + "</DChi>");
                    xmlBuild_HDon.Append(@"<SDThoai>" + Common.ConvertXMLData(row["BEN_BAN_DIEN_THOAI"].ToString().Trim()) + "</SDThoai>");
                    xmlBuild_HDon.Append(@"<DCTDTu>" + Common.ConvertXMLData(row["EMAIL"].ToString().Trim()) + "</DCTDTu>");
                    xmlBuild_HDon.Append(@"<STKNHang>" + Common.ConvertXMLData(row["BEN_BAN_NGAN_HANG_TAI_KHOAN"].ToString().Trim()) + "</STKNHang>");
                    xmlBuild_HDon.Append(@"<TNHang>" + Common.ConvertXMLData(row["BEN_BAN_NGAN_HANG_TEN"].ToString().Trim()) + "</TNHang>");
                    xmlBuild_HDon.Append(@"<Fax>" + Common.ConvertXMLData(row["BEN_BAN_FAX"].ToString().Trim()) + "</Fax>");
                }
                else
                {
                    // Type 05 writes the dispatch order number and a shipper name only when one is
                    // present. The transport contract, carrier and vehicle follow.
                    if (MA_LOAI_HOA_DON == "05")
                    {
                        xmlBuild_HDon.Append(@"<LDDNBo>" + Common.ConvertXMLData(row["LENH_DIEU_DONG_SO"].ToString().Trim()) + "</LDDNBo>");
                        // For type 05 the seller DChi carries the dispatch warehouse code. The
                        // seller's own address goes into the BanMR block below.
                        xmlBuild_HDon.Append(@"<DChi>" + Common.ConvertXMLData(row["MA_KHO_XUAT"].ToString().Trim()) + "</DChi>");
                        xmlBuild_HDon.Append(@"<HDSo>" + Common.ConvertXMLData(row["SO_HOP_DONG_VAN_CHUYEN"].ToString().Trim()) + "</HDSo>");
                        if (row["NGUOI_XUAT_HANG"].ToString().Trim() != "")
                            xmlBuild_HDon.Append(@"<HVTNXHang>" + Common.ConvertXMLData(row["NGUOI_XUAT_HANG"].ToString().Trim()) + "</HVTNXHang>");
                        xmlBuild_HDon.Append(@"<TNVChuyen>" + Common.ConvertXMLData(row["HO_TEN_NGUOI_VAN_CHUYEN"].ToString().Trim()) + "</TNVChuyen>");
                        xmlBuild_HDon.Append(@"<PTVChuyen>" + Common.ConvertXMLData(row["MA_PHUONG_TIEN_VAN_CHUYEN"].ToString().Trim()) + "</PTVChuyen>");
                    }
                    else
                    {
                        // Type 06 writes the contract number and, when present, its date, with the
                        // dispatch warehouse code in DChi. HDSo comes after TNVChuyen here, which
                        // is a different order from type 05.
                        xmlBuild_HDon.Append(@"<HDKTSo>" + Common.ConvertXMLData(row["SO_HOP_DONG"].ToString().Trim()) + "</HDKTSo>");
                        if (row["NGAY_HOP_DONG"].ToString() != "")
                            xmlBuild_HDon.Append(@"<HDKTNgay>" + Convert.ToDateTime(row["NGAY_HOP_DONG"]).ToString("yyyy-MM-dd") + "</HDKTNgay>");
                        xmlBuild_HDon.Append(@"<DChi>" + Common.ConvertXMLData(row["MA_KHO_XUAT"].ToString().Trim()) + "</DChi>");

                        if (row["NGUOI_XUAT_HANG"].ToString().Trim() != "")
                            xmlBuild_HDon.Append(@"<HVTNXHang>" + Common.ConvertXMLData(row["NGUOI_XUAT_HANG"].ToString().Trim()) + "</HVTNXHang>");
                        xmlBuild_HDon.Append(@"<TNVChuyen>" + Common.ConvertXMLData(row["HO_TEN_NGUOI_VAN_CHUYEN"].ToString().Trim()) + "</TNVChuyen>");
                        xmlBuild_HDon.Append(@"<HDSo>" + Common.ConvertXMLData(row["SO_HOP_DONG_VAN_CHUYEN"].ToString().Trim()) + "</HDSo>");
                        xmlBuild_HDon.Append(@"<PTVChuyen>" + Common.ConvertXMLData(row["MA_PHUONG_TIEN_VAN_CHUYEN"].ToString().Trim()) + "</PTVChuyen>");
                    }
                    // dữ liệu sau khi bỏ
                    // lên hóa đơn
                    string strBanMR = "<DC>" + Common.ConvertXMLData(row["BEN_BAN_DIA_CHI"].ToString().Trim()) + "</DC>";
                    if (row["BEN_BAN_DIEN_THOAI"].ToString().Trim() != "")
                        strBanMR += "<DT>" + Common.ConvertXMLData(row["BEN_BAN_DIEN_THOAI"].ToString().Trim()) + "</DT>";
                    if (row["BEN_BAN_NGAN_HANG_TEN"].ToString().Trim() != "")
                        strBanMR += "<NH>" + Common.ConvertXMLData(row["BEN_BAN_NGAN_HANG_TEN"].ToString().Trim()) + "</NH>";
                    if (row["BEN_BAN_NGAN_HANG_TAI_KHOAN"].ToString().Trim() != "")
                        strBanMR += "<TK>" + Common.ConvertXMLData(row["BEN_BAN_NGAN_HANG_TAI_KHOAN"].ToString().Trim()) + "</TK>";
                    if (row["BEN_BAN_FAX"].ToString().Trim() != "")
                        strBanMR += "<FX>" + Common.ConvertXMLData(row["BEN_BAN_FAX"].ToString().Trim()) + "</FX>";
                    if (row["LENH_DIEU_DONG_CUA"].ToString().Trim() != "")
                        strBanMR += "<LDD>" + Common.ConvertXMLData(row["LENH_DIEU_DONG_CUA"].ToString().Trim()) + "</LDD>";
                    if (row["LENH_DIEU_DONG_VE_VIEC"].ToString() != "")
                        strBanMR += "<VV>" + Common.ConvertXMLData(row["LENH_DIEU_DONG_VE_VIEC"].ToString()) + "</VV>";
                    // The whole BanMR string is passed through ConvertXMLData, so its inner tags
                    // are stored as escaped text inside DLieu and do not become child elements.
                    xmlSubItem += "<TTin><TTruong>BanMR</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.ConvertXMLData(strBanMR) + "</DLieu></TTin>";



                }
                // Section 2 notes follow any BanMR item. TTKhac is left out only when both are
                // empty.
                xmlSubItem += CreateNoteExtension_TT68_HoaDon(2, MA_LOAI_HOA_DON, trang_thai_dieu_chinh.ToString(), row, tableConfig, dsExtension, false, 1);
                if (!String.IsNullOrEmpty(xmlSubItem))
                    xmlBuild_HDon.Append(@"<TTKhac>" + xmlSubItem + "</TTKhac>");
                xmlSubItem = "";
                xmlBuild_HDon.Append(@"</NBan>");
                #endregion

                #region Thông tin bên mua
                xmlBuild_HDon.Append(@"<NMua>");
                // The buyer name is the company name, or the personal name when that is empty.
                // Both come out trimmed and escaped.
                string tenKH = Common.ConvertXMLData(row["BEN_MUA_TEN_DV"].ToString().Trim());
                if (string.IsNullOrEmpty(tenKH))
                    tenKH = Common.ConvertXMLData(row["BEN_MUA_HO_TEN"].ToString().Trim());
                // For types 05 and 06 Ten is dropped when there is no name. All other types always
                // write Ten, even when it is empty.
                if (!string.IsNullOrEmpty(tenKH) || (MA_LOAI_HOA_DON != "05" && MA_LOAI_HOA_DON != "06"))
                    xmlBuild_HDon.Append(@"<Ten>" + tenKH + "</Ten>");
                // Unlike the seller block, each buyer element is written only when its trimmed
                // value is non-empty.
                if (!String.IsNullOrEmpty(row["BEN_MUA_MA_DV"].ToString().Trim()))
                    xmlBuild_HDon.Append(@"<MST>" + Common.ConvertXMLData(row["BEN_MUA_MA_DV"].ToString().Trim()) + "</MST>");
                if (MA_LOAI_HOA_DON != "05" && MA_LOAI_HOA_DON != "06")
                {
                    if (!String.IsNullOrEmpty(row["BEN_MUA_DIA_CHI"].ToString().Trim()))
                        xmlBuild_HDon.Append(@"<DChi>" + Common.ConvertXMLData(row["BEN_MUA_DIA_CHI"].ToString().Trim()) + "</DChi>");
                    if (!String.IsNullOrEmpty(row["BEN_MUA_MA"].ToString().Trim()))
                        xmlBuild_HDon.Append(@"<MKHang>" + Common.ConvertXMLData(row["BEN_MUA_MA"].ToString().Trim()) + "</MKHang>");
                    if (!String.IsNullOrEmpty(row["BEN_MUA_DIEN_THOAI"].ToString().Trim()))
                        xmlBuild_HDon.Append(@"<SDThoai>" + Common.ConvertXMLData(row["BEN_MUA_DIEN_THOAI"].ToString().Trim()) + "</SDThoai>");
                    if (!String.IsNullOrEmpty(row["BEN_MUA_HO_TEN"].ToString().Trim()))
                        xmlBuild_HDon.Append(@"<HVTNMHang>" + Common.ConvertXMLData(row["BEN_MUA_HO_TEN"].ToString().Trim()) + "</HVTNMHang>");
                    if (!String.IsNullOrEmpty(row["BEN_MUA_NGAN_HANG_TAI_KHOAN"].ToString().Trim()))
                        xmlBuild_HDon.Append(@"<STKNHang>" + Common.ConvertXMLData(row["BEN_MUA_NGAN_HANG_TAI_KHOAN"].ToString().Trim()) + "</STKNHang>");
                    if (!String.IsNullOrEmpty(row["BEN_MUA_NGAN_HANG_TEN"].ToString().Trim()))
                        xmlBuild_HDon.Append(@"<TNHang>" + Common.ConvertXMLData(row["BEN_MUA_NGAN_HANG_TEN"].ToString().Trim()) + "</TNHang>");
                }
                else
                {
                    // Type 05 writes the receiving warehouse in DChi before HVTNNHang, while type
                    // 06 reverses that order.
                    if (MA_LOAI_HOA_DON == "05")
                    {
                       
                        xmlBuild_HDon.Append(@"<DChi>" + Common.ConvertXMLData(row["MA_KHO_NHAP"].ToString().Trim()) + "</DChi>");
                        if (row["NGUOI_NHAP_HANG"].ToString().Trim() != "")
                            xmlBuild_HDon.Append(@"<HVTNNHang>" + Common.ConvertXMLData(row["NGUOI_NHAP_HANG"].ToString().Trim()) + "</HVTNNHang>");
                    }
                    else
                    {
                        if (row["NGUOI_NHAP_HANG"].ToString().Trim() != "")
                            xmlBuild_HDon.Append(@"<HVTNNHang>" + Common.ConvertXMLData(row["NGUOI_NHAP_HANG"].ToString().Trim()) + "</HVTNNHang>");
                        xmlBuild_HDon.Append(@"<DChi>" + Common.ConvertXMLData(row["MA_KHO_NHAP"].ToString().Trim()) + "</DChi>");
                    }
                    
                }
                // This is an assignment and not an append, because xmlSubItem was cleared after
                // the seller block.
                xmlSubItem = CreateNoteExtension_TT68_HoaDon(3, MA_LOAI_HOA_DON, trang_thai_dieu_chinh.ToString(), row, tableConfig, dsExtension, false, 1);
                if (!String.IsNullOrEmpty(xmlSubItem))
                    xmlBuild_HDon.Append(@"<TTKhac>" + xmlSubItem + "</TTKhac>");
                xmlSubItem = "";
                xmlBuild_HDon.Append(@"</NMua>");
                #endregion



                #region Thông tin hàng hóa dịch  vụ
                // thông tin hàng hóa dịch vụ
                bool IsShowHang = false;
                // This is the header-level sign used for the TToan totals. It is set to -1 for
                // status 9 before that block and stays 1 otherwise.
                int soNhanTinhHuong_HangHoa = 1;
                // Summary mode sets IsShowHang to true, so the TToan skip rule below never applies
                // to it.
                if (show_bang_ke == 1 && isBangKe_ShowHangChung)
                {
                    IsShowHang = true;
                    // When DHOADON_HANG_CHUNG has no row for the invoice, the summary line is
                    // written with an empty name.
                    String sTenHangChung = "";
                    if (dsHangChung.Tables[0].Rows.Count > 0)
                        sTenHangChung = dsHangChung.Tables[0].Rows[0]["TEN_HANG"].ToString().Trim();
                    xmlBuild_HDon.Append(@"<DSHHDVu>");
                    xmlBuild_HDon.Append(@"<HHDVu>");
                    xmlBuild_HDon.Append(@"<TChat>1</TChat>");
                    xmlBuild_HDon.Append(@"<STT>1</STT>");
                    xmlBuild_HDon.Append(@"<THHDVu>" + Common.ConvertXMLData(sTenHangChung) + "</THHDVu>");
                    // ThTien is the absolute value of the header goods total minus the header
                    // discount, rounded to six decimals. For example, 1000 and 50 give 950, and a
                    // difference of -200 gives 200. No status sign is applied here.
                    xmlBuild_HDon.Append(@"<ThTien>" + Math.Abs(Math.Round(Common.CheckNullNumber(row["TONG_TIEN_HANG"]) - Common.CheckNullNumber(row["TONG_CHIET_KHAU"]), 6)).ToString() + "</ThTien>");

                    if (MA_LOAI_HOA_DON == "01" || MA_LOAI_HOA_DON == "03")
                    {
                        // Takes the distinct VAT values of the lines. TSuat is written only when
                        // exactly one distinct value exists, so an invoice with mixed rates or no
                        // lines has no TSuat on the summary line.
                        DataTable dtVat = dsHangHoa.Tables[0].DefaultView.ToTable(true, new string[] { "VAT" });
                        if (dtVat.Rows.Count == 1)
                        {
                            // Mapping: 0 or above gives "n%", -1 gives KCT, -2 gives KKKNT, and
                            // any other negative value gives KHAC. The same rule appears in the goods loop.
                            int VAT = Common.CheckNullInt(dtVat.Rows[0]["VAT"]);
                            String TSuat = "KHAC";
                            if (VAT >= 0)
                                TSuat = VAT.ToString() + "%";
                            else if (VAT == -1)
                                TSuat = "KCT";
                            else if (VAT == -2)
                                TSuat = "KKKNT";
                            xmlBuild_HDon.Append(@"<TSuat>" + TSuat + "</TSuat>");
                        }
                            
                    }
                    xmlBuild_HDon.Append(@"</HHDVu>");
                    xmlBuild_HDon.Append(@"</DSHHDVu>");
                }
                else
                {
                    // Without goods lines the whole DSHHDVu element is left out.
                    if (dsHangHoa.Tables[0].Rows.Count > 0)
                    {
                        xmlBuild_HDon.Append(@"<DSHHDVu>");
                        foreach (DataRow rowHangHoa in dsHangHoa.Tables[0].Rows)
                        {
                            xmlBuild_HDon.Append(@"<HHDVu>");
                            // The per-line sign works as follows. Under HOA_DON_DIEU_CHINH a
                            // nonzero IS_DIEU_CHINH is used as is, so -1 negates the line. Under
                            // status 9 every line gets -1. Otherwise the sign is 1. A nonzero
                            // value other than ±1 would scale the amounts by that value.
                            int soTinhHuong_hang = 1;
                            if (trang_thai_dieu_chinh == (int)HOA_DON_DIEU_CHINH && (Common.CheckNullInt(rowHangHoa["IS_DIEU_CHINH"]) != 0))
                                soTinhHuong_hang = Common.CheckNullInt(rowHangHoa["IS_DIEU_CHINH"]);
                            else if (trang_thai_dieu_chinh == (int)HOA_DON_DC_CHIET_KHAU)
                                soTinhHuong_hang = -1;
                            // Each later rule overrides the earlier ones. The default is 1.
                            // IS_KHUYEN_MAI "1" gives 2. IS_DIEU_CHINH "-1" outside statuses 5 and
                            // 9 gives 3. A positive TINH_CHAT replaces all of these, and the
                            // zero-total rule below forces 4 last.
                            String TChat = "1";
                            //0-hàng hóa, dich vụ; 
                            //1-mô tả; 
                            //2-hàng khuyến mại; 
                            //3-hàng hóa chiết khấu; 
                            //4-hàng hóa đặc biệt
                            if (rowHangHoa["IS_KHUYEN_MAI"].ToString() == "1")
                                TChat = "2";
                            // Tính chất hàng hóa theo hướng dẫn của thông tư 68
                            if (rowHangHoa["IS_DIEU_CHINH"].ToString() == "-1"
                                && trang_thai_dieu_chinh != (int)HOA_DON_DIEU_CHINH && trang_thai_dieu_chinh != (int)HOA_DON_DC_CHIET_KHAU) // nếu là hóa đơn điều chỉnh và có số lượng có giá trị đã giảm.
                            {
                                TChat = "3";
                            }
                            // The column check lets the loop run on a DHOADON_HANG table that has
                            // no TINH_CHAT column.
                            if (dsHangHoa.Tables[0].Columns.Contains("TINH_CHAT") && Common.CheckNullInt(rowHangHoa["TINH_CHAT"]) > 0)
                                TChat = rowHangHoa["TINH_CHAT"].ToString();
                            // Evaluated before the forced "4" below, so on a zero-total status-5
                            // invoice, ordinary lines still count as priced lines for the TToan
                            // decision.
                            if (TChat != "4")
                                IsShowHang = true;
                            // When an adjustment invoice totals zero, every line is written with
                            // TChat 4, whatever was chosen before.
                            if (trang_thai_dieu_chinh == (int)HOA_DON_DIEU_CHINH  && Common.CheckNullNumber(row["TONG_THANH_TOAN"]) == 0)
                                TChat = "4";
                            xmlBuild_HDon.Append(@"<TChat>" + TChat + "</TChat>");

                            // thông tin hàng hóa
                            if (rowHangHoa["STT"].ToString() != "")
                                xmlBuild_HDon.Append(@"<STT>" + rowHangHoa["STT"].ToString() + "</STT>");

                            if (!String.IsNullOrEmpty(rowHangHoa["MA_HANG"].ToString().Trim()))
                                xmlBuild_HDon.Append(@"<MHHDVu>" + Common.ConvertXMLData(rowHangHoa["MA_HANG"].ToString().Trim()) + "</MHHDVu>");
                            String sTenHang = rowHangHoa["TEN_HANG"].ToString().Trim();
                            xmlBuild_HDon.Append(@"<THHDVu>" + Common.ConvertXMLData(sTenHang) + "</THHDVu>");
                            // TEN_DVT2 comes from the SDVT join, so DVTinh is left out when the
                            // unit code matches no catalog row.
                            String tenDVT = rowHangHoa["TEN_DVT2"].ToString().Trim();
                            if (!String.IsNullOrEmpty(tenDVT))
                                xmlBuild_HDon.Append(@"<DVTinh>" + Common.ConvertXMLData(tenDVT) + "</DVTinh>");
                            // The check looks at the stored value and the sign is applied
                            // afterwards, so any negative output comes only from the multiplier.
                            // SO_LUONG 2.5 on a status 9 invoice is written as -2.5. Stored zero
                            // or negative values omit the element.
                            if (Common.CheckNullNumber(rowHangHoa["SO_LUONG"]) > 0)
                                xmlBuild_HDon.Append(@"<SLuong>" + (Math.Round(Common.CheckNullNumber(rowHangHoa["SO_LUONG"]), 6) * soTinhHuong_hang).ToString() + "</SLuong>");
                            if (Common.CheckNullNumber(rowHangHoa["DON_GIA"]) > 0)
                                xmlBuild_HDon.Append(@"<DGia>" + (Math.Round(Common.CheckNullNumber(rowHangHoa["DON_GIA"]), 6) * soTinhHuong_hang).ToString() + "</DGia>");
                            // This stays 0 unless the comparison below passes. When it does, the
                            // full discount is added back into ThTien under the same sign.
                            double chiet_khau_t = 0;
                            if (MA_LOAI_HOA_DON != "05" && MA_LOAI_HOA_DON != "06")
                            {
                                if (Common.CheckNullNumber(rowHangHoa["CHIET_KHAU_TIEN"]) > 0)
                                {
                                   // Division binds before subtraction, so only a third of
                                   // CHIET_KHAU_TIEN is taken off the gross. When the result still
                                   // exceeds THANH_TIEN, the discount is added back into ThTien
                                   // below. Example: price 100, quantity 10, discount 100 and
                                   // THANH_TIEN 900 give 1000 - 33.33 = 966.67 > 900, so ThTien
                                   // becomes 1000.
                                   if(Common.CheckNullNumber(rowHangHoa["DON_GIA"])* Common.CheckNullNumber(rowHangHoa["SO_LUONG"]) - Common.CheckNullNumber(rowHangHoa["CHIET_KHAU_TIEN"])/3> Common.CheckNullNumber(rowHangHoa["THANH_TIEN"]))
                                         chiet_khau_t =Common.CheckNullNumber(rowHangHoa["CHIET_KHAU_TIEN"]);
                                    // The discount percent is rounded to four decimals and the
                                    // amount to six, and both take the line sign. Types 05 and 06,
                                    // and lines without a positive discount amount, omit both
                                    // elements.
                                    xmlBuild_HDon.Append(@"<TLCKhau>" + (Math.Round(Common.CheckNullNumber(rowHangHoa["CHIET_KHAU_PHAN_TRAM"]),4) * soTinhHuong_hang).ToString() + "</TLCKhau>");
                                    xmlBuild_HDon.Append(@"<STCKhau>" + (Math.Round(Common.CheckNullNumber(rowHangHoa["CHIET_KHAU_TIEN"]), 6) * soTinhHuong_hang).ToString() + "</STCKhau>");
                                }
                            }
                            // For example, a status 9 line with THANH_TIEN 900 and no added
                            // discount is written as -900. Rounding happens after the sign and the
                            // add-back are applied.
                            xmlBuild_HDon.Append(@"<ThTien>" + Math.Round(Common.CheckNullNumber(rowHangHoa["THANH_TIEN"])* soTinhHuong_hang+ (chiet_khau_t* soTinhHuong_hang), 6).ToString() + "</ThTien>");
                            if (MA_LOAI_HOA_DON == "01" || MA_LOAI_HOA_DON == "03")
                            {
                                String TSuat = "KHAC";
                                // The per-line rate follows the same mapping as the summary line.
                                // Types other than 01 and 03 get no TSuat.
                                int VAT = Common.CheckNullInt(rowHangHoa["VAT"]);
                                if (VAT >= 0)
                                {
                                    TSuat = VAT.ToString() + "%";
                                }
                                else if (VAT == -1)
                                    TSuat = "KCT";
                                else if (VAT == -2)
                                    TSuat = "KKKNT";
                                xmlBuild_HDon.Append(@"<TSuat>" + TSuat + "</TSuat>");
                            }


                            // Cleared so that items from the previous line do not carry over.
                            xmlSubItem = "";
                            int IS_DIEU_CHINH = Common.CheckNullInt(rowHangHoa["IS_DIEU_CHINH"]);
                            // TCDChinh appears only under status 5 or 9 with a nonzero
                            // IS_DIEU_CHINH: -1 gives 2 and 1 gives 1. Any other nonzero value
                            // gets no TCDChinh but still gets the line notes.
                            if (IS_DIEU_CHINH == 0 || (trang_thai_dieu_chinh != (int)HOA_DON_DIEU_CHINH && trang_thai_dieu_chinh!=(int)HOA_DON_DC_CHIET_KHAU))
                                xmlSubItem = "";
                            else if (IS_DIEU_CHINH == -1)
                                xmlSubItem = "<TTin><TTruong>TCDChinh</TTruong><KDLieu>numeric</KDLieu><DLieu>2</DLieu></TTin>";
                            else if (IS_DIEU_CHINH == 1)
                                xmlSubItem = "<TTin><TTruong>TCDChinh</TTruong><KDLieu>numeric</KDLieu><DLieu>1</DLieu></TTin>";
                            // This line-level call uses the line config and line extension data,
                            // marks the row as a goods line, and passes the line sign.
                            xmlSubItem += CreateNoteExtension_TT68_HoaDon(1, MA_LOAI_HOA_DON, trang_thai_dieu_chinh.ToString(), rowHangHoa, tableConfigHH, dsHangHoa_Extension, true, soTinhHuong_hang);
                            if (!String.IsNullOrEmpty(xmlSubItem))
                                xmlBuild_HDon.Append(@"<TTKhac>" + xmlSubItem + "</TTKhac>");

                            xmlBuild_HDon.Append(@"</HHDVu>");
                        }
                        xmlBuild_HDon.Append(@"</DSHHDVu>");
                        xmlSubItem = "";
                    }
                }
                #endregion
                #region Thông tin thanh toán hóa đơn TT68 MTT gia tăng
                // Types 05 and 06 get no TToan block at all.
                if (MA_LOAI_HOA_DON != "05" && MA_LOAI_HOA_DON != "06")
                {
                    if (trang_thai_dieu_chinh == (int)HOA_DON_DC_CHIET_KHAU)
                        soNhanTinhHuong_HangHoa = -1;
                    // TToan is skipped only for status 5 when there are no lines or every line is
                    // TChat 4. In the consolidated-list branch IsShowHang is already true, so
                    // TToan is always written there.
                    if (!(trang_thai_dieu_chinh == (int)HOA_DON_DIEU_CHINH && (dsHangHoa.Tables[0].Rows.Count <= 0 || !IsShowHang)))
                    {
                        {
                            xmlBuild_HDon.Append(@"<TToan>");
                            // The per-rate summary THTTLTSuat is built only for types 01 and 03.
                            if (MA_LOAI_HOA_DON == "01" || MA_LOAI_HOA_DON == "03")
                            {
                                xmlBuild_HDon.Append(@"<THTTLTSuat>");
                                // thuế tổng hợp theo tỷ lệ
                                DataRow[] arrDetail = dsHangHoa.Tables[0].Select("VAT=-2");
                                if (arrDetail.Length > 0)
                                {
                                    decimal dTongTien = 0;
                                    for (int i = 0; i < arrDetail.Length; i++)
                                    {
                                        int so_nhan = 1;
                                        // The per-line sign applies only under status 5. Status 9
                                        // lines keep 1 here because the group total is multiplied
                                        // once by soNhanTinhHuong_HangHoa (-1), which avoids
                                        // negating twice. Two KCT lines of 100 and 50 on a status
                                        // 9 invoice give ThTien -150.
                                        if (trang_thai_dieu_chinh == (int)HOA_DON_DIEU_CHINH && (Common.CheckNullInt(arrDetail[i]["IS_DIEU_CHINH"]) != 0))
                                            so_nhan = Common.CheckNullInt(arrDetail[i]["IS_DIEU_CHINH"]);
                                        dTongTien += Common.CheckNullNumberD(arrDetail[i]["THANH_TIEN"]) * so_nhan;

                                    }
                                    xmlBuild_HDon.Append(@"<LTSuat><TSuat>KKKNT</TSuat>");
                                    xmlBuild_HDon.Append(@"<ThTien>" + Math.Round(dTongTien * soNhanTinhHuong_HangHoa, 6).ToString() + "</ThTien>");
                                    // The tax amount for the KKKNT and KCT groups is always
                                    // written as 0.
                                    xmlBuild_HDon.Append(@"<TThue>0</TThue>");
                                    xmlBuild_HDon.Append(@"</LTSuat>");
                                }

                                arrDetail = dsHangHoa.Tables[0].Select("VAT=-1");
                                if (arrDetail.Length > 0)
                                {
                                    decimal dTongTien = 0;
                                    for (int i = 0; i < arrDetail.Length; i++)
                                    {
                                        int so_nhan = 1;
                                        if (trang_thai_dieu_chinh == (int)HOA_DON_DIEU_CHINH && (Common.CheckNullInt(arrDetail[i]["IS_DIEU_CHINH"]) != 0))
                                            so_nhan = Common.CheckNullInt(arrDetail[i]["IS_DIEU_CHINH"]);
                                        dTongTien += Common.CheckNullNumberD(arrDetail[i]["THANH_TIEN"]) * so_nhan;
                                    }
                                    xmlBuild_HDon.Append(@"<LTSuat><TSuat>KCT</TSuat>");
                                    xmlBuild_HDon.Append(@"<ThTien>" + Math.Round(dTongTien * soNhanTinhHuong_HangHoa, 6).ToString() + "</ThTien>");
                                    xmlBuild_HDon.Append(@"<TThue>0</TThue>");
                                    xmlBuild_HDon.Append(@"</LTSuat>");
                                }
                                // sẽ dùng danh mục vats để sắp xếp thứ tự trong thuế GTGT
                                for (int j = 0; j < dsVAT.Tables[0].Rows.Count; j++)
                                {
                                    // The rates come from the catalog, so a line whose VAT matches
                                    // no catalog row and is neither -1 nor -2 appears in no group.
                                    String VAT = dsVAT.Tables[0].Rows[j]["VAT"].ToString();
                                    // The catalog value is formatted under the en-US culture set
                                    // at the start, so a fractional rate keeps the "." that the
                                    // DataTable filter syntax expects.
                                    arrDetail = dsHangHoa.Tables[0].Select("VAT=" + VAT);
                                    if (arrDetail.Length > 0)
                                    {
                                        // For example, two 10% lines with THANH_TIEN 100 and 200
                                        // and VAT_TIEN 10 and 20, on a status 5 invoice where the
                                        // second line has IS_DIEU_CHINH -1, give ThTien -100 and
                                        // TThue -10.
                                        decimal dTongTien_VAT = 0;
                                        decimal dTongTien = 0;
                                        for (int i = 0; i < arrDetail.Length; i++)
                                        {
                                            int so_nhan = 1;
                                            if (trang_thai_dieu_chinh == (int)HOA_DON_DIEU_CHINH && (Common.CheckNullInt(arrDetail[i]["IS_DIEU_CHINH"]) != 0))
                                                so_nhan = Common.CheckNullInt(arrDetail[i]["IS_DIEU_CHINH"]);
                                            dTongTien_VAT += Common.CheckNullNumberD(arrDetail[i]["VAT_TIEN"]) * so_nhan;
                                            dTongTien += Common.CheckNullNumberD(arrDetail[i]["THANH_TIEN"]) * so_nhan;
                                        }
                                        // The rate label is the catalog value as text followed by
                                        // "%".
                                        xmlBuild_HDon.Append(@"<LTSuat><TSuat>" + VAT + "%</TSuat>");
                                        xmlBuild_HDon.Append(@"<ThTien>" + Math.Round(dTongTien * soNhanTinhHuong_HangHoa, 6).ToString() + "</ThTien>");
                                        xmlBuild_HDon.Append(@"<TThue>" + Math.Round(dTongTien_VAT * soNhanTinhHuong_HangHoa, 6).ToString() + "</TThue>");
                                        xmlBuild_HDon.Append(@"</LTSuat>");
                                    }

                                }
                                xmlBuild_HDon.Append(@"</THTTLTSuat>");
                                // These totals come from the header fields and not from the sums
                                // of the groups, and they carry the invoice-level sign.
                                xmlBuild_HDon.Append(@"<TgTCThue>" + Math.Round(Common.CheckNullNumber(row["TONG_TIEN_HANG"]) * soNhanTinhHuong_HangHoa, 6).ToString() + "</TgTCThue>");
                                xmlBuild_HDon.Append(@"<TgTThue>" + Math.Round(Common.CheckNullNumber(row["TONG_TIEN_THUE"]) * soNhanTinhHuong_HangHoa, 6).ToString() + "</TgTThue>");


                            }
                            else if (MA_LOAI_HOA_DON == "02" || MA_LOAI_HOA_DON == "04")
                                xmlSubItem = "<TTin><TTruong>Tổng tiền hàng</TTruong><KDLieu>numeric</KDLieu><DLieu>" + Math.Round(Common.CheckNullNumber(row["TONG_TIEN_HANG"]) * soNhanTinhHuong_HangHoa, 6).ToString() + "</DLieu></TTin>";

                            // The other-fee list appears only for a positive total, and its amount
                            // does not take the status 9 sign.
                            if (Common.CheckNullNumber(row["TONG_PHI_KHAC"]) > 0)
                            {
                                xmlBuild_HDon.Append(@"<DSLPhi>");
                                xmlBuild_HDon.Append(@"<LPhi>");
                                xmlBuild_HDon.Append(@"<TLPhi>Phí khác</TLPhi>");
                                xmlBuild_HDon.Append(@"<TPhi>" + Math.Round(Common.CheckNullNumber(row["TONG_PHI_KHAC"]), 6).ToString() + "</TPhi>");
                                xmlBuild_HDon.Append(@"</LPhi>");
                                xmlBuild_HDon.Append(@"</DSLPhi>");
                            }
                            // chiết khấu thương mại
                            if (Common.CheckNullNumber(row["TONG_CHIET_KHAU"]) > 0)
                                xmlBuild_HDon.Append(@"<TTCKTMai>" + Math.Round(Common.CheckNullNumber(row["TONG_CHIET_KHAU"]), 6).ToString() + "</TTCKTMai>");
                            // The amount in words is taken as stored. It is rewritten by DocTienAm
                            // only when the status text is "5", the total is negative, a wording
                            // code exists and the words are not empty.
                            string sbangchu = Common.CheckNullString(row["TONG_THANH_TOAN_BANG_CHU"]);
                            if (row["TRANG_THAI_DIEU_CHINH"].ToString() == "5" && Common.CheckNullNumber(row["TONG_THANH_TOAN"]) < 0 && !String.IsNullOrEmpty(docTienAmCode) && sbangchu != "")
                            {
                                sbangchu = DocTienAm(docTienAmCode, sbangchu);
                            }
                            // The grand total carries the invoice-level sign, so a status 9 total
                            // of 1100 is written as -1100.
                            xmlBuild_HDon.Append(@"<TgTTTBSo>" + Math.Round(Common.CheckNullNumber(row["TONG_THANH_TOAN"]) * soNhanTinhHuong_HangHoa, 6).ToString() + "</TgTTTBSo>");
                            xmlBuild_HDon.Append(@"<TgTTTBChu>" + sbangchu + "</TgTTTBChu>");

                            // For types 02 and 04, xmlSubItem already holds the "Tổng tiền hàng"
                            // item, so the section 4 notes are appended after it. For other types
                            // it starts empty.
                            xmlSubItem += CreateNoteExtension_TT68_HoaDon(4, MA_LOAI_HOA_DON, trang_thai_dieu_chinh.ToString(), row, tableConfig, dsExtension, false, 1);
                            if (!String.IsNullOrEmpty(xmlSubItem))
                                xmlBuild_HDon.Append(@"<TTKhac>" + xmlSubItem + "</TTKhac>");
                            xmlSubItem = "";


                            xmlBuild_HDon.Append(@"</TToan>");
                        }
                    }

                }
                #endregion
                xmlBuild_HDon.Append(@"</NDHDon>");


                #region Thông tin TT Khác
                // BK depends on THONG_BAO_BANG_KE alone, so it is set even when
                // isBangKe_ShowHangChung is false and the goods are listed line by line.
                string loaiHienThi = "HD";
                if (show_bang_ke == 1) loaiHienThi = "BK";
                // This trailing TTKhac is always written, because its "Loại hiển thị" item is
                // unconditional.
                xmlBuild_HDon.Append(@"<TTKhac>");
                xmlBuild_HDon.Append(@"<TTin><TTruong>Loại hiển thị</TTruong><KDLieu>string</KDLieu><DLieu>" + loaiHienThi + "</DLieu></TTin>");
                xmlSubItem = CreateNoteExtension_TT68_HoaDon(5, MA_LOAI_HOA_DON, trang_thai_dieu_chinh.ToString(), row, tableConfig, dsExtension, false, 1);
                // Section 5 items go straight into the TTKhac opened above, with no extra
                // wrapper.
                if (!String.IsNullOrEmpty(xmlSubItem))
                    xmlBuild_HDon.Append(xmlSubItem);
                xmlBuild_HDon.Append(@"</TTKhac>");
                #endregion
                xmlBuild_HDon.Append(@"</DLHDon>");
                xmlBuild_HDon.Append(@"</HDon>");


                // Parsing checks that the output is well formed. Any XmlException goes to the
                // catch block, and OuterXml returns the document serialized again.
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(xmlBuild_HDon.ToString());
                return xmlDocument.OuterXml;
            }
            catch (Exception ex)
            {
                // On any failure, error is replaced with MsgLib.LoiXuatHoaDon and given the
                // exception message. The empty string returned is the caller's signal that no XML
                // was built.
                error = MsgLib.LoiXuatHoaDon;
                error.Description = ex.Message;
                return "";
            }
            finally
            {
                // The connection is closed only in connection mode. The culture is always put
                // back, whether the method succeeded or failed.
                if (isSuDungTran == 0)
                    connection.Close();
                Thread.CurrentThread.CurrentCulture = oldCI;
            }

        }
        #endregion
    }
}
