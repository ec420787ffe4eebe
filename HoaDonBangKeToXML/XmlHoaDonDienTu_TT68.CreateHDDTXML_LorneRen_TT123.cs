/*
 * Builds the XML text of one electronic invoice from its database rows and returns it as a string,
 * or returns an empty string with error filled in when any step throws. It first loads the invoice
 * header, its lines, optional summary-line data, extension notes, active VAT rates and two
 * per-seller settings, using either the open connection or the caller's transaction. It then
 * appends the TTChung, NBan, NMua, DSHHDVu, TToan and trailing TTKhac sections, in that fixed
 * order, into one StringBuilder. Finally it re-parses the text with XmlDocument before returning
 * it. The thread culture is switched to en-US for the whole run and restored in finally.
 */
using System;
using System.Data;
using System.Text;
using System.Xml;
using System.Data.SqlClient;
using System.Globalization;
using Ict.HDDT.DA;
using static HoaDonBangKeToXML.TRANG_THAI_DIEU_CHINH_HOA_DON;

namespace HoaDonBangKeToXML
{
    using Common = global::Common.Common;
    public static partial class XmlHoaDonDienTu_TT68
    {

        #region CreateXML_LorneRen_TT123_09_7_2021
        /// <summary>
        /// With isSuDungTran 0, every query runs on connection, which is opened if needed and
        /// closed in finally. Any other value sends every query through sTransaction and leaves the
        /// connection state to the caller. An empty glbUrlWebTraCuu is replaced from SYSPARA for
        /// the seller. isBangKe_ShowHangChung only matters when the header's THONG_BAO_BANG_KE is
        /// 1.
        /// </summary>
        public static string CreateHDDTXML_LorneRen_TT123(decimal dHoadonId, ref MsgError error, SqlConnection connection, string glbUrlWebTraCuu, bool isBangKe_ShowHangChung, SqlTransaction sTransaction = null, int isSuDungTran = 0, int isChiNhanh = 0)
        {
            // Giới hạn 3 chữ số và thêm dấu phẩy
            CultureInfo oldCI = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Numbers below are turned into text with the parameterless ToString, and the PBan
            // version is parsed with Convert.ToDecimal, so both depend on the current culture.
            // en-US makes the decimal separator a period. The old culture is put back in finally.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            DataSet dsHoaDon = null;
            DataSet dsHangHoa = null;
            DataSet dsExtension = null;
            DataSet dsExtensionMoRong = null;
            DataSet dsAdditionalRef = null;
            DataSet dsAdditional = null;
            // dsThueSuat is first reused for the URL lookup. It is later overwritten by the STHUE
            // rate list, which is what the per-rate totals read.
            DataSet dsThueSuat = null;
            // Holds the seller's DOC_TIEN_AM setting; an empty value turns off the rewrite of the
            // amount in words near the end.
            string doc_tien_am = string.Empty;
            try
            {
                // The inner if binds to this outer if, so the connection is opened only in
                // own-connection mode. The matching Close in finally uses the same test.
                if (isSuDungTran == 0)
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }

                #region Load Data
                string sql = "";
                // The header is inner-joined to DHOADON_DIEN_TU, so an invoice without an
                // electronic-invoice row yields no row at all. The left joins add EMAIL from the
                // seller unit, the type name and PHIEN_BAN_XML, and the payment method name.
                // Branch columns from SCHI_NHANH are aliased with a CN_ prefix so they stay apart
                // from DHOADON's own TEN_CN.
                sql = string.Format("SELECT a.*,b.TEN_LOAI_HOA_DON,c.TEN_HINHTHUCTT,TRANG_THAI_DIEU_CHINH,[NGAY_DIEU_CHINH],[NOI_DUNG_DIEU_CHINH],[SO_HOA_DON_GOC],[KY_HIEU_GOC],[NGAY_HOA_DON_GOC],[MAU_SO_GOC],dt.MA_QR_CODE,dv.EMAIL,dt.DHOADONID_GOC,cn.TEN_CN as CN_TEN_CN,cn.DIA_CHI as CN_DIA_CHI,cn.DIEN_THOAI as CN_DIEN_THOAI,cn.FAX as CN_FAX,cn.NGUOI_LIEN_HE as CN_NGUOI_LIEN_HE,b.PHIEN_BAN_XML FROM DHOADON a inner join DHOADON_DIEN_TU dt on a.DHOADONID=dt.DHOADONID left join SDONVI dv on a.BEN_BAN_MA_DV = dv.MA_DV  left join SLOAI_HOA_DON b \r\n                on a.MA_LOAI_HOA_DON=b.MA_LOAI_HOA_DON left join SHINHTHUCTT c on a.MA_HINHTHUCTT =c.MA_HINHTHUCTT left join SCHI_NHANH cn on a.MA_CN=cn.MA_CN  WHERE a.DHOADONID = {0}", dHoadonId );

                if (isSuDungTran == 0)
                    dsHoaDon = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql);
                else
                    dsHoaDon = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql);


                // Only the first header row is used. When the joins return none, Rows[0] throws,
                // the catch block fills error and the method returns an empty string.
                DataRow drDm = dsHoaDon.Tables[0].Rows[0];

                string MA_LOAI_HOA_DON = drDm["MA_LOAI_HOA_DON"].ToString();
                // The adjustment status steers most steps below. Replacement and adjustment
                // invoices get the TTHDLQuan block, adjustment invoices sign line amounts and
                // totals by IS_DIEU_CHINH, and the discount-adjustment status is handed off
                // entirely.
                int trang_thai_hddt = Common.CheckNullInt(drDm["TRANG_THAI_DIEU_CHINH"]);
              
                if (trang_thai_hddt == (int)HOA_DON_DC_CHIET_KHAU)
                {
                    // For this status the whole document comes from
                    // CreateHDDTXML_LorneRen_CKTM_TT123 with the same arguments. Because the
                    // return sits inside try, finally still runs afterwards: it closes the
                    // connection in own-connection mode and restores the culture.
                    return CreateHDDTXML_LorneRen_CKTM_TT123(dHoadonId, ref error, connection, glbUrlWebTraCuu, isBangKe_ShowHangChung, sTransaction, isSuDungTran, isChiNhanh);

                }
                // THONG_BAO_BANG_KE equal to 1, combined with isBangKe_ShowHangChung, switches the
                // goods section to a single summary line. On its own it sets the trailing Loại
                // hiển thị entry to BK.
                double show_bang_ke = Common.CheckNullNumber(dsHoaDon.Tables[0].Rows[0]["THONG_BAO_BANG_KE"]);

