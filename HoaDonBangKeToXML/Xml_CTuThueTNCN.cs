/*
 * Builds CTu voucher XML for one DHOADON record in two ways. One appends the markup as text and
 * parses it with XmlDocument. The other fills the nested XmlTNCN_Struct classes and passes them to
 * XmlHelper.MakeStringXML, which serializes them with XmlSerializer. Both read the record, its
 * joined DHOADON_TNCN and lookup columns, and the SYSPARA settings for the seller's MA_DV, over
 * the given connection or, when isSuDungTran is non-zero, over the caller's transaction. Both
 * switch the thread culture to en-US, restore it in finally, and report failure as an empty string
 * with error set to MsgLib.LoiXuatHoaDon. CreateDataTemp uses the same classes to serialize a
 * voucher built only from its arguments and fixed values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Ict.HDDT.DA;
using static HoaDonBangKeToXML.TRANG_THAI_DIEU_CHINH_HOA_DON;

namespace HoaDonBangKeToXML
{
    using Common = global::Common.Common;
    /// <summary>
    /// Only static members and nested types, so no state is kept between calls; every builder
    /// receives its id, connection and transaction flag as arguments.
    /// </summary>
    public class Xml_CTuThueTNCN
    {

        /// <summary>
        /// Returns the voucher XML for one record, or an empty string with error set when an
        /// exception is caught or the serializer fails. Pass a non-zero isSuDungTran together
        /// with sTransaction to run every query inside the caller's transaction.
        /// </summary>
        public static string CreateHDDTXML_ThuNhapCaNhan_TT123(decimal dHoadonId, ref MsgError error, System.Data.SqlClient.SqlConnection connection, string glbUrlWebTraCuu, bool isBangKe_ShowHangChung
        , System.Data.SqlClient.SqlTransaction sTransaction = null, int isSuDungTran = 0, int isChiNhanh = 0)
        {
            bool IsLogInXml = true;
            if (IsLogInXml)
            {
                // Passes every argument through unchanged, including the isSuDungTran flag that
                // decides whether the connection is opened and closed inside the builder or the
                // caller's transaction is used instead.
                return CreateDataTNCN_TT123(dHoadonId, ref  error, connection, glbUrlWebTraCuu, isBangKe_ShowHangChung, sTransaction, isSuDungTran, isChiNhanh);
            }
            else
            {
                // Text-based builder with the same arguments and the same error contract: an empty
                // string and error set on failure.
                return CreateHDDTXML_ThuNhapCaNhan_TT123_Core(dHoadonId, ref  error, connection, glbUrlWebTraCuu, isBangKe_ShowHangChung, sTransaction, isSuDungTran, isChiNhanh);
            }

        }

        /// <summary>
        /// Builds the XML as text with StringBuilder, so each value's escaping depends on whether
        /// it passes through Common.ConvertXMLData. The finished text is then parsed by
        /// XmlDocument, which rejects malformed markup and sends control to the catch. Optional
        /// elements are left out entirely when their source column is empty.
        /// </summary>
        private static string CreateHDDTXML_ThuNhapCaNhan_TT123_Core(decimal dHoadonId, ref MsgError error, System.Data.SqlClient.SqlConnection connection, string glbUrlWebTraCuu, bool isBangKe_ShowHangChung
        , System.Data.SqlClient.SqlTransaction sTransaction = null, int isSuDungTran = 0, int isChiNhanh = 0)
        {
            // Saves the caller's culture so finally can restore it. With en-US, every number
            // ToString and the string.Format calls that put dHoadonId into SQL text use '.' as the
            // decimal separator, e.g. 1234.5 becomes "1234.5" rather than "1234,5".
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

            System.Data.DataSet dstTonghop = null;
            System.Data.DataSet dst = null;
            System.Data.DataSet dstDonVi = null;
            System.Data.DataSet dstTT32Khac = null;

            try
            {
                // With isSuDungTran 0 this method owns the connection: it opens it here if needed
                // and closes it in finally, even if it arrived already open. With a transaction,
                // the connection state is left untouched.
                if (isSuDungTran == 0)
                {
                    if (!(connection.State == ConnectionState.Open))
                    {
                        connection.Open();
                    }
                }

                String sql = "";
                // Left joins keep the DHOADON row even when the DHOADON_DIEN_TU, DHOADON_TNCN or
                // lookup rows are missing; those columns then come back as DBNull. If DHOADON_TNCN
                // held several rows for the id, only the first resulting row is read below.
                sql = string.Format("SELECT a.*,b.TEN_LOAI_HOA_DON,c.TEN_HINHTHUCTT,dt.TRANG_THAI_DIEU_CHINH,dt.[NGAY_DIEU_CHINH],dt.[NOI_DUNG_DIEU_CHINH],\r\n"
                    + "dt.[SO_HOA_DON_GOC],dt.[KY_HIEU_GOC],dt.[NGAY_HOA_DON_GOC],dt.[MAU_SO_GOC],dv.EMAIL,dt.DHOADONID_GOC,\r\n"
                    + "ca.MA_QUOC_TICH,ca.NGUOI_NOP_QUOC_TICH,ca.IS_CA_NHAN_CU_TRU,ca.NGUOI_NOP_SO_CMT,ca.NGUOI_NOP_NOI_CAP,\r\n"
                    + "ca.NGUOI_TAO_NGAY_CAP,ca.KHOAN_THU_NHAP,ca.NGAY_TINH_THU_NHAP,ca.THU_NHAP_THANG,ca.THU_NHAP_NAM,\r\n"
                    + "ca.TONG_TN_CHIU_THUE,ca.TONG_TN_TINH_THUE,ca.TONG_THU_NHAP,ca.TONG_THUE_TNCN,ca.TONG_TNCN_DUOC_NHAN,cb.TEN_KTN,\r\n"
                    + "ca.KHOAN_DONG_BAOHIEM_BATBUOC,ca.TONG_THUE_KHAU_TRU,ca.TONG_TNCN_DUOC_NHAN,\r\n"
                    + "ca.TU_THANG, ca.DEN_THANG\r\n"
                    + " FROM DHOADON a left join DHOADON_DIEN_TU dt on a.DHOADONID=dt.DHOADONID \r\n"
                    + " left join SDONVI dv on a.BEN_BAN_MA_DV=dv.MA_DV\r\n"
                    + " left join SLOAI_HOA_DON b on a.MA_LOAI_HOA_DON=b.MA_LOAI_HOA_DON \r\n"
                    + " left join SHINHTHUCTT c on a.MA_HINHTHUCTT=c.MA_HINHTHUCTT \r\n"
                    + " left join DHOADON_TNCN ca on a.DHOADONID=ca.DHOADONID \r\n"
                    + " left join SKHOAN_THU_NHAP cb on ca.MA_KTN=cb.MA_KTN    \r\n"
                    + " Where a.DHOADONID={0}"
                    , dHoadonId);
                // Every query picks the SqlHelper overload by the flag: the connection overload
                // when isSuDungTran is 0, otherwise the transaction overload, so all reads run
                // inside the caller's transaction.
                if (isSuDungTran == 0)
                    dstTonghop = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql);
                else dstTonghop = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql);

                // An unknown id yields an empty table, so Rows[0] throws and the catch returns ""
                // with error set.
                System.Data.DataRow dr = dstTonghop.Tables[0].Rows[0];

                sql = String.Format("SELECT h.*, s.TEN_DVT As TEN_DVT2 FROM DHOADON_HANG h LEFT JOIN SDVT s ON h.MA_DVT=s.MA_DVT WHERE DHOADONID={0}", dHoadonId);
                if (isSuDungTran == 0)
                    dst = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql);
                else dst = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql);

                #region [ THAM SỐ WEB TRA CỨU]
                // Stays "" when no TncnDiaDiem row exists, and then no DiaDiem item is written.
                String diaDiem = "";
                sql = "SELECT A.ECUSSTRING,A.CODE FROM SYSPARA  A " +
                   " WHERE A.MA_DV = @MA_DV AND (A.CODE='URL_WEB_TRA_CUU' OR A.CODE='TncnDiaDiem' )";
                // The seller code from the main row is bound as @MA_DV, restricting SYSPARA to
                // this unit and to the two codes handled in the loop.
                SqlParameter paramMaDv = new SqlParameter("@MA_DV", Common.CheckNullString(dstTonghop.Tables[0].Rows[0]["BEN_BAN_MA_DV"]));

                if (isSuDungTran == 0)
                    dstDonVi = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql, paramMaDv);
                else dstDonVi = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql, paramMaDv);

                // A URL from SYSPARA is taken only while glbUrlWebTraCuu is still empty, so a
                // non-empty argument from the caller wins. For TncnDiaDiem, the last matching row
                // read overwrites earlier ones.
                foreach (System.Data.DataRow drDonVi in dstDonVi.Tables[0].Rows)
                {
                    if (Common.CheckNullString(drDonVi["CODE"]) == "URL_WEB_TRA_CUU" && String.IsNullOrEmpty(glbUrlWebTraCuu))
                    {
                        glbUrlWebTraCuu = Common.CheckNullString(drDonVi["ECUSSTRING"]);
                    }
                    else if (Common.CheckNullString(drDonVi["CODE"]) == "TncnDiaDiem")
                    {
                        diaDiem = Common.CheckNullString(drDonVi["ECUSSTRING"]);
                    }
                }
                #endregion

                //lay khuyen nghi 32
                sql = String.Format("SELECT * FROM DHOADON_HANG_EXTENSION WHERE DHOADONID = {0}", dHoadonId);
                if (isSuDungTran == 0)
                    dstTT32Khac = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql);
                else dstTT32Khac = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql);

                // DBNull.ToString gives "", so a missing SLOAI_HOA_DON row falls back to the
                // default text below.
                String tenLoaiHoaDon = dr["TEN_LOAI_HOA_DON"].ToString();
                if (string.IsNullOrEmpty(tenLoaiHoaDon))
                    tenLoaiHoaDon = "Hóa đơn giá trị gia tăng";

                DataTable tableConfig_32KhuyenNghi = null, tableConfig_32KhuyenNghiHang = null;
                bool isThemStt = true, isThemHangHoa = true;
                Common.GetTableConfigXML_32KhuyenNghi(connection, dr["BEN_BAN_MA_DV"].ToString(), ref tableConfig_32KhuyenNghi, ref tableConfig_32KhuyenNghiHang, ref isThemStt, ref isThemHangHoa, sTransaction, isSuDungTran, isChiNhanh);

                StringBuilder xmlData = new StringBuilder("");
                xmlData.Append("<?xml version='1.0' encoding='utf-8'?>");

                xmlData.Append("<CTu>");

                // The Id value matches the default of the Id field in object_DLCTu, so both
                // builders produce the same attribute.
                xmlData.Append("<DLCTu Id='data123'>");
                xmlData.Append("<TTChung>");
                xmlData.Append("<PBan>2.0.0</PBan>");
                xmlData.Append("<THDon>" + tenLoaiHoaDon + "</THDon>");
                xmlData.Append("<MSCTu>" + dr["MAU_SO"].ToString() + "</MSCTu>");
                xmlData.Append("<KHCTu>" + dr["KY_HIEU"].ToString() + "</KHCTu>");
                xmlData.Append("<SCTu>" + dr["SO_HOA_DON"].ToString() + "</SCTu>");
                // An empty NGAY_HOA_DON still writes an empty NLap element rather than omitting
                // it; a present value is written as yyyy-MM-dd.
                if (dr["NGAY_HOA_DON"].ToString() != "")
                    xmlData.Append("<NLap>" + Convert.ToDateTime(dr["NGAY_HOA_DON"]).ToString("yyyy-MM-dd") + "</NLap>");
                else
                    xmlData.Append("<NLap></NLap>");

                // Only the replacement and adjustment states add the TTHDLQuan block describing
                // the related original document.
                int trangthaidieuchinh = Common.CheckNullInt(dr["TRANG_THAI_DIEU_CHINH"]);
                String ttin = "";
                if (trangthaidieuchinh == (int)HOA_DON_THAY_THE || trangthaidieuchinh == (int)HOA_DON_DIEU_CHINH)
                {
                    // LCTCLQuan defaults to 3 and becomes 1 only when the linked original exists
                    // and has IS_TT68 = 3. For example, DHOADONID_GOC of 0 skips the lookup and
                    // writes 3, an original with IS_TT68 3 writes 1, and any other IS_TT68 keeps
                    // 3.
                    int isTT68 = 3;
                    if (Common.CheckNullNumber(dr["DHOADONID_GOC"]) > 0)
                    {
                        sql = String.Format("SELECT IS_TT68 from DHOADON where DHOADONID ={0}", dr["DHOADONID_GOC"]);
                        DataTable dtgoc = null;
                        if (isSuDungTran == 0)
                            dtgoc = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql).Tables[0];
                        else dtgoc = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql).Tables[0];
                        if (dtgoc.Rows.Count > 0 && Common.CheckNullInt(dtgoc.Rows[0]["IS_TT68"]) == 3)
                            isTT68 = 1;
                    }

                    xmlData.Append("<TTHDLQuan>");
                    // Writes 1 for HOA_DON_THAY_THE and 2 for HOA_DON_DIEU_CHINH, the only two
                    // states that reach this block.
                    xmlData.Append("<TCCTu>" + (trangthaidieuchinh == (int)HOA_DON_THAY_THE ? "1" : "2") + "</TCCTu>");
                    xmlData.Append("<LCTCLQuan>" + isTT68.ToString() + "</LCTCLQuan>");//lay bien hdgoc.ttu68
                    xmlData.Append("<KHMSCTCLQuan>" + dr["MAU_SO_GOC"].ToString() + "</KHMSCTCLQuan>");
                    xmlData.Append("<KHCTCLQuan>" + dr["KY_HIEU_GOC"].ToString() + "</KHCTCLQuan>");
                    xmlData.Append("<SCTCLQuan>" + dr["SO_HOA_DON_GOC"].ToString() + "</SCTCLQuan>");
                    // Unlike NLap, NLCTCLQuan is omitted, not written empty, when the original
                    // date is missing.
                    if (dr["NGAY_HOA_DON_GOC"].ToString() != "")
                        xmlData.Append("<NLCTCLQuan>" + Convert.ToDateTime(dr["NGAY_HOA_DON_GOC"]).ToString("yyyy-MM-dd") + "</NLCTCLQuan>");
                    xmlData.Append("</TTHDLQuan>");
                }

                // ttin collects TTin items as raw text. This first item is added unconditionally,
                // so the TTKhac group under TTChung is always written.
                ttin += "<TTin><TTruong>Mã TC</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.ConvertXMLData(dr["MA_NHAN_HOA_DON"].ToString()) + "</DLieu></TTin>";
                if (!String.IsNullOrEmpty(glbUrlWebTraCuu))//web tra cu
                {
                    ttin += "<TTin><TTruong>DCTC</TTruong><KDLieu>string</KDLieu><DLieu>" + glbUrlWebTraCuu + "</DLieu></TTin>";
                }
                // The state is written as the same integer used for the TCCTu choice above.
                ttin += "<TTin><TTruong>Trang thái DC</TTruong><KDLieu>string</KDLieu><DLieu>" + trangthaidieuchinh.ToString() + "</DLieu></TTin>";//TRANG_THAI_DIEU_CHINH
                ttin += "<TTin><TTruong>Khoan TN</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.CheckNullString(dr["TEN_KTN"]) + "</DLieu></TTin>";
                if (!string.IsNullOrEmpty(diaDiem))
                    ttin += "<TTin><TTruong>DiaDiem</TTruong><KDLieu>string</KDLieu><DLieu>" + diaDiem + "</DLieu></TTin>";
                if (!String.IsNullOrEmpty(ttin))
                    xmlData.Append("<TTKhac>" + ttin + "</TTKhac>");

                // Cleared so that each TTKhac group (TTChung, TCTTNhap, NNT) holds only its own
                // items.
                ttin = "";

                xmlData.Append("</TTChung>");
                xmlData.Append("<NDCTu>");
                xmlData.Append("<TCTTNhap>");
                // Seller fields come from the BEN_BAN_ columns, trimmed; the name, address and
                // phone pass through ConvertXMLData, while MST is appended as it is.
                xmlData.Append("<Ten>" + Common.ConvertXMLData(dr["BEN_BAN_TEN_DV"].ToString().Trim()) + "</Ten>");
                xmlData.Append("<MST>" + dr["BEN_BAN_MA_DV"].ToString().Trim() + "</MST>");
                xmlData.Append("<DChi>" + Common.ConvertXMLData(dr["BEN_BAN_DIA_CHI"].ToString().Trim()) + "</DChi>");
                xmlData.Append("<SDThoai>" + Common.ConvertXMLData(dr["BEN_BAN_DIEN_THOAI"].ToString().Trim()) + "</SDThoai>");

                if (!String.IsNullOrEmpty(ttin))
                    xmlData.Append("<TTKhac>" + ttin + "</TTKhac>");
                ttin = "";
                xmlData.Append("</TCTTNhap>");

                xmlData.Append("<NNT>");

                // The buyer name falls back to BEN_MUA_HO_TEN when BEN_MUA_TEN_DV is empty after
                // trimming, so a taxpayer without a unit name still gets a Ten.
                string BEN_MUA_TEN_DV = Common.ConvertXMLData(dr["BEN_MUA_TEN_DV"].ToString().Trim());
                if (String.IsNullOrEmpty(BEN_MUA_TEN_DV)) BEN_MUA_TEN_DV = Common.ConvertXMLData(dr["BEN_MUA_HO_TEN"].ToString().Trim());
                xmlData.Append("<Ten>" + BEN_MUA_TEN_DV + "</Ten>");
                // Each optional taxpayer element below is written only when its trimmed column is
                // non-empty; CNCTru is the one always written.
                if (!string.IsNullOrEmpty(dr["BEN_MUA_MA_DV"].ToString().Trim()))
                    xmlData.Append("<MST>" + Common.ConvertXMLData(dr["BEN_MUA_MA_DV"].ToString().Trim()) + "</MST>");
                xmlData.Append("<DChi>" + Common.ConvertXMLData(dr["BEN_MUA_DIA_CHI"].ToString().Trim()) + "</DChi>");
                if (!string.IsNullOrEmpty(dr["NGUOI_NOP_QUOC_TICH"].ToString().Trim()))
                    xmlData.Append("<QTich>" + Common.ConvertXMLData(dr["NGUOI_NOP_QUOC_TICH"].ToString().Trim()) + "</QTich>");
                xmlData.Append("<CNCTru>" + Common.CheckNullInt(dr["IS_CA_NHAN_CU_TRU"]).ToString() + "</CNCTru>");
                if (!string.IsNullOrEmpty(dr["NGUOI_NOP_SO_CMT"].ToString().Trim()))
                    xmlData.Append("<CMND>" + Common.ConvertXMLData(dr["NGUOI_NOP_SO_CMT"].ToString().Trim()) + "</CMND>");
                // Convert.ToDateTime needs a date value or a string that parses under the en-US
                // culture set above; anything else ends in the catch.
                if (!string.IsNullOrEmpty(dr["NGUOI_TAO_NGAY_CAP"].ToString().Trim()))
                    xmlData.Append("<NgCCMND>" + Convert.ToDateTime(dr["NGUOI_TAO_NGAY_CAP"]).ToString("yyyy-MM-dd") + "</NgCCMND>");
                if (!string.IsNullOrEmpty(dr["NGUOI_NOP_NOI_CAP"].ToString().Trim()))
                    xmlData.Append("<NCCMND>" + Common.ConvertXMLData(dr["NGUOI_NOP_NOI_CAP"].ToString().Trim()) + "</NCCMND>");
                if (!string.IsNullOrEmpty(dr["BEN_MUA_DIEN_THOAI"].ToString().Trim()))
                    xmlData.Append("<SDThoai>" + Common.ConvertXMLData(dr["BEN_MUA_DIEN_THOAI"].ToString().Trim()) + "</SDThoai>");

                // Only totals above zero become numeric TTin items, rounded to 6 decimals, e.g.
                // 1500000.1234567 becomes 1500000.123457. A zero or negative total adds nothing.
                if (Common.CheckNullNumber(dr["TONG_THUE_KHAU_TRU"]) > 0)
                    ttin += "<TTin><TTruong>TongGT</TTruong><KDLieu>numeric</KDLieu><DLieu>" + Math.Round(Common.CheckNullNumber(dr["TONG_THUE_KHAU_TRU"]), 6) + "</DLieu></TTin>";

                if (Common.CheckNullNumber(dr["TONG_TNCN_DUOC_NHAN"]) > 0)
                    ttin += "<TTin><TTruong>TongDuocNhan</TTruong><KDLieu>numeric</KDLieu><DLieu>" + Math.Round(Common.CheckNullNumber(dr["TONG_TNCN_DUOC_NHAN"]), 6) + "</DLieu></TTin>";

                if (!String.IsNullOrEmpty(ttin))
                    xmlData.Append("<TTKhac>" + ttin + "</TTKhac>");
                ttin = "";

                xmlData.Append("</NNT>");

                xmlData.Append("<TTNCNKTru>");
                // multiple is 1, so each amount below is only rounded to 6 decimals; it is the
                // single factor applied to all of them.
                int multiple = 1;//co hay ko truong hop tra thu nhap hay hoan tra(âm)
                // KTNhap falls back to TONG_TN_CHIU_THUE when TONG_THU_NHAP reads as 0, e.g.
                // TONG_THU_NHAP 0 and TONG_TN_CHIU_THUE 20000000 give KTNhap 20000000.
                double thunhap = Common.CheckNullNumber(dr["TONG_THU_NHAP"]);
                if (thunhap == 0)//tong thu nhap o hoadon
                    thunhap = Common.CheckNullNumber(dr["TONG_TN_CHIU_THUE"]);
                xmlData.Append("<KTNhap>" + Math.Round(thunhap * multiple, 6) + "</KTNhap>");
                // TThang, DThang and Nam are copied as their ToString text, so empty columns give
                // empty elements.
                xmlData.Append("<TThang>" + dr["TU_THANG"].ToString() + "</TThang>");
                xmlData.Append("<DThang>" + dr["DEN_THANG"].ToString() + "</DThang>");
                xmlData.Append("<Nam>" + dr["THU_NHAP_NAM"].ToString() + "</Nam>");
                xmlData.Append("<BHiem>" + Math.Round(Common.CheckNullNumber(dr["KHOAN_DONG_BAOHIEM_BATBUOC"]) * multiple, 6) + "</BHiem>");
                xmlData.Append("<TTNCThue>" + Math.Round(Common.CheckNullNumber(dr["TONG_TN_CHIU_THUE"]) * multiple, 6) + "</TTNCThue>");
                xmlData.Append("<TTNTThue>" + Math.Round(Common.CheckNullNumber(dr["TONG_TN_TINH_THUE"]) * multiple, 6) + "</TTNTThue>");
                xmlData.Append("<SThue>" + Math.Round(Common.CheckNullNumber(dr["TONG_THUE_TNCN"]) * multiple, 6) + "</SThue>");
                xmlData.Append("</TTNCNKTru>");

                xmlData.Append("</NDCTu>");
                xmlData.Append("</DLCTu>");
                xmlData.Append("</CTu>");

                // Parsing checks that the built text is well formed. A null XmlResolver keeps
                // LoadXml from fetching external resources, and OuterXml returns the document as
                // one unindented string.
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xmlData.ToString());
                return doc.OuterXml;
            }
            catch (Exception ex)
            {
                // Any failure, from a missing row to malformed XML, replaces error with
                // MsgLib.LoiXuatHoaDon and puts the exception message into its Description.
                error = MsgLib.LoiXuatHoaDon;
                error.Description = ex.Message;
                return "";
            }
            finally
            {
                // Runs on success and failure alike: it closes the connection only in the
                // non-transaction mode and always puts the caller's culture back.
                if (isSuDungTran == 0)
                    connection.Close();
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Fills an XmlTNCN_Struct.Voucher from the same queries as the text builder and serializes
        /// it through XmlHelper.MakeStringXML. Most string properties default to "", so a field
        /// whose if-block is skipped still appears as an empty element instead of being left out.
        /// Numbers are turned into strings here, under the en-US culture set below.
        /// </summary>
        private static string CreateDataTNCN_TT123(decimal dHoadonId, ref MsgError error, System.Data.SqlClient.SqlConnection connection, string glbUrlWebTraCuu, bool isBangKe_ShowHangChung
        , System.Data.SqlClient.SqlTransaction sTransaction = null, int isSuDungTran = 0, int isChiNhanh = 0)
        {
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

            System.Data.DataSet dstTonghop = null;
            System.Data.DataSet dst = null;
            System.Data.DataSet dstDonVi = null;
            System.Data.DataSet dstTT32Khac = null;

            try
            {
                // Same ownership rule as the text builder: open here only without a transaction,
                // close in finally in that mode.
                if (isSuDungTran == 0)
                {
                    if (!(connection.State == ConnectionState.Open))
                    {
                        connection.Open();
                    }
                }

                String sql = "";
                // Every column read from dr below must stay in this select list, or the indexer
                // throws and the method returns "" through the catch.
                sql = string.Format("SELECT a.*,b.TEN_LOAI_HOA_DON,c.TEN_HINHTHUCTT,dt.TRANG_THAI_DIEU_CHINH,dt.[NGAY_DIEU_CHINH],dt.[NOI_DUNG_DIEU_CHINH],\r\n"
                    + "dt.[SO_HOA_DON_GOC],dt.[KY_HIEU_GOC],dt.[NGAY_HOA_DON_GOC],dt.[MAU_SO_GOC],dv.EMAIL,dt.DHOADONID_GOC,\r\n"
                    + "ca.MA_QUOC_TICH,ca.NGUOI_NOP_QUOC_TICH,ca.IS_CA_NHAN_CU_TRU,ca.NGUOI_NOP_SO_CMT,ca.NGUOI_NOP_NOI_CAP,\r\n"
                    + "ca.NGUOI_TAO_NGAY_CAP,ca.KHOAN_THU_NHAP,ca.NGAY_TINH_THU_NHAP,ca.THU_NHAP_THANG,ca.THU_NHAP_NAM,\r\n"
                    + "ca.TONG_TN_CHIU_THUE,ca.TONG_TN_TINH_THUE,ca.TONG_THU_NHAP,ca.TONG_THUE_TNCN,ca.TONG_TNCN_DUOC_NHAN,cb.TEN_KTN,\r\n"
                    + "ca.KHOAN_DONG_BAOHIEM_BATBUOC,ca.TONG_THUE_KHAU_TRU,ca.TONG_TNCN_DUOC_NHAN,\r\n"
                    + "ca.TU_THANG, ca.DEN_THANG\r\n"
                    + " FROM DHOADON a left join DHOADON_DIEN_TU dt on a.DHOADONID=dt.DHOADONID \r\n"
                    + " left join SDONVI dv on a.BEN_BAN_MA_DV=dv.MA_DV\r\n"
                    + " left join SLOAI_HOA_DON b on a.MA_LOAI_HOA_DON=b.MA_LOAI_HOA_DON \r\n"
                    + " left join SHINHTHUCTT c on a.MA_HINHTHUCTT=c.MA_HINHTHUCTT \r\n"
                    + " left join DHOADON_TNCN ca on a.DHOADONID=ca.DHOADONID \r\n"
                    + " left join SKHOAN_THU_NHAP cb on ca.MA_KTN=cb.MA_KTN    \r\n"
                    + " Where a.DHOADONID={0}"
                    , dHoadonId);
                if (isSuDungTran == 0)
                    dstTonghop = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql);
                else dstTonghop = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql);

                // An unknown id gives an empty table, and Rows[0] then throws into the catch.
                System.Data.DataRow dr = dstTonghop.Tables[0].Rows[0];

                sql = String.Format("SELECT h.*, s.TEN_DVT As TEN_DVT2 FROM DHOADON_HANG h LEFT JOIN SDVT s ON h.MA_DVT=s.MA_DVT WHERE DHOADONID={0}", dHoadonId);
                if (isSuDungTran == 0)
                    dst = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql);
                else dst = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql);

                #region [ THAM SỐ WEB TRA CỨU]
                String diaDiem = "";
                sql = "SELECT A.ECUSSTRING,A.CODE FROM SYSPARA  A " +
                   " WHERE A.MA_DV = @MA_DV AND (A.CODE='URL_WEB_TRA_CUU' OR A.CODE='TncnDiaDiem' )";
                SqlParameter paramMaDv = new SqlParameter("@MA_DV", Common.CheckNullString(dstTonghop.Tables[0].Rows[0]["BEN_BAN_MA_DV"]));

                if (isSuDungTran == 0)
                    dstDonVi = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql, paramMaDv);
                else dstDonVi = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql, paramMaDv);

                // A caller-supplied URL takes precedence over SYSPARA; for TncnDiaDiem the last
                // matching row wins.
                foreach (System.Data.DataRow drDonVi in dstDonVi.Tables[0].Rows)
                {
                    if (Common.CheckNullString(drDonVi["CODE"]) == "URL_WEB_TRA_CUU" && String.IsNullOrEmpty(glbUrlWebTraCuu))
                    {
                        glbUrlWebTraCuu = Common.CheckNullString(drDonVi["ECUSSTRING"]);
                    }
                    else if (Common.CheckNullString(drDonVi["CODE"]) == "TncnDiaDiem")
                    {
                        diaDiem = Common.CheckNullString(drDonVi["ECUSSTRING"]);
                    }
                }
                #endregion

                //lay khuyen nghi 32
                sql = String.Format("SELECT * FROM DHOADON_HANG_EXTENSION WHERE DHOADONID = {0}", dHoadonId);
                if (isSuDungTran == 0)
                    dstTT32Khac = SqlHelper.ExecuteDataset(connection, CommandType.Text, sql);
                else dstTT32Khac = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql);

                // Falls back to the same text as the DocumentType default in object_TTChung when
                // the type name is missing.
                string tenLoaiHoaDon = dr["TEN_LOAI_HOA_DON"].ToString();
                if (string.IsNullOrEmpty(tenLoaiHoaDon))
                    tenLoaiHoaDon = "Chứng từ khấu trừ thuế TNCN";

                DataTable tableConfig_32KhuyenNghi = null, tableConfig_32KhuyenNghiHang = null;
                bool isThemStt = true, isThemHangHoa = true;
                Common.GetTableConfigXML_32KhuyenNghi(connection, dr["BEN_BAN_MA_DV"].ToString(), ref tableConfig_32KhuyenNghi, ref tableConfig_32KhuyenNghiHang, ref isThemStt, ref isThemHangHoa, sTransaction, isSuDungTran, isChiNhanh);

                // The Voucher initializers create every nested object, so the deep property paths
                // below never meet a null parent.
                XmlTNCN_Struct.Voucher chungTu = new XmlTNCN_Struct.Voucher();
                chungTu.Data.TTChung.Version = "2.0.0";
                chungTu.Data.TTChung.DocumentType = tenLoaiHoaDon;
                chungTu.Data.TTChung.FormNumber = dr["MAU_SO"].ToString();
                chungTu.Data.TTChung.SerialNumber = dr["KY_HIEU"].ToString();
                chungTu.Data.TTChung.DocumentNumber = dr["SO_HOA_DON"].ToString();
                // This converts NGAY_HOA_DON unconditionally, so a DBNull value makes
                // Convert.ToDateTime throw and the method returns "" through the catch. The date
                // data type on NLap writes only the date part.
                chungTu.Data.TTChung.IssueDate = Convert.ToDateTime(dr["NGAY_HOA_DON"]);

                int trangthaidieuchinh = Common.CheckNullInt(dr["TRANG_THAI_DIEU_CHINH"]);

                // Three items are always added below, so this TTKhac is never empty; each InfoItem
                // is written as a TTin element because of its XmlType.
                chungTu.Data.TTChung.TTKhac = new List<XmlTNCN_Struct.InfoItem>();
                // Values are stored raw because XmlSerializer escapes characters such as &, < and
                // > itself when writing.
                chungTu.Data.TTChung.TTKhac.Add(new XmlTNCN_Struct.InfoItem() { TTruong = "Mã TC", DataType = "string", DLieu = dr["MA_NHAN_HOA_DON"].ToString() });
                if (!String.IsNullOrEmpty(glbUrlWebTraCuu))
                {
                    chungTu.Data.TTChung.TTKhac.Add(new XmlTNCN_Struct.InfoItem() { TTruong = "DCTC", DataType = "string", DLieu = glbUrlWebTraCuu });
                }
                chungTu.Data.TTChung.TTKhac.Add(new XmlTNCN_Struct.InfoItem() { TTruong = "Trang thái DC", DataType = "string", DLieu = trangthaidieuchinh.ToString() });
                chungTu.Data.TTChung.TTKhac.Add(new XmlTNCN_Struct.InfoItem() { TTruong = "Khoan TN", DataType = "string", DLieu = Common.CheckNullString(dr["TEN_KTN"]) });
                if (!string.IsNullOrEmpty(diaDiem))
                {
                    chungTu.Data.TTChung.TTKhac.Add(new XmlTNCN_Struct.InfoItem() { TTruong = "DiaDiem", DataType = "string", DLieu = diaDiem });
                }


                // Seller fields are trimmed copies of the BEN_BAN_ columns, written under TCTTNhap
                // in declaration order: Ten, MST, DChi, SDThoai.
                chungTu.Data.ContentInfo.TCTTNhap.Name = dr["BEN_BAN_TEN_DV"].ToString().Trim();
                chungTu.Data.ContentInfo.TCTTNhap.TaxCode = dr["BEN_BAN_MA_DV"].ToString().Trim();
                chungTu.Data.ContentInfo.TCTTNhap.Address = dr["BEN_BAN_DIA_CHI"].ToString().Trim();
                chungTu.Data.ContentInfo.TCTTNhap.SDThoai = dr["BEN_BAN_DIEN_THOAI"].ToString().Trim();

                string BEN_MUA_TEN_DV = dr["BEN_MUA_TEN_DV"].ToString().Trim();
                if (String.IsNullOrEmpty(BEN_MUA_TEN_DV)) BEN_MUA_TEN_DV = dr["BEN_MUA_HO_TEN"].ToString().Trim();
                chungTu.Data.ContentInfo.TaxpayerInfo.Name = BEN_MUA_TEN_DV;
                // When BEN_MUA_MA_DV is empty, the default "" stays and MST is still written as an
                // empty element. The other guarded string fields below behave the same way, while
                // IdIssueDate keeps its null.
                if (!string.IsNullOrEmpty(dr["BEN_MUA_MA_DV"].ToString().Trim()))
                {
                    chungTu.Data.ContentInfo.TaxpayerInfo.TaxCode = dr["BEN_MUA_MA_DV"].ToString().Trim();
                }
                chungTu.Data.ContentInfo.TaxpayerInfo.Address = dr["BEN_MUA_DIA_CHI"].ToString().Trim();
                if (!string.IsNullOrEmpty(dr["NGUOI_NOP_QUOC_TICH"].ToString().Trim()))
                {
                    chungTu.Data.ContentInfo.TaxpayerInfo.QTich = dr["NGUOI_NOP_QUOC_TICH"].ToString().Trim();
                }
                // ResidentStatus is always set, from the integer read of IS_CA_NHAN_CU_TRU turned
                // into text.
                chungTu.Data.ContentInfo.TaxpayerInfo.ResidentStatus = Common.CheckNullInt(dr["IS_CA_NHAN_CU_TRU"]).ToString();
                if (!string.IsNullOrEmpty(dr["NGUOI_NOP_SO_CMT"].ToString().Trim()))
                {
                    chungTu.Data.ContentInfo.TaxpayerInfo.IdNumber = dr["NGUOI_NOP_SO_CMT"].ToString().Trim();
                }
                if (!string.IsNullOrEmpty(dr["NGUOI_TAO_NGAY_CAP"].ToString().Trim()))
                {
                    chungTu.Data.ContentInfo.TaxpayerInfo.IdIssueDate = Convert.ToDateTime(dr["NGUOI_TAO_NGAY_CAP"]);
                }
                if (!string.IsNullOrEmpty(dr["NGUOI_NOP_NOI_CAP"].ToString().Trim()))
                {
                    chungTu.Data.ContentInfo.TaxpayerInfo.IdIssuePlace = dr["NGUOI_NOP_NOI_CAP"].ToString().Trim();
                }
                if (!string.IsNullOrEmpty(dr["BEN_MUA_DIEN_THOAI"].ToString().Trim()))
                {
                    chungTu.Data.ContentInfo.TaxpayerInfo.SDThoai = dr["BEN_MUA_DIEN_THOAI"].ToString().Trim();
                }

                // A fresh list for NNT. When neither total is above zero it stays empty, and the
                // serializer still writes an empty TTKhac element for it.
                chungTu.Data.ContentInfo.TaxpayerInfo.TTKhac = new List<XmlTNCN_Struct.InfoItem>();
                if (Common.CheckNullNumber(dr["TONG_THUE_KHAU_TRU"]) > 0)
                {
                    // Rounded to 6 decimals, then turned into text under en-US, e.g. 0.1234567
                    // becomes "0.123457" and 2345678.9 stays "2345678.9".
                    chungTu.Data.ContentInfo.TaxpayerInfo.TTKhac.Add(new XmlTNCN_Struct.InfoItem() { TTruong = "TongGT", DataType = "numeric", DLieu = Math.Round(Common.CheckNullNumber(dr["TONG_THUE_KHAU_TRU"]), 6).ToString() });
                }
                if (Common.CheckNullNumber(dr["TONG_TNCN_DUOC_NHAN"]) > 0)
                {
                    chungTu.Data.ContentInfo.TaxpayerInfo.TTKhac.Add(new XmlTNCN_Struct.InfoItem() { TTruong = "TongDuocNhan", DataType = "numeric", DLieu = Math.Round(Common.CheckNullNumber(dr["TONG_TNCN_DUOC_NHAN"]), 6).ToString() });
                }

                // Same rule as the text builder: multiple stays 1, and KTNhap falls back to
                // TONG_TN_CHIU_THUE when TONG_THU_NHAP reads as 0.
                int multiple = 1;//co hay ko truong hop tra thu nhap hay hoan tra(âm)
                double thunhap = Common.CheckNullNumber(dr["TONG_THU_NHAP"]);
                if (thunhap == 0)//tong thu nhap o hoadon
                    thunhap = Common.CheckNullNumber(dr["TONG_TN_CHIU_THUE"]);
                // All IncomeDeduction amounts are strings, so their number format is fixed here by
                // the current culture, not by the serializer.
                chungTu.Data.ContentInfo.IncomeDeduction.IncomeReceived = Math.Round(thunhap * multiple, 6).ToString();
                chungTu.Data.ContentInfo.IncomeDeduction.TThang = dr["TU_THANG"].ToString();
                chungTu.Data.ContentInfo.IncomeDeduction.DThang = dr["DEN_THANG"].ToString();
                chungTu.Data.ContentInfo.IncomeDeduction.Year = dr["THU_NHAP_NAM"].ToString();
                chungTu.Data.ContentInfo.IncomeDeduction.BHiem = Math.Round(Common.CheckNullNumber(dr["KHOAN_DONG_BAOHIEM_BATBUOC"]) * multiple, 6).ToString();
                chungTu.Data.ContentInfo.IncomeDeduction.TTNCThue = Math.Round(Common.CheckNullNumber(dr["TONG_TN_CHIU_THUE"]) * multiple, 6).ToString();
                chungTu.Data.ContentInfo.IncomeDeduction.TTNTThue = Math.Round(Common.CheckNullNumber(dr["TONG_TN_TINH_THUE"]) * multiple, 6).ToString();
                chungTu.Data.ContentInfo.IncomeDeduction.SThue = Math.Round(Common.CheckNullNumber(dr["TONG_THUE_TNCN"]) * multiple, 6).ToString();


                XmlHelper.OutputTaoXML output = XmlHelper.MakeStringXML(chungTu);
                // When serialization fails, Trans stays false and an empty string is returned,
                // with the serializer's message in error.
                if (output.Trans)
                    return output.XmlGenerated;
                error = MsgLib.LoiXuatHoaDon;
                error.Description = output.ErrMsg;
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Covers exceptions from the queries and conversions; serializer exceptions are
                // caught inside MakeStringXML and reach the Trans check above instead.
                error = MsgLib.LoiXuatHoaDon;
                error.Description = ex.Message;
                return "";
            }
            finally
            {
                // Runs on every path: it closes the connection only when this method opened it in
                // the non-transaction mode, and it restores the caller's culture.
                if (isSuDungTran == 0)
                    connection.Close();
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Uses no database. It builds a voucher from the form number, serial, issue date, seller
        /// and DiaDiem text passed in, with fixed values everywhere else. Errors are reported
        /// through MsgErr, which starts as "" and stays "" on success.
        /// </summary>
        public static string CreateDataTemp(
            string mauSo, string kyHieu, DateTime ngayLap,
            XmlThongTu78_NghiDinh123.NBan benBan,
            string tncnDiaDiem, out string MsgErr)
        {
            MsgErr = "";
            try
            {
                XmlTNCN_Struct.Voucher chungTu = new XmlTNCN_Struct.Voucher();
                chungTu.Data.TTChung.Version = "2.0.0";
                chungTu.Data.TTChung.DocumentType = "Chứng từ khấu trừ thuế TNCN";
                chungTu.Data.TTChung.FormNumber = mauSo;
                chungTu.Data.TTChung.SerialNumber = kyHieu;
                // DocumentNumber is fixed to "0" regardless of the arguments.
                chungTu.Data.TTChung.DocumentNumber = "0";
                chungTu.Data.TTChung.IssueDate = ngayLap;

                chungTu.Data.TTChung.TTKhac = new List<XmlTNCN_Struct.InfoItem>();
                // DiaDiem is the only TTChung item here. A null tncnDiaDiem leaves DLieu null, and
                // the serializer then omits the DLieu element.
                chungTu.Data.TTChung.TTKhac.Add(new XmlTNCN_Struct.InfoItem() { TTruong = "DiaDiem", DataType = "string", DLieu = tncnDiaDiem });

                // benBan must not be null: reading its fields would throw, and the catch would
                // return "" with the message in MsgErr.
                chungTu.Data.ContentInfo.TCTTNhap.Name = benBan.Ten;
                chungTu.Data.ContentInfo.TCTTNhap.TaxCode = benBan.MST;
                chungTu.Data.ContentInfo.TCTTNhap.Address = benBan.DChi;
                chungTu.Data.ContentInfo.TCTTNhap.SDThoai = benBan.SDThoai;


                chungTu.Data.ContentInfo.TaxpayerInfo.IdNumber = "...";
                chungTu.Data.ContentInfo.TaxpayerInfo.ResidentStatus = "...";
                chungTu.Data.ContentInfo.TaxpayerInfo.Address = "...";
                chungTu.Data.ContentInfo.TaxpayerInfo.TaxCode = "...";
                chungTu.Data.ContentInfo.TaxpayerInfo.IdIssuePlace = "...";
                // new DateTime() equals DateTime.MinValue, so NgCCMND is written as that value's
                // date part.
                chungTu.Data.ContentInfo.TaxpayerInfo.IdIssueDate = new DateTime();
                chungTu.Data.ContentInfo.TaxpayerInfo.QTich = "Việt Nam";
                chungTu.Data.ContentInfo.TaxpayerInfo.SDThoai = "...";
                chungTu.Data.ContentInfo.TaxpayerInfo.Name = "...";
                // A null TTKhac makes the serializer leave the NNT TTKhac element out entirely,
                // instead of writing an empty one.
                chungTu.Data.ContentInfo.TaxpayerInfo.TTKhac = null;

                // Empty strings still produce empty TTNCNKTru child elements, so the block keeps
                // all eight elements.
                chungTu.Data.ContentInfo.IncomeDeduction.BHiem = "";
                chungTu.Data.ContentInfo.IncomeDeduction.DThang = "";
                chungTu.Data.ContentInfo.IncomeDeduction.IncomeReceived = "";
                chungTu.Data.ContentInfo.IncomeDeduction.Year = "";
                chungTu.Data.ContentInfo.IncomeDeduction.SThue = "";
                chungTu.Data.ContentInfo.IncomeDeduction.TThang = "";
                chungTu.Data.ContentInfo.IncomeDeduction.TTNCThue = "";
                chungTu.Data.ContentInfo.IncomeDeduction.TTNTThue = "";

                // If serialization fails without throwing out of MakeStringXML, the result is
                // empty and MsgErr holds the serializer's message.
                XmlHelper.OutputTaoXML output = XmlHelper.MakeStringXML(chungTu);
                if (output.Trans)
                    return output.XmlGenerated;
                MsgErr = output.ErrMsg;
                return string.Empty;
            }
            catch (Exception ex)
            {
                // The exception message goes straight into MsgErr, with no prefix, unlike the
                // ERR_CATCHING: text set by MakeStringXML.
                MsgErr = ex.Message;
            }
            // Reached only after the catch, because both paths through the try return.
            return string.Empty;
        }



        #region [ STRUCTURE ]
        /// <summary>
        /// The nested classes mirror the CTu tree: Voucher holds DLCTu, which holds TTChung and
        /// NDCTu, and NDCTu holds TCTTNhap, NNT and TTNCNKTru. Member order in each class sets
        /// element order in the output. Properties without XmlElement use their own names as
        /// element names.
        /// </summary>
        public class XmlTNCN_Struct
        {
            /// <summary>
            /// XmlType renames list entries, so every InfoItem in a List&lt;InfoItem&gt; is written
            /// as TTin with the children TTruong, KDLieu and DLieu.
            /// </summary>
            [XmlType("TTin")]
            public class InfoItem
            {
                public string TTruong { get; set; }
                [XmlElement("KDLieu")]
                public string DataType { get; set; }
                public string DLieu { get; set; }
            }

            /// <summary>
            /// The defaults let a freshly created object already serialize with Version and
            /// DocumentType filled and the other text elements empty.
            /// </summary>
            public class object_TTChung
            {
                [XmlElement("PBan")]
                public string Version { get; set; } = "2.0.0";
                [XmlElement("THDon")]
                public string DocumentType { get; set; } = "Chứng từ khấu trừ thuế TNCN";
                [XmlElement("MSCTu")]
                public string FormNumber { get; set; } = "";
                [XmlElement("KHCTu")]
                public string SerialNumber { get; set; } = "";
                [XmlElement("SCTu")]
                public string DocumentNumber { get; set; } = "";
                /// <summary>
                /// The date data type writes the value as yyyy-MM-dd, with no time part.
                /// </summary>
                [XmlElement("NLap", DataType = "date")]
                public DateTime? IssueDate { get; set; }
                /// <summary>
                /// The list property is written as a TTKhac wrapper element with one TTin child per
                /// item.
                /// </summary>
                public List<InfoItem> TTKhac { get; set; } = new List<InfoItem>();
            }

            public class object_TCTTNhap
            {
                [XmlElement("Ten")]
                public string Name { get; set; } = "";
                [XmlElement("MST")]
                public string TaxCode { get; set; } = "";
                [XmlElement("DChi")]
                public string Address { get; set; } = "";
                public string SDThoai { get; set; } = "";
            }
            /// <summary>
            /// Property order gives the NNT element order: Ten, MST, DChi, QTich, CNCTru, CMND,
            /// NgCCMND, NCCMND, SDThoai, TTKhac.
            /// </summary>
            public class object_NNT
            {
                [XmlElement("Ten")]
                public string Name { get; set; } = "";
                [XmlElement("MST")]
                public string TaxCode { get; set; } = "";
                [XmlElement("DChi")]
                public string Address { get; set; } = "";
                public string QTich { get; set; } = "";
                [XmlElement("CNCTru")]
                public string ResidentStatus { get; set; } = "";
                [XmlElement("CMND")]
                public string IdNumber { get; set; } = "";
                /// <summary>
                /// As with NLap, only the date part is written.
                /// </summary>
                [XmlElement("NgCCMND", DataType = "date")]
                public DateTime? IdIssueDate { get; set; }
                [XmlElement("NCCMND")]
                public string IdIssuePlace { get; set; } = "";
                public string SDThoai { get; set; } = "";
                public List<InfoItem> TTKhac { get; set; } = new List<InfoItem>();
            }

            /// <summary>
            /// All amounts are strings so the builders control their formatting. Properties without
            /// XmlElement keep their own names as element names.
            /// </summary>
            public class object_TTNCNKTru
            {
                [XmlElement("KTNhap")]
                public string IncomeReceived { get; set; } = "";
                public string TThang { get; set; } = "";
                public string DThang { get; set; } = "";
                [XmlElement("Nam")]
                public string Year { get; set; } = "";
                public string BHiem { get; set; } = "";
                public string TTNCThue { get; set; } = "";
                public string TTNTThue { get; set; } = "";
                public string SThue { get; set; } = "";
            }


            /// <summary>
            /// TCTTNhap has no attribute, so its element is named after the property; the other two
            /// are renamed to NNT and TTNCNKTru.
            /// </summary>
            public class object_NDCTu
            {
                public object_TCTTNhap TCTTNhap { get; set; } = new object_TCTTNhap();
                [XmlElement("NNT")]
                public object_NNT TaxpayerInfo { get; set; } = new object_NNT();
                [XmlElement("TTNCNKTru")]
                public object_TTNCNKTru IncomeDeduction { get; set; } = new object_TTNCNKTru();

            }


            public class object_DLCTu
            {
                /// <summary>
                /// A public field rather than a property. XmlAttribute writes it as Id="data123" on
                /// DLCTu, matching the text builder.
                /// </summary>
                [XmlAttribute(AttributeName = "Id")]
                public string Id = "data123";
                public object_TTChung TTChung { get; set; } = new object_TTChung();
                [XmlElement("NDCTu")]
                public object_NDCTu ContentInfo { get; set; } = new object_NDCTu();
            }

            /// <summary>
            /// Serialized with the root renamed to CTu by the serializer in XmlHelper.
            /// </summary>
            public class Voucher
            {
                [XmlElement("DLCTu")]
                public object_DLCTu Data { get; set; } = new object_DLCTu();
                /// <summary>
                /// DigitalSignature is null in every voucher built here, so no DSCKS element is
                /// written.
                /// </summary>
                [XmlElement("DSCKS")]
                public object DigitalSignature { get; set; } = null;
            }



        }
        #endregion [ CLASS ]


        #region [XML HELPER]
        /// <summary>
        /// Turns a Voucher into an XML string and reports success through OutputTaoXML rather than
        /// by throwing.
        /// </summary>
        public static class XmlHelper
        {
            /// <summary>
            /// Lazy defers construction to first use, and its default thread-safety mode builds the
            /// serializer once even when several threads ask for it at the same time.
            /// </summary>
            private static readonly Lazy<XmlSerializer> voucherSerializer = new Lazy<XmlSerializer>(() => new XmlSerializer(typeof(XmlTNCN_Struct.Voucher), new XmlRootAttribute("CTu")));

            /// <summary>
            /// Never throws for serialization errors: a successful call sets Trans and
            /// XmlGenerated, and a failed one sets ErrMsg only.
            /// </summary>
            public static OutputTaoXML MakeStringXML(XmlTNCN_Struct.Voucher chungTu)
            {
                OutputTaoXML objectOutput = new OutputTaoXML();
                try
                {
                    CheckAndSetNewVersion(ref chungTu);
                    // The root attribute makes the top element CTu instead of the class name
                    // Voucher. The serializer is built once and kept, since each one built with a
                    // root attribute makes a new assembly that is never unloaded.
                    XmlSerializer serializer = voucherSerializer.Value;
                    string strXml = "";
                    // The encoding named in the XML declaration is taken from the writer's
                    // Encoding property, so the returned string declares whatever Utf8StringWriter
                    // reports.
                    using (var writer = new Utf8StringWriter())
                    {
                        // Mapping the empty prefix to the empty namespace stops the serializer
                        // from adding xmlns:xsi and xmlns:xsd declarations to CTu.
                        XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                        ns.Add("", "");
                        serializer.Serialize(writer, chungTu, ns);
                        strXml = writer.ToString();
                    }
                    objectOutput.XmlGenerated = strXml;
                    objectOutput.Trans = true;
                }
                catch (Exception ex)
                {
                    // Trans stays false and XmlGenerated stays "", so callers test Trans first;
                    // the message carries an ERR_CATCHING: prefix.
                    objectOutput.ErrMsg = "ERR_CATCHING: " + ex.Message;
                }
                return objectOutput;
            }

            private static void CheckAndSetNewVersion(ref XmlTNCN_Struct.Voucher toKhai)
            {

            }

            /// <summary>
            /// Trans true means XmlGenerated holds the document; false means ErrMsg says why, and
            /// XmlGenerated is "".
            /// </summary>
            public class OutputTaoXML
            {
                public bool Trans { get; set; } = false;
                public string ErrMsg { get; set; } = "";
                public string XmlGenerated { get; set; } = "";
            }


        }
        #endregion


    }


}