                // The non-short-circuit & evaluates both operands but gives the same result as &&.
                // dsAdditional is filled only under this condition, and the summary-line block
                // reads it only under the same condition, so it is always loaded before that read.
                if ((show_bang_ke == 1) & (isBangKe_ShowHangChung))//HDXD12 hien thi hang chung
                {
                    sql = string.Format("SELECT * FROM DHOADON_HANG_CHUNG WHERE DHOADONID = {0}", dHoadonId);
                    if (isSuDungTran == 0)
                        dsAdditional = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql);
                    else
                        dsAdditional = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql);
                }

                // Lines come back ordered by STT, which fixes the order of the HHDVu elements. The
                // left join supplies the unit name as TEN_DVT2, so a line whose MA_DVT has no SDVT
                // match gets no DVTinh.
                sql = string.Format(@"SELECT h.*, s.TEN_DVT As TEN_DVT2 FROM DHOADON_HANG h LEFT JOIN SDVT s ON h.MA_DVT=s.MA_DVT WHERE DHOADONID={0} ORDER BY h.STT asc", dHoadonId);
                if (isSuDungTran == 0)
                    dsHangHoa = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql);
                else
                    dsHangHoa = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql);

                
                // A caller-supplied URL wins; otherwise the seller's URL_WEB_TRA_CUU row in
                // SYSPARA is used. With no such row the URL stays empty and DCTC is left out of
                // TTChung.
                if (string.IsNullOrEmpty(glbUrlWebTraCuu))
                {
                    sql = string.Format("SELECT A.ECUSSTRING FROM SYSPARA  A  WHERE A.MA_DV = '{0}' AND A.CODE='URL_WEB_TRA_CUU'", Common.CheckNullString(dsHoaDon.Tables[0].Rows[0]["BEN_BAN_MA_DV"]).Replace("'", "''"));
                    if (isSuDungTran == 0)
                        dsThueSuat = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql);
                    else
                        dsThueSuat = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql);

                    if (dsThueSuat.Tables[0].Rows.Count > 0)
                    {
                        glbUrlWebTraCuu = dsThueSuat.Tables[0].Rows[0]["ECUSString"].ToString();
                    }
                }

                // The name joined from SHINHTHUCTT is preferred; an unmatched MA_HINHTHUCTT falls
                // back to the free-text HINH_THUC_TT column.
                string TEN_HINHTHUCTT = dsHoaDon.Tables[0].Rows[0]["TEN_HINHTHUCTT"].ToString();
                if (string.IsNullOrEmpty(TEN_HINHTHUCTT))
                    TEN_HINHTHUCTT = dsHoaDon.Tables[0].Rows[0]["HINH_THUC_TT"].ToString();


                //Note mo rong
                sql = string.Format(@"SELECT a.*, b.* FROM DHOADON_EXTENSION  a INNER JOIN [DHOADON_EXTENSION_CAUHINH] b on a.MA_TIEU_CHI=b.MA_TIEU_CHI WHERE a.DHOADONID={0} and b.MA_DV='{1}' ", dHoadonId, dsHoaDon.Tables[0].Rows[0]["BEN_BAN_MA_DV"].ToString().Replace("'", "''"));
                // Header-level extension values are kept only for criteria configured for this
                // seller. This DataSet goes to every header-level CreateNoteExtension_TT68_HoaDon
                // call below.
                if (isSuDungTran == 0)
                    dsExtension = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql);
                else
                    dsExtension = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql);

                // Line-level extension values for every line of the invoice; they are passed with
                // each line row to CreateNoteExtension_TT68_HoaDon inside the line loop.
                sql = string.Format("SELECT * FROM DHOADON_HANG_EXTENSION WHERE DHOADONID = {0}", dHoadonId);
                if (isSuDungTran == 0)
                    dsExtensionMoRong = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql);
                else
                    dsExtensionMoRong = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql);

                sql = string.Format(@"SELECT * FROM DHOADON_HANG_EXTENSION_CAUHINH WHERE MA_DV = '{0}'", drDm["BEN_BAN_MA_DV"].ToString().Replace("'", "''"));
                // Active GTGT rates of zero or more, sorted ascending, so the per-rate groups in
                // THTTLTSuat come out lowest first, such as 5% before 10%. The codes -1 and -2 are
                // excluded here and get their own groups.
                string sqlThueSuat = "SELECT * FROM STHUE where LOAI = 'GTGT' and isnull(IS_SU_DUNG,0)=1 and isnull(VAT,0)>=0 order by  VAT ";
                if (isSuDungTran == 0)
                {
                    dsAdditionalRef = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql);
                    dsThueSuat = SqlHelper.ExecuteDataset(connection, CommandType.Text, sqlThueSuat);

                }
                else
                {
                    dsAdditionalRef = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql);
                    dsThueSuat = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sqlThueSuat);

                }

                //ghi chú doc tien am
                sql = string.Format(" SELECT ECUSString FROM SYSPARA WHERE MA_DV = '{0}' and Code ='DOC_TIEN_AM'", dsHoaDon.Tables[0].Rows[0]["BEN_BAN_MA_DV"].ToString().Replace("'", "''"));
                if (isSuDungTran == 0)
                {
                    doc_tien_am = Common.CheckNullString(SqlHelper.ExecuteScalar(connection, CommandType.Text, sql));

                }
                else
                    doc_tien_am = Common.CheckNullString(SqlHelper.ExecuteScalar(sTransaction, CommandType.Text, sql));

                #endregion

                string TenLoaiHoaDon = drDm["TEN_LOAI_HOA_DON"].ToString();
                if (string.IsNullOrEmpty(TenLoaiHoaDon))
                    TenLoaiHoaDon = "Hóa đơn giá trị gia tăng";

                #region Load detail
                DataTable m_dtMainDetail = null;
                DataTable m_dtExtraDetail = null;
                Boolean m_bIs_Dientich = true;
                Boolean m_bIs_MaKhach = true;
                // Fills the seller's extension configuration through ref parameters on the same
                // connection or transaction. m_dtMainDetail goes to the header-level note calls
                // and m_dtExtraDetail to the line-level ones, so this must run before any section
                // is built.
                Common.GetTableConfigXML_32KhuyenNghi(connection, drDm["BEN_BAN_MA_DV"].ToString(), ref m_dtMainDetail, ref m_dtExtraDetail, ref m_bIs_Dientich, ref m_bIs_MaKhach, sTransaction, isSuDungTran, isChiNhanh);

                #endregion

                #region Khởi tạo

                // DIEU_CHINH_NHIEU_HD 1 makes related invoices be described by list number
                // (SBKCLQuan). Any other value references one original invoice. The value 2 also
                // adds SBKe and NBKe to TTChung.
                int dchinh_nhieu_hoadon = Common.CheckNullInt(drDm["DIEU_CHINH_NHIEU_HD"]);
                StringBuilder strXml = new StringBuilder("");


                // Attributes are single-quoted in the built text. The result is re-parsed at the
                // end, so the returned string is XmlDocument's own serialization of it.
                strXml.Append("<?xml version='1.0' encoding='utf-8'?>");
                strXml.Append("<HDon>");

                strXml.Append(@"<DLHDon Id='data123'>");

                #region Thông tin chung
                // PBan takes PHIEN_BAN_XML only when its digits, read without dots, exceed 210:
                // 2.1.1 gives 211 and is used, while 2.0.0 gives 200 and 2.1.0 is written instead.
                // A value that doesn't parse as a number throws, and the method returns empty.
                // NLap is written as yyyy-MM-dd, or as an empty element when the column is null.
                strXml.Append("<TTChung>");
                //<PBan>Phiên bản chuẩn dữ liệu hóa đơn điện từ</PBan>
                if (!string.IsNullOrEmpty(drDm["PHIEN_BAN_XML"].ToString()) && Convert.ToDecimal(drDm["PHIEN_BAN_XML"].ToString().Replace(".", "")) > 210)
                    strXml.Append("<PBan>" + drDm["PHIEN_BAN_XML"].ToString() + "</PBan>");
                else
                    strXml.Append("<PBan>2.1.0</PBan>");

                //<THDon>Tên hóa đơn</THDon>
                strXml.Append("<THDon>" + TenLoaiHoaDon + "</THDon>");
                //<KHMSHDon>Ký hiệu mẫu số hóa đơn</KHMSHDon>
                strXml.Append("<KHMSHDon>" + drDm["MAU_SO"].ToString() + "</KHMSHDon>");
                //<KHHDon>Ký hiệu hóa đơn</KHHDon>
                strXml.Append("<KHHDon>" + drDm["KY_HIEU"].ToString() + "</KHHDon>");
                //<SHDon>Số hóa đơn</SHDon>
                strXml.Append("<SHDon>" + drDm["SO_HOA_DON"] + "</SHDon>");

                //<NLap>Ngày lập hóa đơn</NLap>
                if (drDm["NGAY_HOA_DON"].ToString() != "") strXml.Append("<NLap>" + Convert.ToDateTime(drDm["NGAY_HOA_DON"]).ToString("yyyy-MM-dd") + "</NLap>");
                else strXml.Append("<NLap></NLap>");

                //<HDCTTChinh>Loại hóa đơn có mã khởi tạo từ máy tính tiền</HDCTTChinh
                if (MA_LOAI_HOA_DON == "01") strXml.Append("<HDCTTChinh>0</HDCTTChinh>");
                else if (MA_LOAI_HOA_DON == "02") strXml.Append("<HDDCKPTQuan>0</HDDCKPTQuan>");
                else if (MA_LOAI_HOA_DON == "04") strXml.Append("<HDDCKPTQuan>1</HDDCKPTQuan>");
                //<SBKe>Số bảng kê</SBKe>
                if (dchinh_nhieu_hoadon==2 || trang_thai_hddt==(int)HOA_DON_DC_CHIET_KHAU)
                {
                    // The list number and date come from the related-list columns. The date falls
                    // back to the invoice date, then to an empty NBKe.
                    strXml.Append("<SBKe>" + drDm["SO_BANG_KE_LIEN_QUAN"] + "</SBKe>");
                    if (drDm["NGAY_BANG_KE_LIEN_QUAN"].ToString() != "") strXml.Append("<NBKe>" + Convert.ToDateTime(drDm["NGAY_BANG_KE_LIEN_QUAN"]).ToString("yyyy-MM-dd") + "</NBKe>");
                    else if(drDm["NGAY_HOA_DON"].ToString() != "") strXml.Append("<NBKe>" + Convert.ToDateTime(drDm["NGAY_HOA_DON"]).ToString("yyyy-MM-dd") + "</NBKe>");
                    else strXml.Append("<NBKe></NBKe>");
                }
                else if (show_bang_ke == 1 & isBangKe_ShowHangChung)
                {
                    // In summary-line mode the list number is SO_DON_HANG and the date is
                    // NGAY_IN_BANG_KE, with the same fallback to the invoice date and then to an
                    // empty element.
                    strXml.Append("<SBKe>" + drDm["SO_DON_HANG"] + "</SBKe>");
                    if (drDm["NGAY_IN_BANG_KE"].ToString() != "") strXml.Append("<NBKe>" + Convert.ToDateTime(drDm["NGAY_IN_BANG_KE"]).ToString("yyyy-MM-dd") + "</NBKe>");
                    else if (drDm["NGAY_HOA_DON"].ToString() != "") strXml.Append("<NBKe>" + Convert.ToDateTime(drDm["NGAY_HOA_DON"]).ToString("yyyy-MM-dd") + "</NBKe>");
                    else strXml.Append("<NBKe></NBKe>");
                }
                
                //<DVTTe>Đơn vị tiền tệ</DVTTe>
                strXml.Append("<DVTTe>" + drDm["MA_NT"] + "</DVTTe>");
                //<TGia>Tỷ giá ngoại tệ</TGia>
                strXml.Append("<TGia>" + Math.Round(Common.CheckNullNumber(drDm["TY_GIA"]), 2).ToString() + "</TGia>");
                //<HTTToan>Phương thức thanh toán</HTTToan>
                if (MA_LOAI_HOA_DON != "05" && MA_LOAI_HOA_DON != "06")
                {
                    // Types 05 and 06 carry no payment method. TGia above is rounded to two
                    // places, so 23456.789 becomes 23456.79.
                    strXml.Append("<HTTToan>" + Common.ConvertXMLData(TEN_HINHTHUCTT) + "</HTTToan>");
                }

                //<MSTTCGP>Mã số thuế tổ chức cung cấp giải pháp 0101300842</MSTTCGP>
                strXml.Append("<MSTTCGP>0101300842</MSTTCGP>");

                // strTTKhac collects TTin entries for one section at a time. It is reset after
                // each section's TTKhac is written, so entries stay with their own section.
                string strTTKhac = "";
                
                // TCHDon holds the computed case number, followed either by the original invoice's
                // identifiers or by a related list.
                if (trang_thai_hddt == (int)HOA_DON_THAY_THE || trang_thai_hddt == (int)HOA_DON_DIEU_CHINH || trang_thai_hddt == (int)HOA_DON_DC_CHIET_KHAU)
                {
                    // LHDCLQuan defaults to 3. It becomes 1 only when the original invoice is
                    // found with IS_TT68 equal to 3, or, in the lookup by identifiers, when
                    // MAU_SO_GOC is one character long.
                    int LoaiHddt = 3;
                    int loai_ddch = 0;
                    // Case table for TCHDon. With DIEU_CHINH_NHIEU_HD 0, a replacement gives 1 and
                    // an adjustment gives 2. With 1 they give 3 and 4. With other values they
                    // again give 1 and 2. For example, an adjustment with DIEU_CHINH_NHIEU_HD 1
                    // gets TCHDon 4 and is described by list number and date instead of the
                    // original invoice fields.
                    if (dchinh_nhieu_hoadon == 0)
                    {
                        if (trang_thai_hddt == (int)HOA_DON_THAY_THE) loai_ddch = 1;
                        else if (trang_thai_hddt == (int)HOA_DON_DIEU_CHINH) loai_ddch = 2;
                    }
                    else if (dchinh_nhieu_hoadon == 1)
                    {
                        if (trang_thai_hddt == (int)HOA_DON_THAY_THE) loai_ddch = 3;
                        else if (trang_thai_hddt == (int)HOA_DON_DIEU_CHINH) loai_ddch = 4;
                    }
                    else
                    {
                        if (trang_thai_hddt == (int)HOA_DON_DC_CHIET_KHAU) loai_ddch = 5;
                        else
                        {
                            if (trang_thai_hddt == (int)HOA_DON_THAY_THE) loai_ddch = 1;
                            else if (trang_thai_hddt == (int)HOA_DON_DIEU_CHINH) loai_ddch = 2;
                        }
                    }
                        
                    strXml.Append("<TTHDLQuan>");

                    strXml.Append(string.Format(@"<TCHDon>{0}</TCHDon>", loai_ddch));
                    if (loai_ddch == 1 || loai_ddch == 2)
                    {
                        // A positive DHOADONID_GOC is looked up directly. If that row is missing
                        // or its IS_TT68 isn't 3, LHDCLQuan stays 3 with no further fallback.
                        if (Common.CheckNullNumber(drDm["DHOADONID_GOC"]) > 0)
                        {
                            sql = string.Format("SELECT IS_TT68 from DHOADON where DHOADONID ={0}", drDm["DHOADONID_GOC"]);
                            DataTable dt_temp = null;
                            if (isSuDungTran == 0)
                                dt_temp = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql).Tables[0];
                            else
                                dt_temp = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql).Tables[0];

                            if (dt_temp.Rows.Count > 0)
                            {
                                if (Common.CheckNullInt(dt_temp.Rows[0]["IS_TT68"]) == 3) LoaiHddt = 1;
                            }
                        }
                        else
                        {
                            sql = string.Format("SELECT IS_TT68 from DHOADON where MAU_SO ='{0}' and KY_HIEU ='{1}' and  SO_HOA_DON='{2}' and  BEN_BAN_MA_DV ='{3}' ", drDm["MAU_SO_GOC"].ToString().Replace("'", "''"), drDm["KY_HIEU_GOC"].ToString().Replace("'", "''"), drDm["SO_HOA_DON_GOC"].ToString().Replace("'", "''"), drDm["BEN_BAN_MA_DV"].ToString().Replace("'", "''"));
                            DataTable dt_temp = null;
                            if (isSuDungTran == 0)
                                dt_temp = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql).Tables[0];
                            else
                                dt_temp = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql).Tables[0];

                            // Only the first matching row is checked. When nothing matches, a
                            // one-character MAU_SO_GOC still yields LHDCLQuan 1, while a longer
                            // code leaves it at 3.
                            if (dt_temp.Rows.Count > 0 && Common.CheckNullInt(dt_temp.Rows[0]["IS_TT68"]) == 3) LoaiHddt = 1;
                            else if (drDm["MAU_SO_GOC"].ToString().Length == 1) LoaiHddt = 1;
                        }
                        strXml.Append(string.Format(@"<LHDCLQuan>{0}</LHDCLQuan>", LoaiHddt));
                        strXml.Append(string.Format(@"<KHMSHDCLQuan>{0}</KHMSHDCLQuan>", drDm["MAU_SO_GOC"]));
                        strXml.Append(string.Format(@"<KHHDCLQuan>{0}</KHHDCLQuan>", drDm["KY_HIEU_GOC"]));
                        strXml.Append(string.Format(@"<SHDCLQuan>{0}</SHDCLQuan>", drDm["SO_HOA_DON_GOC"]));
                        // The original invoice date is written only when present; unlike NLap, a
                        // null date gives no empty element.
                        if (drDm["NGAY_HOA_DON_GOC"].ToString() != "") strXml.Append("<NLHDCLQuan>" + Convert.ToDateTime(drDm["NGAY_HOA_DON_GOC"]).ToString("yyyy-MM-dd") + "</NLHDCLQuan>");
                    }
                    if (loai_ddch == 3 || loai_ddch == 4)
                    {
                        // For cases 3 and 4 the list number and date come from the same
                        // related-list columns as SBKe, with the date falling back to the invoice
                        // date.
                        strXml.Append("<SBKCLQuan>" + drDm["SO_BANG_KE_LIEN_QUAN"] + "</SBKCLQuan>");
                        if (drDm["NGAY_BANG_KE_LIEN_QUAN"].ToString() != "") strXml.Append("<NBKCLQuan>" + Convert.ToDateTime(drDm["NGAY_BANG_KE_LIEN_QUAN"]).ToString("yyyy-MM-dd") + "</NBKCLQuan>");
                        else if (drDm["NGAY_HOA_DON"].ToString() != "") strXml.Append("<NBKCLQuan>" + Convert.ToDateTime(drDm["NGAY_HOA_DON"]).ToString("yyyy-MM-dd") + "</NBKCLQuan>");
                        else strXml.Append("<NBKCLQuan></NBKCLQuan>");

                    }
                    strXml.Append("</TTHDLQuan>");
                }

                //Chua biet danh cho truong
                strTTKhac = strTTKhac + "<TTin><TTruong>Mã TC</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.ConvertXMLData(drDm["MA_NHAN_HOA_DON"].ToString()) + "</DLieu></TTin>";


                if (!string.IsNullOrEmpty(glbUrlWebTraCuu))
                {
                    strTTKhac = strTTKhac + "<TTin><TTruong>DCTC</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.ConvertXMLData(glbUrlWebTraCuu) + "</DLieu></TTin>";
                }

                strTTKhac = strTTKhac + "<TTin><TTruong>Trang thái DC</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.ConvertXMLData(trang_thai_hddt.ToString()) + "</DLieu></TTin>";

                // Section number 1 selects the TTChung notes. The other header calls use 2 for the
                // seller, 3 for the buyer, 4 for totals and 5 for the trailing block, all with
                // drDm, m_dtMainDetail and dsExtension.
                strTTKhac += CreateNoteExtension_TT68_HoaDon(1, MA_LOAI_HOA_DON, trang_thai_hddt.ToString(), drDm, m_dtMainDetail, dsExtension, false);

                if (!string.IsNullOrEmpty(strTTKhac))
                    strXml.Append("<TTKhac>" + strTTKhac + "</TTKhac>");
                strTTKhac = "";


                strXml.Append("</TTChung>");
                #endregion


                #region Thông tin hàng hóa dịch vụ
                strXml.Append("<NDHDon>");

                #region Thong tin ben Ban
                strXml.Append("<NBan>");
                // The seller's MST is BEN_BAN_MA_DV, the same key used for every per-seller lookup
                // above.
                strXml.Append("<Ten>" + Common.ConvertXMLData(drDm["BEN_BAN_TEN_DV"].ToString().Trim()) + "</Ten>");
                strXml.Append("<MST>" + drDm["BEN_BAN_MA_DV"].ToString().Trim() + "</MST>");
                // For ordinary types, address, phone, email, bank account, bank name and fax are
                // always written, even as empty elements. Branch code and name appear only when
                // non-empty.
                if (MA_LOAI_HOA_DON != "05" && MA_LOAI_HOA_DON != "06")
                {
                    strXml.Append("<DChi>" + Common.ConvertXMLData(drDm["BEN_BAN_DIA_CHI"].ToString().Trim()) + "</DChi>");

                    if (drDm["MA_CN"].ToString().Trim() != "") strXml.Append("<MCHang>" + Common.ConvertXMLData(drDm["MA_CN"].ToString().Trim()) + "</MCHang>");
                    
                    // The branch name joined from SCHI_NHANH is preferred over the TEN_CN stored
                    // on DHOADON.
                    string ten_cn = drDm["CN_TEN_CN"].ToString().Trim();
                    if (string.IsNullOrEmpty(ten_cn))
                        ten_cn = drDm["TEN_CN"].ToString().Trim();
                    if (ten_cn != "") strXml.Append("<TCHang>" + Common.ConvertXMLData(ten_cn) + "</TCHang>");

                    strXml.Append("<SDThoai>" + Common.ConvertXMLData(drDm["BEN_BAN_DIEN_THOAI"].ToString().Trim()) + "</SDThoai>");
                    strXml.Append("<DCTDTu>" + Common.ConvertXMLData(drDm["EMAIL"].ToString().Trim()) + "</DCTDTu>");
                    strXml.Append("<STKNHang>" + Common.ConvertXMLData(drDm["BEN_BAN_NGAN_HANG_TAI_KHOAN"].ToString().Trim()) + "</STKNHang>");
                    strXml.Append("<TNHang>" + Common.ConvertXMLData(drDm["BEN_BAN_NGAN_HANG_TEN"].ToString().Trim()) + "</TNHang>");
                    strXml.Append("<Fax>" + Common.ConvertXMLData(drDm["BEN_BAN_FAX"].ToString().Trim()) + "</Fax>");
                    
                }
                else
                {
                    // Types 05 and 06 write transport details instead of contact fields, in
                    // different orders. 05 starts with LDDNBo and puts HDSo before the
                    // transporter. 06 starts with HDKTSo and HDKTNgay and puts HDSo after
                    // TNVChuyen.
                    if (MA_LOAI_HOA_DON == "05")
                    {
                        strXml.Append("<LDDNBo>" + Common.ConvertXMLData(drDm["LENH_DIEU_DONG_SO"].ToString().Trim()) + "</LDDNBo>");
                        strXml.Append("<DChi>" + Common.ConvertXMLData(drDm["MA_KHO_XUAT"].ToString().Trim()) + "</DChi>");
                        strXml.Append("<HDSo>" + Common.ConvertXMLData(drDm["SO_HOP_DONG_VAN_CHUYEN"].ToString().Trim()) + "</HDSo>");
                        if (drDm["NGUOI_XUAT_HANG"].ToString().Trim() != "") strXml.Append("<HVTNXHang>" + Common.ConvertXMLData(drDm["NGUOI_XUAT_HANG"].ToString().Trim()) + "</HVTNXHang>");
                        strXml.Append("<TNVChuyen>" + Common.ConvertXMLData(drDm["HO_TEN_NGUOI_VAN_CHUYEN"].ToString().Trim()) + "</TNVChuyen>");
                        strXml.Append("<PTVChuyen>" + Common.ConvertXMLData(drDm["MA_PHUONG_TIEN_VAN_CHUYEN"].ToString().Trim()) + "</PTVChuyen>");

                    }
                    else
                    {

                        strXml.Append("<HDKTSo>" + Common.ConvertXMLData(drDm["SO_HOP_DONG"].ToString().Trim()) + "</HDKTSo>");
                        if (drDm["NGAY_HOP_DONG"].ToString() != "") strXml.Append("<HDKTNgay>" + Convert.ToDateTime(drDm["NGAY_HOP_DONG"]).ToString("yyyy-MM-dd") + "</HDKTNgay>");
                        strXml.Append("<DChi>" + Common.ConvertXMLData(drDm["MA_KHO_XUAT"].ToString().Trim()) + "</DChi>");
                        if (drDm["NGUOI_XUAT_HANG"].ToString().Trim() != "") strXml.Append("<HVTNXHang>" + Common.ConvertXMLData(drDm["NGUOI_XUAT_HANG"].ToString().Trim()) + "</HVTNXHang>");
                        strXml.Append("<TNVChuyen>" + Common.ConvertXMLData(drDm["HO_TEN_NGUOI_VAN_CHUYEN"].ToString().Trim()) + "</TNVChuyen>");
                        strXml.Append("<HDSo>" + Common.ConvertXMLData(drDm["SO_HOP_DONG_VAN_CHUYEN"].ToString().Trim()) + "</HDSo>");
                        strXml.Append("<PTVChuyen>" + Common.ConvertXMLData(drDm["MA_PHUONG_TIEN_VAN_CHUYEN"].ToString().Trim()) + "</PTVChuyen>");
                    }
                    // The value is built as nested tags, each inner value escaped on its own, and
                    // DLieu holds it as text.
                    string strBanMR = "<DC>" + Common.ConvertXMLData(drDm["BEN_BAN_DIA_CHI"].ToString().Trim()) + "</DC>";
                    // Parts follow a fixed order: DC, DT, NH, TK, FX, LDD, VV. Only DC is always
                    // present; the others are added when their value is non-empty.
                    if (drDm["BEN_BAN_DIEN_THOAI"].ToString().Trim()!="") strBanMR = strBanMR + "<DT>" + Common.ConvertXMLData(drDm["BEN_BAN_DIEN_THOAI"].ToString().Trim()) + "</DT>";
                    if (drDm["BEN_BAN_NGAN_HANG_TEN"].ToString().Trim()!="") strBanMR = strBanMR + "<NH>" + Common.ConvertXMLData(drDm["BEN_BAN_NGAN_HANG_TEN"].ToString().Trim()) + "</NH>";
                    if (drDm["BEN_BAN_NGAN_HANG_TAI_KHOAN"].ToString().Trim()!="") strBanMR = strBanMR + "<TK>" + Common.ConvertXMLData(drDm["BEN_BAN_NGAN_HANG_TAI_KHOAN"].ToString().Trim()) + "</TK>";
                    if (drDm["BEN_BAN_FAX"].ToString().Trim()!="") strBanMR = strBanMR + "<FX>" + Common.ConvertXMLData(drDm["BEN_BAN_FAX"].ToString().Trim()) + "</FX>";
                    if (drDm["LENH_DIEU_DONG_CUA"].ToString().Trim()!="") strBanMR = strBanMR + "<LDD>" + Common.ConvertXMLData(drDm["LENH_DIEU_DONG_CUA"].ToString().Trim()) + "</LDD>";
                    if (drDm["LENH_DIEU_DONG_VE_VIEC"].ToString() != "") strBanMR = strBanMR + "<VV>" + Common.ConvertXMLData(drDm["LENH_DIEU_DONG_VE_VIEC"].ToString()) + "</VV>";
                    strTTKhac = strTTKhac + "<TTin><TTruong>BanMR</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.ConvertXMLData(strBanMR) + "</DLieu></TTin>";
                }

                strTTKhac += CreateNoteExtension_TT68_HoaDon(2, MA_LOAI_HOA_DON, trang_thai_hddt.ToString(), drDm, m_dtMainDetail, dsExtension, false);

                if (!string.IsNullOrEmpty(strTTKhac))
                    strXml.Append("<TTKhac>" + strTTKhac + "</TTKhac>");
                strTTKhac = "";

                strXml.Append("</NBan>");

                #endregion

                #region Thong tin ben Mua
                strXml.Append("<NMua>");
                //<Ten>Tên người mua hàng</Ten>
                string strTenKhachHang = Common.ConvertXMLData(drDm["BEN_MUA_TEN_DV"].ToString().Trim());
                if (string.IsNullOrEmpty(strTenKhachHang))
                    strTenKhachHang = Common.ConvertXMLData(drDm["BEN_MUA_HO_TEN"].ToString().Trim());
                // Ten is always written for ordinary types, even when empty. For types 05 and 06
                // it is written only when a name exists.
                if (!string.IsNullOrEmpty(strTenKhachHang) || (MA_LOAI_HOA_DON != "05" && MA_LOAI_HOA_DON != "06"))
                    strXml.Append("<Ten>" + strTenKhachHang + "</Ten>");
                //<MST>Mã số thuế</MST>
                if (!string.IsNullOrEmpty(drDm["BEN_MUA_MA_DV"].ToString().Trim()))
                    strXml.Append("<MST>" + Common.ConvertXMLData(drDm["BEN_MUA_MA_DV"].ToString().Trim()) + "</MST>");
                // For ordinary types, each buyer field below is written only when its trimmed
                // value is non-empty. A buyer with only BEN_MUA_HO_TEN filled therefore produces
                // just Ten and HVTNMHang.
                if (MA_LOAI_HOA_DON != "05" && MA_LOAI_HOA_DON != "06")
                {
                    //<MDVQHNSach>Mã QHNS</MDVQHNSach>
                    if (!string.IsNullOrEmpty(drDm["BEN_MUA_MDVQH_NGAN_SACH"].ToString().Trim()))
                        strXml.Append("<MDVQHNSach>" + Common.ConvertXMLData(drDm["BEN_MUA_MDVQH_NGAN_SACH"].ToString().Trim()) + "</MDVQHNSach>");

                    //<DChi>Địa chỉ</DChi>
                    if (!string.IsNullOrEmpty(drDm["BEN_MUA_DIA_CHI"].ToString().Trim()))
                        strXml.Append("<DChi>" + Common.ConvertXMLData(drDm["BEN_MUA_DIA_CHI"].ToString().Trim()) + "</DChi>");

                    //<MKHang>Mã khách hàng</MKHang>
                    if (!string.IsNullOrEmpty(drDm["BEN_MUA_MA"].ToString().Trim()))
                        strXml.Append("<MKHang>" + Common.ConvertXMLData(drDm["BEN_MUA_MA"].ToString().Trim()) + "</MKHang>");

                    //<SDThoai>Số điện thoại mua hàng</SDThoai>
                    if (!string.IsNullOrEmpty(drDm["BEN_MUA_DIEN_THOAI"].ToString().Trim()))
                        strXml.Append("<SDThoai>" + Common.ConvertXMLData(drDm["BEN_MUA_DIEN_THOAI"].ToString().Trim()) + "</SDThoai>");

                    //<CCCDan>Số căn cước công dân</CCCDan>
                    if (!string.IsNullOrEmpty(drDm["BEN_MUA_SO_CCCD"].ToString().Trim()))
                        strXml.Append("<CCCDan>" + Common.ConvertXMLData(drDm["BEN_MUA_SO_CCCD"].ToString().Trim()) + "</CCCDan>");

                    //<SHChieu>Số hộ chiếu</ SHChieu >
                    if (!string.IsNullOrEmpty(drDm["BEN_MUA_SO_HO_CHIEU"].ToString().Trim()))
                        strXml.Append("<SHChieu>" + Common.ConvertXMLData(drDm["BEN_MUA_SO_HO_CHIEU"].ToString().Trim()) + "</SHChieu>");

                    //<HVTNMHang>Họ và tên người mua hàng</HVTNMHang>
                    if (!string.IsNullOrEmpty(drDm["BEN_MUA_HO_TEN"].ToString().Trim()))
                        strXml.Append("<HVTNMHang>" + Common.ConvertXMLData(drDm["BEN_MUA_HO_TEN"].ToString().Trim()) + "</HVTNMHang>");

                    //<STKNHang>Số tài khoản ngân hàng</STKNHang> 
                    if (!string.IsNullOrEmpty(drDm["BEN_MUA_NGAN_HANG_TAI_KHOAN"].ToString().Trim()))
                        strXml.Append("<STKNHang>" + Common.ConvertXMLData(drDm["BEN_MUA_NGAN_HANG_TAI_KHOAN"].ToString().Trim()) + "</STKNHang>");

                    //<TNHang>Tên ngân hàng</TNHang>
                    if (!string.IsNullOrEmpty(drDm["BEN_MUA_NGAN_HANG_TEN"].ToString().Trim()))
                        strXml.Append("<TNHang>" + Common.ConvertXMLData(drDm["BEN_MUA_NGAN_HANG_TEN"].ToString().Trim()) + "</TNHang>");


                    
                }
                else
                {
                    // For 05 and 06 the buyer DChi is MA_KHO_NHAP, always written, while HVTNNHang
                    // is optional. 05 writes DChi first; 06 writes it after the name.
                    if (MA_LOAI_HOA_DON == "05")
                    {
                        strXml.Append("<DChi>" + Common.ConvertXMLData(drDm["MA_KHO_NHAP"].ToString().Trim()) + "</DChi>");
                        if (drDm["NGUOI_NHAP_HANG"].ToString().Trim() != "") strXml.Append("<HVTNNHang>" + Common.ConvertXMLData(drDm["NGUOI_NHAP_HANG"].ToString().Trim()) + "</HVTNNHang>");
                    }
                    else
                    {
                        if (drDm["NGUOI_NHAP_HANG"].ToString().Trim() != "") strXml.Append("<HVTNNHang>" + Common.ConvertXMLData(drDm["NGUOI_NHAP_HANG"].ToString().Trim()) + "</HVTNNHang>");
                        strXml.Append("<DChi>" + Common.ConvertXMLData(drDm["MA_KHO_NHAP"].ToString().Trim()) + "</DChi>");
                    }
                }

                strTTKhac = CreateNoteExtension_TT68_HoaDon(3, MA_LOAI_HOA_DON, trang_thai_hddt.ToString(), drDm, m_dtMainDetail, dsExtension, false);

                if (!string.IsNullOrEmpty(strTTKhac))
                    strXml.Append("<TTKhac>" + strTTKhac + "</TTKhac>");
                strTTKhac = "";

                strXml.Append("</NMua>");

                #endregion

                #region Thong tin chi tiet

                // IsShowHang records whether any written line has a TChat other than 4, or whether
                // a summary line was written. It later decides whether an adjustment invoice gets
                // TToan. hd_is_tcdc is the sign applied to the totals in TToan.
                bool IsShowHang = false;
                int hd_is_tcdc = 1;

                // Summary-line mode writes one HHDVu, with TChat 1 and STT 1, standing for the
                // whole invoice instead of the real lines. It is named after the first
                // DHOADON_HANG_CHUNG row, or left empty when there is none.
                if ((show_bang_ke == 1) & (isBangKe_ShowHangChung))//HDXD12 hien thi hang chung
                {
                    IsShowHang = true;
                    string Ten_hang_chung = "";
                    if (dsAdditional.Tables[0].Rows.Count > 0)
                        Ten_hang_chung = dsAdditional.Tables[0].Rows[0]["TEN_HANG"].ToString().Trim();
                    
                    strXml.Append("<DSHHDVu>");
                    strXml.Append("<HHDVu>");
                    strXml.Append(@"<TChat>1</TChat>");
                    strXml.Append(@"<STT>1</STT>");
                    strXml.Append("<THHDVu>" + Common.ConvertXMLData(Ten_hang_chung) + "</THHDVu>");
                    // The amount is the goods total minus the total discount, rounded to 6 places
                    // and made positive. For example, 1000000 - 50000 gives 950000, and a
                    // difference of -200000 is written as 200000.
                    strXml.Append("<ThTien>" + Math.Abs(Math.Round(Common.CheckNullNumber(drDm["TONG_TIEN_HANG"]) - Common.CheckNullNumber(drDm["TONG_CHIET_KHAU"]),6)).ToString() + "</ThTien>");
                    if (MA_LOAI_HOA_DON == "01" || MA_LOAI_HOA_DON == "03")
                    {
                        
                        // ToTable(true, VAT) keeps one row per distinct VAT value, so TSuat is
                        // written only when every line shares one rate. Rates 10 and 10 give 10%.
                        // Rates 8 and 10 give two rows and no TSuat. An invoice with no lines gets
                        // no TSuat either.
                        DataTable distinctTable = dsHangHoa.Tables[0].DefaultView.ToTable(true,"VAT");
                        if (distinctTable.Rows.Count == 1)
                        {
                            int iTSVAT = Common.CheckNullInt(distinctTable.Rows[0]["VAT"]);
                            string str_tsthue = "KHAC";
                            // Rate codes: 0 or more becomes the percentage text, -2 becomes KKKNT,
                            // -1 becomes KCT, and any other negative value becomes KHAC. Each
                            // line's TSuat uses the same mapping.
                            if (iTSVAT >= 0)
                            {
                                str_tsthue = iTSVAT.ToString() + "%";
                            }
                            else if (iTSVAT == -2)
                                str_tsthue = "KKKNT";
                            else if (iTSVAT == -1)
                                str_tsthue = "KCT";
                            strXml.Append(string.Format(@"<TSuat>{0}</TSuat>", str_tsthue));
                        }
                        

                        
                    }
                    else
                    {                        
                    }
                    strXml.Append("</HHDVu>");
                    strXml.Append("</DSHHDVu>");
                }
                else
                {
                    if (dsHangHoa.Tables[0].Rows.Count > 0)
                    {
                        strXml.Append("<DSHHDVu>");
                        foreach (DataRow dr in dsHangHoa.Tables[0].Rows)
                        {
                            strXml.Append("<HHDVu>");
                            // soTinhHuong_hang is the sign applied to the line's quantity, price,
                            // discount and amount. It is 1 by default; on an adjustment invoice it
                            // is the line's non-zero IS_DIEU_CHINH. For example, a line with
                            // IS_DIEU_CHINH -1, SO_LUONG 2 and DON_GIA 150000 writes SLuong -2 and
                            // DGia -150000.
                            int soTinhHuong_hang = 1;
                            int loai_hhdt = Common.CheckNullInt(dr["LOAI_HANG_HOA_DAC_TRUNG"]);
                            if (trang_thai_hddt == (int)HOA_DON_DIEU_CHINH && Common.CheckNullInt(dr["IS_DIEU_CHINH"]) != 0)
                                soTinhHuong_hang = Common.CheckNullInt(dr["IS_DIEU_CHINH"]);
                            else if (trang_thai_hddt == (int)HOA_DON_DC_CHIET_KHAU)
                                soTinhHuong_hang = -1;

                            // Later rules override earlier ones. TChat is 1 by default, and 2 when
                            // IS_KHUYEN_MAI is 1. It is 3 for IS_DIEU_CHINH -1 on a non-adjustment
                            // invoice. Then a positive TINH_CHAT applies, if that column exists,
                            // and finally 5 for any LOAI_HANG_HOA_DAC_TRUNG above 0.
                            string str_tchat = "1";
                            if (dr["IS_KHUYEN_MAI"].ToString() == "1") str_tchat = "2";
                            if (dr["IS_DIEU_CHINH"].ToString() == "-1" && trang_thai_hddt != (int)HOA_DON_DIEU_CHINH && trang_thai_hddt != (int)HOA_DON_DC_CHIET_KHAU) str_tchat = "3";

                            if (dsHangHoa.Tables[0].Columns.Contains("TINH_CHAT") && Common.CheckNullInt(dr["TINH_CHAT"]) > 0) str_tchat = dr["TINH_CHAT"].ToString();

                            if (loai_hhdt > 0) str_tchat = "5";

                            if (trang_thai_hddt == (int)HOA_DON_DC_CHIET_KHAU && str_tchat != "4")
                            {
                                soTinhHuong_hang = -1;
                                str_tchat = "1";                                
                            }

                            // IsShowHang is set before the zero-total rule below, so a line that
                            // only becomes 4 through that rule still counts as shown.
                            if (str_tchat != "4")
                                IsShowHang = true;

                            // On an adjustment invoice whose TONG_THANH_TOAN is zero, every line
                            // is written with TChat 4.
                            if (trang_thai_hddt == (int)HOA_DON_DIEU_CHINH && Common.CheckNullNumber(drDm["TONG_THANH_TOAN"]) == 0)
                                str_tchat = "4";

                            strXml.Append(string.Format(@"<TChat>{0}</TChat>", str_tchat));
                            
                            // STT is written only when present. MHHDVu appears only for a
                            // non-empty item code, and DVTinh only for a non-empty SDVT name.
                            if (dr["STT"].ToString() != "") strXml.Append(string.Format(@"<STT>{0}</STT>", dr["STT"].ToString()));
                            if (!string.IsNullOrEmpty(dr["MA_HANG"].ToString().Trim()))
                                strXml.Append(string.Format(@"<MHHDVu>{0}</MHHDVu>", Common.ConvertXMLData(dr["MA_HANG"].ToString().Trim())));
                            strXml.Append(string.Format(@"<THHDVu>{0}</THHDVu>", Common.ConvertXMLData(dr["TEN_HANG"].ToString().Trim())));
                            string Ten_dvt = dr["TEN_DVT2"].ToString().Trim();
                            if (!string.IsNullOrEmpty(Ten_dvt))
                                strXml.Append(string.Format(@"<DVTinh>{0}</DVTinh>", Common.ConvertXMLData(Ten_dvt)));
                            // SLuong and DGia are left out when the stored value is zero or
                            // negative. Otherwise they are rounded to 6 places before the sign is
                            // applied.
                            if (Common.CheckNullNumber(dr["SO_LUONG"]) > 0) strXml.Append(string.Format(@"<SLuong>{0}</SLuong>", (Math.Round(Common.CheckNullNumber(dr["SO_LUONG"]), 6) * soTinhHuong_hang).ToString()));
                            if (Common.CheckNullNumber(dr["DON_GIA"]) > 0) strXml.Append(string.Format(@"<DGia>{0}</DGia>", (Math.Round(Common.CheckNullNumber(dr["DON_GIA"]), 6) * soTinhHuong_hang).ToString()));
                            
                            double chiet_khau_t = 0;
                            if (MA_LOAI_HOA_DON != "05" && MA_LOAI_HOA_DON != "06")
                            {
                                // Discount fields apply only to ordinary types with a positive
                                // CHIET_KHAU_TIEN. TLCKhau is rounded to 4 places and STCKhau to
                                // 6, both signed like the line.
                                if (Common.CheckNullNumber(dr["CHIET_KHAU_TIEN"])>0)
                                {
                                    // This test checks whether THANH_TIEN already has the discount
                                    // taken off, and if so adds it back into ThTien. Take DON_GIA
                                    // 100, SO_LUONG 10 and CHIET_KHAU_TIEN 100. A THANH_TIEN of
                                    // 900 gives 1000 - 33.33 > 900, so chiet_khau_t is 100 and
                                    // ThTien is 1000. A THANH_TIEN of 1000 fails the test, and
                                    // ThTien stays 1000.
                                    if (Common.CheckNullNumber(dr["DON_GIA"]) * Common.CheckNullNumber(dr["SO_LUONG"]) - Common.CheckNullNumber(dr["CHIET_KHAU_TIEN"])/3 >Common.CheckNullNumber(dr["THANH_TIEN"]))
                                        chiet_khau_t = Common.CheckNullNumber(dr["CHIET_KHAU_TIEN"]);
                                    strXml.Append(string.Format(@"<TLCKhau>{0}</TLCKhau>", (Math.Round(Common.CheckNullNumber(dr["CHIET_KHAU_PHAN_TRAM"]), 4) * soTinhHuong_hang).ToString()));
                                    strXml.Append(string.Format(@"<STCKhau>{0}</STCKhau>", (Math.Round(Common.CheckNullNumber(dr["CHIET_KHAU_TIEN"]), 6) * soTinhHuong_hang).ToString()));                                    
                                }
                            }

                            // ThTien is (THANH_TIEN + chiet_khau_t) times the line sign, rounded
                            // to 6 places.
                            strXml.Append(string.Format(@"<ThTien>{0}</ThTien>", (Math.Round((Common.CheckNullNumber(dr["THANH_TIEN"]) * soTinhHuong_hang) + (chiet_khau_t*soTinhHuong_hang), 6)).ToString() ));
                           
                            if (MA_LOAI_HOA_DON == "01" || MA_LOAI_HOA_DON == "03")
                            {
                                string str_VAT = "KHAC";
                                int iVAT = Common.CheckNullInt(dr["VAT"]);
                                if (iVAT >= 0)
                                {
                                    str_VAT = iVAT.ToString() + "%";
                                }
                                else if (iVAT == -1)
                                    str_VAT = "KCT";
                                else if (iVAT == -2)
                                    str_VAT = "KKKNT";
                                strXml.Append(string.Format(@"<TSuat>{0}</TSuat>", str_VAT));

                                //HHDVu
                                if (loai_hhdt > 0)
                                {
                                    // For types 01 and 03, lines with LOAI_HANG_HOA_DAC_TRUNG
                                    // above 0 get CreateXMLSpecial's elements right after TSuat.
                                    string str_NHHDVu = "";
                                    str_NHHDVu = CreateXMLSpecial(loai_hhdt, dr);
                                    strXml.Append(str_NHHDVu);
                                }
                            }

                            string strTTK = "";
                            int index_dchinh = Common.CheckNullInt(dr["IS_DIEU_CHINH"]);
                            // TCDChinh appears only on adjustment invoices: 2 for IS_DIEU_CHINH
                            // -1, 1 for IS_DIEU_CHINH 1. Other values add nothing.
                            if ((index_dchinh == 0) || (trang_thai_hddt != (int)HOA_DON_DIEU_CHINH && trang_thai_hddt != (int)HOA_DON_DC_CHIET_KHAU)) strTTK = "";
                            else if (index_dchinh == -1) strTTK = "<TTin><TTruong>TCDChinh</TTruong><KDLieu>numeric</KDLieu><DLieu>2</DLieu></TTin>";
                            else if (index_dchinh == 1) strTTK = "<TTin><TTruong>TCDChinh</TTruong><KDLieu>numeric</KDLieu><DLieu>1</DLieu></TTin>";

                            // Line-level notes use the line row, m_dtExtraDetail and
                            // dsExtensionMoRong, and also receive soTinhHuong_hang.
                            strTTK = strTTK + CreateNoteExtension_TT68_HoaDon(1, MA_LOAI_HOA_DON, trang_thai_hddt.ToString(), dr, m_dtExtraDetail, dsExtensionMoRong, true, soTinhHuong_hang);

                            if (!string.IsNullOrEmpty(strTTK)) strXml.Append("<TTKhac>" + strTTK + "</TTKhac>");


                            strXml.Append("</HHDVu>");
                            
                        }
                        strXml.Append("</DSHHDVu>");
                    }
                }
                
                #endregion

                if (MA_LOAI_HOA_DON != "05" && MA_LOAI_HOA_DON != "06")
                {
                    #region Thong tin thanh toan

                    if (trang_thai_hddt == (int)HOA_DON_DC_CHIET_KHAU)
                        hd_is_tcdc = -1;
                    // Non-adjustment invoices always get TToan. An adjustment invoice gets it only
                    // when it has lines and IsShowHang is true, so one whose lines all take TChat
                    // 4 from TINH_CHAT has no totals.
                    if ((trang_thai_hddt != (int)HOA_DON_DIEU_CHINH) || (trang_thai_hddt == (int)HOA_DON_DIEU_CHINH && dsHangHoa.Tables[0].Rows.Count > 0 && IsShowHang))
                    {
                        strXml.Append("<TToan>");
                        if (MA_LOAI_HOA_DON == "01" || MA_LOAI_HOA_DON == "03")
                        {
                            strXml.Append("<THTTLTSuat>");
                            // Lines with VAT -2 and VAT -1 form the KKKNT and KCT groups. Each
                            // group has TThue 0 and is written only when such lines exist.
                            DataRow[] dr_temp = dsHangHoa.Tables[0].Select("VAT=-2");
                            if (dr_temp.Length > 0)
                            {
                                decimal tong_thanh_tien = 0;
                                for (int i = 0; i < dr_temp.Length; i++)
                                {
                                    int index_dchinh = 1;
                                    if (trang_thai_hddt == (int)HOA_DON_DIEU_CHINH && Common.CheckNullInt(dr_temp[i]["IS_DIEU_CHINH"]) != 0)
                                        index_dchinh = Common.CheckNullInt(dr_temp[i]["IS_DIEU_CHINH"]);
                                    // On adjustment invoices each THANH_TIEN is multiplied by its
                                    // non-zero IS_DIEU_CHINH, so increases and decreases net out.
                                    // On other invoices every line counts positively, TChat 3
                                    // lines included.
                                    tong_thanh_tien += Common.CheckNullNumberD(dr_temp[i]["THANH_TIEN"]) * index_dchinh;
                                }
                                strXml.Append("<LTSuat><TSuat>KKKNT</TSuat>");
                                strXml.Append("<ThTien>" + Math.Round((tong_thanh_tien * hd_is_tcdc), 6).ToString() + "</ThTien>");
                                strXml.Append("<TThue>0</TThue>");
                                strXml.Append("</LTSuat>");
                            }
                            dr_temp = dsHangHoa.Tables[0].Select("VAT=-1");
                            if (dr_temp.Length > 0)
                            {
                                decimal tong_thanh_tien = 0;
                                for (int i = 0; i < dr_temp.Length; i++)
                                {
                                    int index_dchinh = 1;
                                    if (trang_thai_hddt == (int)HOA_DON_DIEU_CHINH && Common.CheckNullInt(dr_temp[i]["IS_DIEU_CHINH"]) != 0)
                                        index_dchinh = Common.CheckNullInt(dr_temp[i]["IS_DIEU_CHINH"]);
                                    tong_thanh_tien += Common.CheckNullNumberD(dr_temp[i]["THANH_TIEN"]) * index_dchinh;
                                }
                                strXml.Append("<LTSuat><TSuat>KCT</TSuat>");
                                strXml.Append("<ThTien>" + Math.Round((tong_thanh_tien * hd_is_tcdc), 6).ToString() + "</ThTien>");
                                strXml.Append("<TThue>0</TThue>");
                                strXml.Append("</LTSuat>");
                            }

                            // One group per STHUE rate that has lines. On an adjustment invoice,
                            // two 10% lines with THANH_TIEN 1000 and 400, VAT_TIEN 100 and 40, and
                            // IS_DIEU_CHINH 1 and -1 give ThTien 600 and TThue 60; on an ordinary
                            // invoice they give 1400 and 140. A line whose VAT is not -1, -2 or an
                            // active rate falls in no group.
                            for (int i = 0; i < dsThueSuat.Tables[0].Rows.Count; i++)
                            {
                                string ts_thue = dsThueSuat.Tables[0].Rows[i]["VAT"].ToString();
                                // The rate text goes straight into the Select filter and into
                                // TSuat, so VAT 10 selects VAT=10 and writes 10%.
                                dr_temp = dsHangHoa.Tables[0].Select("VAT=" + ts_thue);
                                if (dr_temp.Length > 0)
                                {
                                    decimal tong_tien_thue = 0, tong_thanh_tien = 0;

                                    for (int j = 0; j < dr_temp.Length; j++)
                                    {
                                        int index_dchinh = 1;
                                        if (trang_thai_hddt == (int)HOA_DON_DIEU_CHINH && Common.CheckNullInt(dr_temp[j]["IS_DIEU_CHINH"]) != 0)
                                            index_dchinh = Common.CheckNullInt(dr_temp[j]["IS_DIEU_CHINH"]);
                                        tong_tien_thue += Common.CheckNullNumberD(dr_temp[j]["VAT_TIEN"]) * index_dchinh;
                                        tong_thanh_tien += Common.CheckNullNumberD(dr_temp[j]["THANH_TIEN"]) * index_dchinh;
                                    }
                                    strXml.Append("<LTSuat><TSuat>" + ts_thue + "%" + "</TSuat>");
                                    strXml.Append("<ThTien>" + Math.Round((tong_thanh_tien * hd_is_tcdc), 6).ToString() + "</ThTien>");
                                    strXml.Append("<TThue>" + Math.Round((tong_tien_thue * hd_is_tcdc), 6).ToString() + "</TThue>");
                                    strXml.Append("</LTSuat>");
                                }
                            }
                            strXml.Append("</THTTLTSuat>");
                            // Grand totals come from the header columns, not from the line sums
                            // above, and are signed by hd_is_tcdc. Types 02 and 04 get no rate
                            // groups; their goods total becomes a Tổng tiền hàng TTin placed in
                            // TToan's TTKhac.
                            strXml.Append("<TgTCThue>" + Math.Round(Common.CheckNullNumber(drDm["TONG_TIEN_HANG"]) * hd_is_tcdc, 6).ToString() + "</TgTCThue>");
                            strXml.Append("<TgTThue>" + Math.Round(Common.CheckNullNumber(drDm["TONG_TIEN_THUE"]) * hd_is_tcdc, 6).ToString() + "</TgTThue>");
                        }
                        else if (MA_LOAI_HOA_DON == "02" || MA_LOAI_HOA_DON == "04")
                            strTTKhac = "<TTin><TTruong>Tổng tiền hàng</TTruong><KDLieu>numeric</KDLieu><DLieu>" + Math.Round(Common.CheckNullNumber(drDm["TONG_TIEN_HANG"]) * hd_is_tcdc, 6).ToString() + "</DLieu></TTin>";


                        // A positive TONG_PHI_KHAC is written as one fee line; zero or negative
                        // fees write no DSLPhi.
                        if (Common.CheckNullNumber(drDm["TONG_PHI_KHAC"]) > 0)
                        {
                            strXml.Append("<DSLPhi>");
                            strXml.Append("<LPhi>");
                            strXml.Append("<TLPhi>Phí khác</TLPhi>");
                            strXml.Append("<TPhi>" + Math.Round(Common.CheckNullNumber(drDm["TONG_PHI_KHAC"]), 6).ToString() + "</TPhi>");
                            strXml.Append("</LPhi>");
                            strXml.Append("</DSLPhi>");
                        }

                        if (Common.CheckNullNumber(drDm["TONG_CHIET_KHAU"]) > 0) strXml.Append("<TTCKTMai>" + Math.Round(Common.CheckNullNumber(drDm["TONG_CHIET_KHAU"]), 6).ToString() + "</TTCKTMai>");

                        string strBangChu = Common.CheckNullString(drDm["TONG_THANH_TOAN_BANG_CHU"]);
                        // DocTienAm rewrites the amount in words only when the status column reads
                        // 5, the total is negative, and both DOC_TIEN_AM and the stored words are
                        // non-empty. Otherwise the stored words are written unchanged.
                        if (drDm["TRANG_THAI_DIEU_CHINH"].ToString() == "5" && Common.CheckNullNumber(drDm["TONG_THANH_TOAN"]) < 0 && !string.IsNullOrEmpty(doc_tien_am) && strBangChu != "")
                        {
                            strBangChu = DocTienAm(doc_tien_am, strBangChu);
                        }
                        strXml.Append("<TgTTTBSo>" + Math.Round(Common.CheckNullNumber(drDm["TONG_THANH_TOAN"]) * hd_is_tcdc, 6).ToString() + "</TgTTTBSo>");
                        strXml.Append("<TgTTTBChu>" + strBangChu + "</TgTTTBChu>");

                        //note mo rpng 
                        strTTKhac += CreateNoteExtension_TT68_HoaDon(4, MA_LOAI_HOA_DON, trang_thai_hddt.ToString(), drDm, m_dtMainDetail, dsExtension, false);

                        // Section-4 notes are appended, so for types 02 and 04 they follow the
                        // goods-total entry in the same TTKhac.
                        if (!string.IsNullOrEmpty(strTTKhac))
                            strXml.Append("<TTKhac>" + strTTKhac + "</TTKhac>");
                        strTTKhac = "";

                        strXml.Append("</TToan>");
                        #endregion
                    }
                }
                

                
                strXml.Append("</NDHDon>");

                #endregion

                // BK is chosen whenever THONG_BAO_BANG_KE is 1, even when isBangKe_ShowHangChung
                // is false and real lines were written.
                string loai_hien_thi = "HD";
                if (show_bang_ke==1)
                    loai_hien_thi = "BK";
                strXml.Append("<TTKhac>");
                strXml.Append("<TTin><TTruong>Loại hiển thị</TTruong><KDLieu>string</KDLieu><DLieu>" + loai_hien_thi+"</DLieu></TTin>");

                // Section-5 notes go straight into this TTKhac, which always already holds the
                // display-type entry.
                strTTKhac = CreateNoteExtension_TT68_HoaDon(5, MA_LOAI_HOA_DON, trang_thai_hddt.ToString(), drDm, m_dtMainDetail, dsExtension, false);

                if (!string.IsNullOrEmpty(strTTKhac))
                    strXml.Append(strTTKhac);

                strXml.Append("</TTKhac>");

                strXml.Append("</DLHDon>");
                
                
                strXml.Append("</HDon>");

                // Parsing checks that the concatenated text is well-formed. A value that breaks
                // the markup throws here, and the catch returns an empty string instead of partial
                // XML.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strXml.ToString());
                return doc.OuterXml;
                #endregion

            }
            catch (Exception ex)
            {
                // Callers detect failure by the empty return value. error receives
                // MsgLib.LoiXuatHoaDon, with Description set to the exception message.
                error = MsgLib.LoiXuatHoaDon;
                error.Description = ex.Message;
                return "";
            }
            finally
            {
                // Runs after success, failure and the early hand-off. The connection is closed
                // only in own-connection mode; the culture is always restored.
                if (isSuDungTran == 0)
                    connection.Close();
                System.Threading.Thread.CurrentThread.CurrentCulture = oldCI;
            }
        }
        #endregion

    }
}
