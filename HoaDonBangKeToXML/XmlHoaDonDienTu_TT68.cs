/*
 * Builds the XML text for one DHOADON record, chosen by dHoadonId, and returns it as a string, or
 * returns "" and writes the failure into error. It first loads the master row, the goods rows, the
 * extension rows, the STHUE and DHOADON_VAT_EXTENSION tax tables and two SYSPARA settings. It then
 * appends TTChung, NBan, NMua, the goods list, TToan (for most types) and a closing TTKhac to one
 * StringBuilder in that order, and parses the result once at the end. Every query runs on
 * connection or on sTransaction, as isSuDungTran decides. Helper methods can replace the summary
 * header or the goods list, or add notes to each section. TrangThaiDieuChinh,
 * TrangThaiDieuChinh_ForCKTM and one SYSPARA flag decide the sign of the amounts.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using static HoaDonBangKeToXML.TRANG_THAI_DIEU_CHINH_HOA_DON;

namespace HoaDonBangKeToXML
{
    public static partial class XmlHoaDonDienTu_TT68
    {
        #region Tao Xml_tha 2.2.8 ChietKhauThuongMai
        /// <summary>
        /// Returns the XML for dHoadonId, or "" when a step throws or the built text does not
        /// parse. In both failure cases error is set to MsgLib.LoiXuatHoaDon with a description.
        /// error can also be set while a non-empty string is returned, by the summary header, the
        /// TToan helper call or the closing TTKhac helper call, so callers need to check error as
        /// well as the result. glbUrlWebTraCuu is passed by value, so a value read from SYSPARA
        /// never reaches the caller.
        /// </summary>
        public static string CreateHDDTXML_TT123_ChietKhauThuongMai(decimal dHoadonId, ref MsgError error, SqlConnection connection, string glbUrlWebTraCuu, bool IsShowHangChung, SqlTransaction sTransaction = null, int isSuDungTran = 0, int isChiNhanh = 0, bool IsBangKe = false)
        {
            // The thread culture is en-US for the whole call and is restored in finally. Numbers
            // become text through concatenation and ToString, the KHAC rate formatting looks for
            // "." and DataTable.Select filters are built as "VAT=" + value. All of these rely on a
            // period as the decimal separator.
            System.Globalization.CultureInfo oldCI = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            DataSet dsMaster = null;
            DataSet dsItem = null;
            DataSet dsPara = null;
            DataSet dsExtendMaster = null;
            DataSet dsExtendItem = null;
            DataSet dsParaExtend = null;
            DataSet dsParaExtend_Ban = null;
            DataSet dsHangChung = null;
            DataTable dtNhomThueHDBanTK = null;
            try
            {
                // The method manages the connection only in non-transaction mode. It opens the
                // connection here if needed and closes it in finally, even if it was already open
                // on entry. In transaction mode the connection state is left to the caller.
                if (isSuDungTran == 0)
                    if (connection.State != ConnectionState.Open)
                        connection.Open();
                String strSQL = "";

                // DHOADON is inner-joined to DHOADON_DIEN_TU, so a record without a
                // DHOADON_DIEN_TU row yields no master row. The other tables are left joins, and
                // their columns (type name, TEN_HINHTHUCTT, EMAIL, the CN_ fields, PHIEN_BAN_XML)
                // can come back as DBNull.
                strSQL = string.Format(@"SELECT a.*,b.TEN_LOAI_HOA_DON,c.TEN_HINHTHUCTT,dt.TRANG_THAI_DIEU_CHINH,dt.[NGAY_DIEU_CHINH],dt.[NOI_DUNG_DIEU_CHINH],dt.[SO_HOA_DON_GOC],dt.[KY_HIEU_GOC],dt.[NGAY_HOA_DON_GOC],dt.[MAU_SO_GOC],dt.MA_QR_CODE,dt.SO_XAC_THUC,dv.EMAIL,dt.DHOADONID_GOC,cn.TEN_CN as CN_TEN_CN,cn.DIA_CHI as CN_DIA_CHI,cn.DIEN_THOAI as CN_DIEN_THOAI,cn.FAX as CN_FAX,cn.NGUOI_LIEN_HE as CN_NGUOI_LIEN_HE,b.PHIEN_BAN_XML FROM DHOADON a inner join DHOADON_DIEN_TU dt on a.DHOADONID=dt.DHOADONID left join SDONVI dv on a.BEN_BAN_MA_DV = dv.MA_DV  left join SLOAI_HOA_DON b 
                on a.MA_LOAI_HOA_DON=b.MA_LOAI_HOA_DON left join SHINHTHUCTT c on a.MA_HINHTHUCTT =c.MA_HINHTHUCTT left join SCHI_NHANH cn on a.MA_CN=cn.MA_CN  WHERE a.DHOADONID = {0}", dHoadonId);

                if (isSuDungTran == 0)
                    dsMaster = Ict.HDDT.DA.SqlHelper.ExecuteDataset(connection, CommandType.Text, strSQL);
                else
                    dsMaster = Ict.HDDT.DA.SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSQL);
                // Rows[0] assumes the master query found a row. With no row this line throws, and
                // the outer catch turns that into error with the exception message and an empty
                // result. The type code and the BEN_BAN_MA_DV value are read here, before the
                // DecryptCus call.
                string ma_loai_hoa_don = dsMaster.Tables[0].Rows[0]["MA_LOAI_HOA_DON"].ToString();
                string ma_dv = dsMaster.Tables[0].Rows[0]["BEN_BAN_MA_DV"].ToString();
                // dsMaster is passed by ref, so the call may replace the dataset. dr is taken only
                // after the call returns, and every later master read uses the dataset as this
                // call left it.
                Common.Common.DecryptCus(ma_dv, ref dsMaster);
                DataRow dr = dsMaster.Tables[0].Rows[0];


                // Summary-line rows are loaded only under this exact condition, and read only
                // under the same condition in the goods section. The two tests must stay in step,
                // or dsHangChung is null there.
                if (IsBangKe & IsShowHangChung)
                {
                    // Only the first row of this result is read later, for TEN_HANG. An empty
                    // result gives the single summary line an empty name.
                    strSQL = string.Format("SELECT * FROM DHOADON_HANG_CHUNG WHERE DHOADONID = {0}", dHoadonId);
                    if (isSuDungTran == 0)
                        dsHangChung = Ict.HDDT.DA.SqlHelper.ExecuteDataset(connection, CommandType.Text, strSQL);
                    else
                        dsHangChung = Ict.HDDT.DA.SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSQL);
                }
                    

                // SLOAI_DIEU_CHINH supplies the DC_SO_LUONG, DC_DON_GIA, DC_TIEN_THUE,
                // DC_THANH_TIEN and DC_CHIET_KHAU flags. A row with a null SLOAI_DIEU_CHINHID gets
                // no flags, and the goods loop then signs every field of that row. A row with a
                // type signs a field only when that field's flag equals 1. There is no ORDER BY,
                // so lines come out in the order the database returns them.
                strSQL = string.Format("SELECT h.*, s.TEN_DVT As TEN_DVT2,dc.DC_SO_LUONG,dc.DC_DON_GIA,dc.DC_TIEN_THUE,dc.DC_THANH_TIEN,dc.DC_CHIET_KHAU  FROM DHOADON_HANG h LEFT JOIN SDVT s ON h.MA_DVT=s.MA_DVT left join SLOAI_DIEU_CHINH dc on h.SLOAI_DIEU_CHINHID=dc.SLOAI_DIEU_CHINHID  WHERE DHOADONID={0}", dHoadonId);

                if (isSuDungTran == 0)
                    dsItem = Ict.HDDT.DA.SqlHelper.ExecuteDataset(connection, CommandType.Text, strSQL);
                else
                    dsItem = Ict.HDDT.DA.SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSQL);


                // Two codes are read from SYSPARA for the BEN_BAN_MA_DV value. Single quotes in
                // that value are doubled so it stays one SQL string literal.
                strSQL = string.Format("SELECT A.ECUSSTRING,CODE FROM SYSPARA  A  WHERE A.MA_DV = '{0}' AND (A.CODE='URL_WEB_TRA_CUU' or A.CODE='DIEU_CHINH_CHIET_KHAU_TIEN_DUONG')", dsMaster.Tables[0].Rows[0]["BEN_BAN_MA_DV"].ToString().Replace("'", "''"));
                if (isSuDungTran == 0)
                    dsPara = Ict.HDDT.DA.SqlHelper.ExecuteDataset(connection, CommandType.Text, strSQL);
                else
                    dsPara = Ict.HDDT.DA.SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSQL);
                int DieuChinhChietKhauTheoTienDuong = 0;
                // URL_WEB_TRA_CUU is used only while glbUrlWebTraCuu is still null or empty, so a
                // value passed in wins. Among duplicate rows, the first non-empty value wins.
                // DIEU_CHINH_CHIET_KHAU_TIEN_DUONG sets the flag if any matching row holds exactly
                // "1"; any other text leaves it at 0. The flag is read only in TToan, where 0
                // allows iSignOn to become -1.
                foreach (DataRow drSysPara in dsPara.Tables[0].Rows)
                {
                    if ((Common.Common.CheckNullString(drSysPara["CODE"]) == "URL_WEB_TRA_CUU") && string.IsNullOrEmpty(glbUrlWebTraCuu))
                    {
                        glbUrlWebTraCuu = Common.Common.CheckNullString(drSysPara["ECUSSTRING"]);
                    }

                    if (drSysPara["CODE"].ToString() == "DIEU_CHINH_CHIET_KHAU_TIEN_DUONG" && drSysPara["ECUSSTRING"].ToString() == "1")
                        DieuChinhChietKhauTheoTienDuong = 1;
                }

                // The joined TEN_HINHTHUCTT name is preferred. When MA_HINHTHUCTT has no match,
                // the HINH_THUC_TT column of the master row is used instead.
                string strHinhThucTT = dsMaster.Tables[0].Rows[0]["TEN_HINHTHUCTT"].ToString();
                if (string.IsNullOrEmpty(strHinhThucTT))
                    strHinhThucTT = dsMaster.Tables[0].Rows[0]["HINH_THUC_TT"].ToString();
                // Master extension values are joined to their DHOADON_EXTENSION_CAUHINH rows,
                // limited to configuration rows whose MA_DV equals BEN_BAN_MA_DV. This dataset
                // feeds every master-section call to CreateNoteExtension_TT68_HoaDon.
                strSQL = string.Format("SELECT a.*, b.* FROM DHOADON_EXTENSION  a INNER JOIN [DHOADON_EXTENSION_CAUHINH] b on a.MA_TIEU_CHI=b.MA_TIEU_CHI WHERE a.DHOADONID={0} and b.MA_DV='{1}' ", dHoadonId, dsMaster.Tables[0].Rows[0]["BEN_BAN_MA_DV"].ToString().Replace("'", "''"));

                if (isSuDungTran == 0)
                    dsExtendMaster = Ict.HDDT.DA.SqlHelper.ExecuteDataset(connection, CommandType.Text, strSQL);
                else
                    dsExtendMaster = Ict.HDDT.DA.SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSQL);

                // Extension values for all goods lines come back as one table. It is passed with
                // each line's own row to CreateNoteExtension_TT68_HoaDon.
                strSQL = string.Format("SELECT * FROM DHOADON_HANG_EXTENSION WHERE DHOADONID = {0}", dHoadonId);

                if (isSuDungTran == 0)
                    dsExtendItem = Ict.HDDT.DA.SqlHelper.ExecuteDataset(connection, CommandType.Text, strSQL);
                else
                    dsExtendItem = Ict.HDDT.DA.SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSQL);

                strSQL = string.Format("SELECT * FROM DHOADON_HANG_EXTENSION_CAUHINH WHERE MA_DV = '{0}'", dr["BEN_BAN_MA_DV"].ToString().Replace("'", "''"));

                if (isSuDungTran == 0)
                    dsParaExtend_Ban = Ict.HDDT.DA.SqlHelper.ExecuteDataset(connection, CommandType.Text, strSQL);
                else
                    dsParaExtend_Ban = Ict.HDDT.DA.SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSQL);

                // The batch holds two statements. The first result becomes Tables[0] and the
                // second becomes Tables[1], so the order of the SELECTs decides which table is
                // dtNhomThueHDBanTK and which is dtThue.
                string strSQLThue = string.Format(@"SELECT * FROM DHOADON_VAT_EXTENSION where DHOADONID={0};SELECT * FROM STHUE;", dHoadonId);

                DataTable dtThue = null;
                DataSet dsThue = null;
                if (isSuDungTran == 0)
                {
                    dsParaExtend = Ict.HDDT.DA.SqlHelper.ExecuteDataset(connection, CommandType.Text, strSQL);
                    dsThue = Ict.HDDT.DA.SqlHelper.ExecuteDataset(connection, CommandType.Text, strSQLThue);
                }
                else
                {
                    dsParaExtend = Ict.HDDT.DA.SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSQL);
                    dsThue = Ict.HDDT.DA.SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSQLThue);
                }
                // dtNhomThueHDBanTK holds this record's DHOADON_VAT_EXTENSION rows, and each one
                // becomes an extra LTSuat group in the branch without IS_GIAM_TRU_30. dtThue is
                // the whole STHUE table. Its VAT and IS_XML columns decide whether a rate is
                // written as a plain percent or in the KHAC form.
                dtNhomThueHDBanTK = dsThue.Tables[0];
                dtThue = dsThue.Tables[1];

                // THDon falls back to the fixed text when MA_LOAI_HOA_DON has no TEN_LOAI_HOA_DON.
                string strDescription = dr["TEN_LOAI_HOA_DON"].ToString();
                if (string.IsNullOrEmpty(strDescription))
                    strDescription = "Hóa đơn giá trị gia tăng";
                DataTable dtConfigTable = null;
                DataTable dtConfigTable_32KhuyenNghi = null;
                bool IsChucDanhToChucTu32 = true;
                bool IsSoFax32 = true;
                // Fills dtConfigTable, which is used for the master-section extension notes, and
                // dtConfigTable_32KhuyenNghi, which is used for each goods line's notes. The call
                // gets connection, sTransaction and isSuDungTran, so it runs in the same mode as
                // the queries here.
                Common.Common.GetTableConfigXML_32KhuyenNghi(connection, dr["BEN_BAN_MA_DV"].ToString(), ref dtConfigTable, ref dtConfigTable_32KhuyenNghi, ref IsChucDanhToChucTu32, ref IsSoFax32, sTransaction, isSuDungTran, isChiNhanh,ma_loai_hoa_don);

                // NBan sets this when its BanMR text would pass 400 characters. NMua reads it to
                // decide whether to add a BanMR_DC entry, so the NBan block has to run before
                // NMua.
                bool IsOverload = false;
                StringBuilder sbOutput = new StringBuilder("");
                // The XML is assembled as raw text and parsed only at the end. Element order is
                // the same as the Append order, so moving an Append moves its element in the
                // output.
                sbOutput.Append("<?xml version='1.0' encoding='utf-8'?>");
                sbOutput.Append("<HDon>");
                sbOutput.Append("<DLHDon Id='data123'>");
                sbOutput.Append("<TTChung>");
                // PBan comes from the joined invoice type. "2.0.0" is written when that column is
                // null or empty.
                if (!string.IsNullOrEmpty(dr["PHIEN_BAN_XML"].ToString()))
                    sbOutput.Append("<PBan>" + dr["PHIEN_BAN_XML"].ToString() + "</PBan>");
                else
                    sbOutput.Append("<PBan>2.0.0</PBan>");
                sbOutput.Append("<THDon>" + strDescription + "</THDon>");
                sbOutput.Append("<KHMSHDon>" + dr["MAU_SO"].ToString() + "</KHMSHDon>");
                sbOutput.Append("<KHHDon>" + dr["KY_HIEU"].ToString() + "</KHHDon>");
                sbOutput.Append("<SHDon>" + dr["SO_HOA_DON"].ToString() + "</SHDon>");
                // A missing NGAY_HOA_DON still produces an empty NLap element. The optional
                // elements further down are left out entirely instead.
                if (dr["NGAY_HOA_DON"].ToString() != "")
                    sbOutput.Append("<NLap>" + Convert.ToDateTime(dr["NGAY_HOA_DON"]).ToString("yyyy-MM-dd") + "</NLap>");
                else
                    sbOutput.Append("<NLap></NLap>");
                // HDDCKPTQuan is written only for type "02" (value 0) and type "04" (value 1).
                // Every other type gets no such element.
                if (ma_loai_hoa_don == "02")
                    sbOutput.Append("<HDDCKPTQuan>0</HDDCKPTQuan>");
                else if (ma_loai_hoa_don == "04")
                    sbOutput.Append("<HDDCKPTQuan>1</HDDCKPTQuan>");
                // In summary mode, a non-empty custom tag replaces SBKe/NBKe entirely. The default
                // pair is written only when that call returned nothing and no error. If it
                // returned an error text, neither is written and the text goes into error, as in
                // the TToan section below.
                if (IsBangKe)
                {
                    string stringError = "";
                    string stringTagBK = InvoiceMasterCustomize_ShowBangKe(dHoadonId, dsMaster, dsItem, connection, ref stringError, sTransaction, isSuDungTran, IsBangKe);
                    if (!string.IsNullOrEmpty(stringTagBK))
                    {
                        sbOutput.Append(stringTagBK);
                    }
                    else if (string.IsNullOrEmpty(stringError))
                    {
                        // SBKe uses SO_DON_HANG and falls back to SO_HOA_DON when that is empty.
                        string strSo_Bang_Ke = dr["SO_DON_HANG"].ToString();
                        if (strSo_Bang_Ke == "")
                            strSo_Bang_Ke = dr["SO_HOA_DON"].ToString();
                        sbOutput.Append("<SBKe>" + strSo_Bang_Ke + "</SBKe>");
                        // NBKe uses NGAY_IN_BANG_KE first, then NGAY_HOA_DON, and otherwise an
                        // empty element. Dates are cut to yyyy-MM-dd.
                        if (dr["NGAY_IN_BANG_KE"].ToString() != "")
                            sbOutput.Append("<NBKe>" + Convert.ToDateTime(dr["NGAY_IN_BANG_KE"]).ToString("yyyy-MM-dd") + "</NBKe>");
                        else if (dr["NGAY_HOA_DON"].ToString() != "")
                            sbOutput.Append("<NBKe>" + Convert.ToDateTime(dr["NGAY_HOA_DON"]).ToString("yyyy-MM-dd") + "</NBKe>");
                        else
                            sbOutput.Append("<NBKe></NBKe>");
                    }
                    else
                    {
                        error = MsgLib.LoiXuatHoaDon;
                        error.Description = stringError;
                    }
                }
                // When MA_NT is not VND, TONG_TIEN_HANG_NT is positive and TONG_TIEN_HANG is more
                // than TONG_TIEN_HANG_NT + 1, the code declares VND at rate 1. For example, MA_NT
                // "USD" with 100 and 2,500,000 gives DVTTe VND and TGia 1. With 100 and 100.5,
                // which is not above 101, MA_NT is kept and TY_GIA is written rounded to 2 places.
                // The VND test ignores case.
                if (dr["MA_NT"].ToString().ToUpper() != "VND" && Common.Common.CheckNullNumber(dr["TONG_TIEN_HANG_NT"]) > 0 && Common.Common.CheckNullNumber(dr["TONG_TIEN_HANG"]) > Common.Common.CheckNullNumber(dr["TONG_TIEN_HANG_NT"]) + 1)
                {
                    sbOutput.Append("<DVTTe>VND</DVTTe>");
                    sbOutput.Append("<TGia>1</TGia>");
                }
                else
                {
                    sbOutput.Append("<DVTTe>" + dr["MA_NT"].ToString() + "</DVTTe>");
                    sbOutput.Append("<TGia>" + Math.Round(Common.Common.CheckNullNumber(dr["TY_GIA"]), 2) + "</TGia>");
                }
                // Types "05", "06" and "11" get no HTTToan. The same three codes also select the
                // other NBan and NMua layouts below.
                if (ma_loai_hoa_don != "05" && ma_loai_hoa_don != "06"&& ma_loai_hoa_don != "11")
                {
                    sbOutput.Append("<HTTToan>" + Common.Common.ConvertXMLData(strHinhThucTT) + "</HTTToan>");
                }
                // MSTTCGP is a fixed literal and is not read from any row.
                sbOutput.Append("<MSTTCGP>0100000001</MSTTCGP>");

                // TrangThaiDieuChinh_ForCKTM stays 0 when the master query has no
                // TRANG_THAI_DIEU_CHINH_CK_THUONG_MAI column. Wherever either status equals
                // HOA_DON_DC_CHIET_KHAU, amounts are written as absolute values and any TChat
                // other than 4 becomes 3.
                int TrangThaiDieuChinh = Common.Common.CheckNullInt(dr["TRANG_THAI_DIEU_CHINH"]);
                int TrangThaiDieuChinh_ForCKTM = 0;
                if (dsMaster.Tables[0].Columns.Contains("TRANG_THAI_DIEU_CHINH_CK_THUONG_MAI"))
                    TrangThaiDieuChinh_ForCKTM = Common.Common.CheckNullInt(dr["TRANG_THAI_DIEU_CHINH_CK_THUONG_MAI"]);

                string strNote_Master_Info = "";
                // TTHDLQuan is written only for HOA_DON_THAY_THE and HOA_DON_DIEU_CHINH. A status
                // of HOA_DON_DC_CHIET_KHAU gets no TTHDLQuan block.
                if (TrangThaiDieuChinh == (int)HOA_DON_THAY_THE || TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH)
                {
                    // LHDCLQuan starts at 3 and becomes 1 only when the referenced row is found
                    // and its IS_TT68 equals 3. A row that is not found, or has another IS_TT68,
                    // leaves the value at 3.
                    int Is_TT68_DieuChinh = 3;
                    // The referenced row is looked up by DHOADONID_GOC when that id is positive.
                    // Otherwise it is looked up by MAU_SO_GOC, KY_HIEU_GOC and SO_HOA_DON_GOC
                    // under the same BEN_BAN_MA_DV. If that second lookup matches several rows,
                    // only the first one is tested.
                    if (Common.Common.CheckNullNumber(dr["DHOADONID_GOC"])>0)
                    {
                        strSQL = string.Format("SELECT IS_TT68 from DHOADON where DHOADONID ={0}",dr["DHOADONID_GOC"]);
                        DataTable dtHD_Goc = null;
                        if (isSuDungTran == 0)
                            dtHD_Goc = Ict.HDDT.DA.SqlHelper.ExecuteDataset(connection, CommandType.Text, strSQL).Tables[0];
                        else
                            dtHD_Goc = Ict.HDDT.DA.SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSQL).Tables[0];
                        if(dtHD_Goc.Rows.Count>0 && Common.Common.CheckNullInt(dtHD_Goc.Rows[0]["IS_TT68"]) == 3)
                            Is_TT68_DieuChinh = 1;
                    }
                    else
                    {
                        strSQL = string.Format("SELECT IS_TT68 from DHOADON where MAU_SO ='{0}' and KY_HIEU ='{1}' and SO_HOA_DON='{2}' and BEN_BAN_MA_DV ='{3}'"
                            , dr["MAU_SO_GOC"].ToString().Replace("'", "''"), dr["KY_HIEU_GOC"].ToString().Replace("'", "''"), dr["SO_HOA_DON_GOC"].ToString().Replace("'", "''"), dr["BEN_BAN_MA_DV"].ToString().Replace("'", "''"));
                        DataTable dtHD_Goc = null;
                        if (isSuDungTran == 0)
                            dtHD_Goc = Ict.HDDT.DA.SqlHelper.ExecuteDataset(connection, CommandType.Text, strSQL).Tables[0];
                        else
                            dtHD_Goc = Ict.HDDT.DA.SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, strSQL).Tables[0];
                        if (dtHD_Goc.Rows.Count > 0 && Common.Common.CheckNullInt(dtHD_Goc.Rows[0]["IS_TT68"]) == 3)
                            Is_TT68_DieuChinh = 1;
                    }
                    sbOutput.Append("<TTHDLQuan>");
                    // TCHDon is 1 for HOA_DON_THAY_THE and 2 for HOA_DON_DIEU_CHINH, the only two
                    // statuses that reach this point.
                    sbOutput.Append("<TCHDon>" + (TrangThaiDieuChinh == (int)HOA_DON_THAY_THE ? "1" : "2") + "</TCHDon>");
                    sbOutput.Append("<LHDCLQuan>" + Is_TT68_DieuChinh.ToString() + "</LHDCLQuan>");
                    sbOutput.Append("<KHMSHDCLQuan>" + dr["MAU_SO_GOC"].ToString() + "</KHMSHDCLQuan>");
                    sbOutput.Append("<KHHDCLQuan>" + dr["KY_HIEU_GOC"].ToString() + "</KHHDCLQuan>");
                    sbOutput.Append("<SHDCLQuan>" + dr["SO_HOA_DON_GOC"].ToString() + "</SHDCLQuan>");
                    // NLHDCLQuan is left out, not written empty, when NGAY_HOA_DON_GOC is missing.
                    if (dr["NGAY_HOA_DON_GOC"].ToString() != "")
                        sbOutput.Append("<NLHDCLQuan>" + Convert.ToDateTime(dr["NGAY_HOA_DON_GOC"]).ToString("yyyy-MM-dd") + "</NLHDCLQuan>");
                    sbOutput.Append("</TTHDLQuan>");
                }

                // This entry is always added, so TTChung always gets a TTKhac even when the URL
                // and extension parts are empty. The emptiness test below only matters for the
                // later sections that reuse strNote_Master_Info.
                strNote_Master_Info += "<TTin><TTruong>Mã TC</TTruong><KDLieu>string</KDLieu><DLieu>" + dr["MA_NHAN_HOA_DON"].ToString() + "</DLieu></TTin>";
                if (!string.IsNullOrEmpty(glbUrlWebTraCuu))
                {
                    // DCTC is written only when a URL came from the caller or from SYSPARA.
                    strNote_Master_Info += "<TTin><TTruong>DCTC</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.Common.ConvertXMLData(glbUrlWebTraCuu) + "</DLieu></TTin>";
                }
                strNote_Master_Info += "<TTin><TTruong>Trang thái DC</TTruong><KDLieu>string</KDLieu><DLieu>" + TrangThaiDieuChinh.ToString() + "</DLieu></TTin>";
                // CreateNoteExtension_TT68_HoaDon gets section number 1 here, 2 in NBan, 3 in
                // NMua, 4 in TToan and 5 in the closing TTKhac. Its returned TTin text goes inside
                // that section's TTKhac. The status is passed as text.
                strNote_Master_Info += CreateNoteExtension_TT68_HoaDon(1, ma_loai_hoa_don, TrangThaiDieuChinh.ToString(), dr, dtConfigTable, dsExtendMaster, false);
                if (!string.IsNullOrEmpty(strNote_Master_Info))
                    sbOutput.Append("<TTKhac>" + strNote_Master_Info + "</TTKhac>");

                // strNote_Master_Info is shared by all sections, so it is cleared after each
                // TTKhac. Without that, the next section would repeat these entries.
                strNote_Master_Info = "";

                sbOutput.Append("</TTChung>");
                sbOutput.Append("<NDHDon>");
                sbOutput.Append("<NBan>");
                sbOutput.Append("<Ten>" + Common.Common.ConvertXMLData(dr["BEN_BAN_TEN_DV"].ToString().Trim()) + "</Ten>");
                sbOutput.Append("<MST>" + dr["BEN_BAN_MA_DV"].ToString().Trim() + "</MST>");
                string strDiaChiBan = "";
                // Standard types write all six of these elements even when a value is empty. The
                // NMua elements below are written only when they are not empty.
                if (ma_loai_hoa_don != "05" && ma_loai_hoa_don != "06" && ma_loai_hoa_don != "11")
                {
                    sbOutput.Append("<DChi>" + Common.Common.ConvertXMLData(dr["BEN_BAN_DIA_CHI"].ToString().Trim()) + "</DChi>");
                    sbOutput.Append("<SDThoai>" + Common.Common.ConvertXMLData(dr["BEN_BAN_DIEN_THOAI"].ToString().Trim()) + "</SDThoai>");
                    sbOutput.Append("<DCTDTu>" + Common.Common.ConvertXMLData(dr["EMAIL"].ToString().Trim()) + "</DCTDTu>");

                    sbOutput.Append("<STKNHang>" + Common.Common.ConvertXMLData(dr["BEN_BAN_NGAN_HANG_TAI_KHOAN"].ToString().Trim()) + "</STKNHang>");
                    sbOutput.Append("<TNHang>" + Common.Common.ConvertXMLData(dr["BEN_BAN_NGAN_HANG_TEN"].ToString().Trim()) + "</TNHang>");
                    sbOutput.Append("<Fax>" + Common.Common.ConvertXMLData(dr["BEN_BAN_FAX"].ToString().Trim()) + "</Fax>");
                }
                // THONG TIN THEM TO CHUC BAN
                else
                {
                    // NOI TO CHUC BAN                    
                    if (ma_loai_hoa_don == "05")
                    {
                        // Type "05" writes LDDNBo, then DChi from MA_KHO_XUAT, HDSo, the optional
                        // HVTNXHang, TNVChuyen and PTVChuyen, in that order.
                        sbOutput.Append("<LDDNBo>" + Common.Common.ConvertXMLData(dr["LENH_DIEU_DONG_SO"].ToString().Trim()) + "</LDDNBo>");
                        sbOutput.Append("<DChi>" + Common.Common.ConvertXMLData(dr["MA_KHO_XUAT"].ToString().Trim()) + "</DChi>");
                        sbOutput.Append("<HDSo>" + Common.Common.ConvertXMLData(dr["SO_HOP_DONG_VAN_CHUYEN"].ToString().Trim()) + "</HDSo>");

                        if (dr["NGUOI_XUAT_HANG"].ToString().Trim() != "")
                            sbOutput.Append("<HVTNXHang>" + Common.Common.ConvertXMLData(dr["NGUOI_XUAT_HANG"].ToString().Trim()) + "</HVTNXHang>");

                        sbOutput.Append("<TNVChuyen>" + Common.Common.ConvertXMLData(dr["HO_TEN_NGUOI_VAN_CHUYEN"].ToString().Trim()) + "</TNVChuyen>");
                        sbOutput.Append("<PTVChuyen>" + Common.Common.ConvertXMLData(dr["MA_PHUONG_TIEN_VAN_CHUYEN"].ToString().Trim()) + "</PTVChuyen>");
                    }
                    else if (ma_loai_hoa_don == "11")
                    {
                        // Type "11" writes only DChi here. Its BEN_BAN_DIEN_THOAI, bank, fax and
                        // LENH_DIEU_DONG values go into the BanMR note below.
                        sbOutput.Append("<DChi>" + Common.Common.ConvertXMLData(dr["BEN_BAN_DIA_CHI"].ToString().Trim()) + "</DChi>");
                    }
                    else
                    {
                        // Only type "06" reaches this branch. Its order differs from "05": HDKTSo
                        // and the optional HDKTNgay come first, and HDSo comes after TNVChuyen.
                        sbOutput.Append("<HDKTSo>" + Common.Common.ConvertXMLData(dr["SO_HOP_DONG"].ToString().Trim()) + "</HDKTSo>");
                        if (dr["NGAY_HOP_DONG"].ToString() != "")
                            sbOutput.Append("<HDKTNgay>" + Convert.ToDateTime(dr["NGAY_HOP_DONG"]).ToString("yyyy-MM-dd") + "</HDKTNgay>");
                        sbOutput.Append("<DChi>" + Common.Common.ConvertXMLData(dr["MA_KHO_XUAT"].ToString()) + "</DChi>");
                        if (dr["NGUOI_XUAT_HANG"].ToString().Trim() != "")
                            sbOutput.Append("<HVTNXHang>" + Common.Common.ConvertXMLData(dr["NGUOI_XUAT_HANG"].ToString().Trim()) + "</HVTNXHang>");
                        sbOutput.Append("<TNVChuyen>" + Common.Common.ConvertXMLData(dr["HO_TEN_NGUOI_VAN_CHUYEN"].ToString().Trim()) + "</TNVChuyen>");
                        sbOutput.Append("<HDSo>" + Common.Common.ConvertXMLData(dr["SO_HOP_DONG_VAN_CHUYEN"].ToString().Trim()) + "</HDSo>");
                        sbOutput.Append("<PTVChuyen>" + Common.Common.ConvertXMLData(dr["MA_PHUONG_TIEN_VAN_CHUYEN"].ToString().Trim()) + "</PTVChuyen>");
                    }
                    // The ?? "" keeps strDiaChiBan non-null for the length test and the BanMR_DC entry.
                    strDiaChiBan = Common.Common.ConvertXMLData(dr["BEN_BAN_DIA_CHI"].ToString().Trim()) ?? "";
                    // For types "05", "06" and "11", the remaining BEN_BAN columns and the two
                    // LENH_DIEU_DONG columns are packed as small tagged fragments into one BanMR
                    // entry. Each fragment is added only when its value is not blank.
                    string stringNoteCheck = "";
                    if (dr["BEN_BAN_DIEN_THOAI"].ToString().Trim()!="")
                        stringNoteCheck += "<DT>" + Common.Common.ConvertXMLData(dr["BEN_BAN_DIEN_THOAI"].ToString().Trim()) + "</DT>";
                    if (dr["BEN_BAN_NGAN_HANG_TEN"].ToString().Trim()!="")
                        stringNoteCheck += "<NH>" + Common.Common.ConvertXMLData(dr["BEN_BAN_NGAN_HANG_TEN"].ToString().Trim()) + "</NH>";
                    if (dr["BEN_BAN_NGAN_HANG_TAI_KHOAN"].ToString().Trim()!="")
                        stringNoteCheck += "<TK>" + Common.Common.ConvertXMLData(dr["BEN_BAN_NGAN_HANG_TAI_KHOAN"].ToString().Trim()) + "</TK>";
                    if (dr["BEN_BAN_FAX"].ToString().Trim()!="")
                        stringNoteCheck += "<FX>" + Common.Common.ConvertXMLData(dr["BEN_BAN_FAX"].ToString().Trim()) + "</FX>";
                    if (dr["LENH_DIEU_DONG_CUA"].ToString().Trim()!="")
                        stringNoteCheck += "<LDD>" + Common.Common.ConvertXMLData(dr["LENH_DIEU_DONG_CUA"].ToString().Trim()) + "</LDD>";
                    if (dr["LENH_DIEU_DONG_VE_VIEC"].ToString().Trim()!="")
                        stringNoteCheck += "<VV>" + Common.Common.ConvertXMLData(dr["LENH_DIEU_DONG_VE_VIEC"].ToString().Trim()) + "</VV>";

                    // BEN_BAN_DIA_CHI plus the fragments is capped at 400 characters. Above that,
                    // BanMR keeps only the fragments and the address moves to a BanMR_DC entry in
                    // NMua's TTKhac. For example, a 150-character address with 260 characters of
                    // fragments totals 410 and sets IsOverload. With 240 characters of fragments
                    // the total is 390, and the address stays inline as a DC fragment at the front
                    // of BanMR.
                    if ((stringNoteCheck + strDiaChiBan).Length>400)
                    {
                        IsOverload = true;
                        strNote_Master_Info += "<TTin><TTruong>BanMR</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.Common.ConvertXMLData(stringNoteCheck) + "</DLieu></TTin>";
                    }
                    else
                    {
                        strNote_Master_Info += "<TTin><TTruong>BanMR</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.Common.ConvertXMLData("<DC>" + strDiaChiBan + "</DC>" + stringNoteCheck) + "</DLieu></TTin>";
                    }
                   
                }
                // The NBan extension notes come after BanMR, so BanMR stays the first entry for
                // types "05", "06" and "11".
                strNote_Master_Info += CreateNoteExtension_TT68_HoaDon(2, ma_loai_hoa_don, TrangThaiDieuChinh.ToString(), dr, dtConfigTable, dsExtendMaster, false);
                if (!string.IsNullOrEmpty(strNote_Master_Info))
                    sbOutput.Append("<TTKhac>" + strNote_Master_Info + "</TTKhac>");

                strNote_Master_Info = "";

                sbOutput.Append("</NBan>");
                sbOutput.Append("<NMua>");
                // For type "11" this value is replaced with BEN_MUA_HO_TEN below. For other types
                // it becomes Ten only when not empty, and MST follows the same rule.
                string strTenNguoiMua = Common.Common.ConvertXMLData(dr["BEN_MUA_TEN_DV"].ToString().Trim());
                if (ma_loai_hoa_don != "11")
                {
                    if (!string.IsNullOrEmpty(strTenNguoiMua.Trim()))
                        sbOutput.Append("<Ten>" + strTenNguoiMua.Trim() + "</Ten>");
                    if (!string.IsNullOrEmpty(dr["BEN_MUA_MA_DV"].ToString().Trim()))
                        sbOutput.Append("<MST>" + Common.Common.ConvertXMLData(dr["BEN_MUA_MA_DV"].ToString().Trim()) + "</MST>");
                }
                // Standard types add each of these elements only when its value is not blank. Line
                // feeds are removed before ConvertXMLData is applied.
                if (ma_loai_hoa_don != "05" && ma_loai_hoa_don != "06" && ma_loai_hoa_don != "11")
                {
                    if (!string.IsNullOrEmpty(dr["BEN_MUA_DIA_CHI"].ToString().Trim()))
                        sbOutput.Append("<DChi>" + Common.Common.ConvertXMLData(dr["BEN_MUA_DIA_CHI"].ToString().Trim().Replace("\n", "")) + "</DChi>");
                    if (!string.IsNullOrEmpty(dr["BEN_MUA_MA"].ToString().Trim()))
                        sbOutput.Append("<MKHang>" + Common.Common.ConvertXMLData(dr["BEN_MUA_MA"].ToString().Trim().Replace("\n", "")) + "</MKHang>");
                    if (!string.IsNullOrEmpty(dr["BEN_MUA_DIEN_THOAI"].ToString().Trim()))
                        sbOutput.Append("<SDThoai>" + Common.Common.ConvertXMLData(dr["BEN_MUA_DIEN_THOAI"].ToString().Trim().Replace("\n", "")) + "</SDThoai>");

                    if (!string.IsNullOrEmpty(dr["BEN_MUA_HO_TEN"].ToString().Trim()))
                        sbOutput.Append("<HVTNMHang>" + Common.Common.ConvertXMLData(dr["BEN_MUA_HO_TEN"].ToString().Trim().Replace("\n", "")) + "</HVTNMHang>");
                    if (!string.IsNullOrEmpty(dr["BEN_MUA_NGAN_HANG_TAI_KHOAN"].ToString().Trim()))
                        sbOutput.Append("<STKNHang>" + Common.Common.ConvertXMLData(dr["BEN_MUA_NGAN_HANG_TAI_KHOAN"].ToString().Trim().Replace("\n", "")) + "</STKNHang>");
                    if (!string.IsNullOrEmpty(dr["BEN_MUA_NGAN_HANG_TEN"].ToString().Trim()))
                        sbOutput.Append("<TNHang>" + Common.Common.ConvertXMLData(dr["BEN_MUA_NGAN_HANG_TEN"].ToString().Trim().Replace("\n", "")) + "</TNHang>");
                }

                //NOI TO CHUC
                else
                {
                    if (ma_loai_hoa_don == "05")
                    {
                        // Type "05" writes DChi before the optional HVTNNHang. Type "06" below
                        // writes them in the opposite order.
                        sbOutput.Append("<DChi>" + Common.Common.ConvertXMLData(dr["MA_KHO_NHAP"].ToString().Trim()) + "</DChi>");
                        if (dr["NGUOI_NHAP_HANG"].ToString().Trim() != "") 
                            sbOutput.Append("<HVTNNHang>" + Common.Common.ConvertXMLData(dr["NGUOI_NHAP_HANG"].ToString().Trim()) + "</HVTNNHang>");
                    }

                    //BIÊN LAI/ PHIẾU
                    else if (ma_loai_hoa_don == "11")
                    {
                        // Type "11" takes Ten from BEN_MUA_HO_TEN. It always writes SHChieu,
                        // writes NCHChieu and NHHHChieu as empty elements when their dates are
                        // missing, and writes QTich.
                        strTenNguoiMua = Common.Common.ConvertXMLData(dr["BEN_MUA_HO_TEN"].ToString().Trim());
                        if (!string.IsNullOrEmpty(strTenNguoiMua.Trim()))
                            sbOutput.Append("<Ten>" + strTenNguoiMua.Trim() + "</Ten>");
                        sbOutput.Append("<SHChieu>" + dr["BEN_MUA_SO_HO_CHIEU"].ToString().Trim() + "</SHChieu>");
                        if (dr["BEN_MUA_NGAY_CAP_HO_CHIEU"].ToString() != "")
                            sbOutput.Append("<NCHChieu>" + Convert.ToDateTime(dr["BEN_MUA_NGAY_CAP_HO_CHIEU"]).ToString("yyyy-MM-dd") + "</NCHChieu>");
                        else
                            sbOutput.Append("<NCHChieu></NCHChieu>");
                        if (dr["BEN_MUA_NGAY_HET_HAN_HO_CHIEU"].ToString() != "")
                            sbOutput.Append("<NHHHChieu>" + Convert.ToDateTime(dr["BEN_MUA_NGAY_HET_HAN_HO_CHIEU"]).ToString("yyyy-MM-dd") + "</NHHHChieu>");
                        else
                            sbOutput.Append("<NHHHChieu></NHHHChieu>");
                        sbOutput.Append("<QTich>" + Common.Common.ConvertXMLData(dr["BEN_MUA_TEN_QUOC_TICH"].ToString().Trim()) + "</QTich>");
                    }

                    //Phieu Nhap kho
                    else
                    {
                        if (dr["NGUOI_NHAP_HANG"].ToString().Trim() != "")
                            sbOutput.Append("<HVTNNHang>" + Common.Common.ConvertXMLData(dr["NGUOI_NHAP_HANG"].ToString().Trim()) + "</HVTNNHang>");
                        sbOutput.Append("<DChi>" + Common.Common.ConvertXMLData(dr["MA_KHO_NHAP"].ToString().Trim()) + "</DChi>");
                    }
                }

                // Plain assignment works here because the NBan section cleared
                // strNote_Master_Info.
                strNote_Master_Info = CreateNoteExtension_TT68_HoaDon(3, ma_loai_hoa_don, TrangThaiDieuChinh.ToString(), dr, dtConfigTable, dsExtendMaster, false);
                // BanMR_DC holds the address that NBan left out of BanMR. Only the "05", "06" and
                // "11" path can set IsOverload, which is also the only path that fills
                // strDiaChiBan.
                if (IsOverload)
                    strNote_Master_Info += "<TTin><TTruong>BanMR_DC</TTruong><KDLieu>string</KDLieu><DLieu>" + strDiaChiBan + "</DLieu></TTin>";

                // MST Khac is added only when BEN_MUA_MA_DV is exactly empty and BEN_MUA_MST_KHAC
                // is not blank.
                if (dr["BEN_MUA_MA_DV"].ToString() == "" && dr["BEN_MUA_MST_KHAC"].ToString().Trim() != "")
                    strNote_Master_Info += "<TTin><TTruong>MST Khac</TTruong><KDLieu>string</KDLieu><DLieu>" + Common.Common.ConvertXMLData(dr["BEN_MUA_MST_KHAC"].ToString().Trim()) + "</DLieu></TTin>";


                if (!string.IsNullOrEmpty(strNote_Master_Info))
                    sbOutput.Append("<TTKhac>" + strNote_Master_Info + "</TTKhac>");

                strNote_Master_Info = "";

                sbOutput.Append("</NMua>");

                // IsCoHang becomes true when the summary line is written, when a default line with
                // TChat other than 4 is written, or when InvoiceGoodsCustomize_TT123 sets it.
                // TToan uses it to decide whether an HOA_DON_DIEU_CHINH record gets THTTLTSuat.
                bool IsCoHang = false;

                bool IsAddTrangThaiDC = false;

                // THONG TIN HANG HOA
                if (IsBangKe & IsShowHangChung)
                {
                    // Summary mode writes one goods line in place of all item rows.
                    IsCoHang = true;
                    string stringTenHangChung = "";
                    if (dsHangChung.Tables[0].Rows.Count > 0)
                        stringTenHangChung = dsHangChung.Tables[0].Rows[0]["TEN_HANG"].ToString();

                    sbOutput.Append("<DSHHDVu>");
                    sbOutput.Append("<HHDVu>");
                    sbOutput.Append("<TChat>1</TChat>");
                    sbOutput.Append("<STT>1</STT>");
                    sbOutput.Append("<THHDVu>" + Common.Common.ConvertXMLData(stringTenHangChung) + "</THHDVu>");
                    // ThTien is the absolute value of TONG_TIEN_HANG minus TONG_CHIET_KHAU,
                    // rounded to 6 places. For example, 1,000,000 minus 50,000 gives 950000, and a
                    // negative difference is also written as positive.
                    sbOutput.Append("<ThTien>" + Math.Abs(Math.Round(Common.Common.CheckNullNumber(dr["TONG_TIEN_HANG"]) - Common.Common.CheckNullNumber(dr["TONG_CHIET_KHAU"]), 6)) + "</ThTien>");
                    if (ma_loai_hoa_don == "01" || ma_loai_hoa_don == "03" || ma_loai_hoa_don == "11")
                    {
                        // TSuat is added only when every item row has the same VAT. ToTable(true,
                        // "VAT") returns the distinct values, so two rates, or no rows at all,
                        // leave the line without TSuat. A single VAT of 10 gives "10%", -1 gives
                        // KCT, -2 gives KKKNT and any other negative value gives KHAC.
                        DataTable tableVAT = dsItem.Tables[0].DefaultView.ToTable(true, "VAT");
                        if (tableVAT.Rows.Count == 1)
                        {
                            int vat = Common.Common.CheckNullInt(tableVAT.Rows[0]["VAT"]);

                            string VAT_CAL = "KHAC";
                            if (vat >= 0)
                                VAT_CAL = vat + "%";
                            else if (vat == -1)
                                VAT_CAL = "KCT";
                            else if (vat == -2)
                                VAT_CAL = "KKKNT";
                            sbOutput.Append("<TSuat>" + VAT_CAL + "</TSuat>");
                        }
                    }
                    sbOutput.Append("</HHDVu>");
                    sbOutput.Append("</DSHHDVu>");
                }
                else
                {
                    string stringErrorItems = "";
                    // A non-empty tag from InvoiceGoodsCustomize_TT123 replaces the default goods
                    // list entirely.
                    string stringTag = InvoiceGoodsCustomize_TT123(dHoadonId, dsMaster, dsItem, ref IsCoHang, ref stringErrorItems, connection, sTransaction, isSuDungTran, IsBangKe);
                    if (!string.IsNullOrEmpty(stringTag))
                    {
                        sbOutput.Append(stringTag);
                    }
                    else
                    {
                        // A record with no goods rows gets no DSHHDVu element at all.
                        if (dsItem.Tables[0].Rows.Count > 0)
                        {

                            sbOutput.Append("<DSHHDVu>");
                            foreach (DataRow drItem in dsItem.Tables[0].Rows)
                            {
                                sbOutput.Append("<HHDVu>");
                                // iSignOnItem is 1 unless the status is HOA_DON_DIEU_CHINH and
                                // IS_DIEU_CHINH is nonzero, in which case it takes that value. It
                                // multiplies the line fields whose DC_ flag allows it.
                                int iSignOnItem = 1;
                                if (TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH && Common.Common.CheckNullInt(drItem["IS_DIEU_CHINH"]) != 0)
                                    iSignOnItem = Common.Common.CheckNullInt(drItem["IS_DIEU_CHINH"]);

                                // Later rules override earlier ones. TChat starts at 1.
                                // IS_KHUYEN_MAI "1" makes it 2. IS_DIEU_CHINH "-1" outside
                                // HOA_DON_DIEU_CHINH makes it 3. A positive TINH_CHAT then
                                // replaces it. Finally, an HOA_DON_DC_CHIET_KHAU status turns
                                // every value except 4 into 3. So TINH_CHAT 2 is written as 3
                                // there, while TINH_CHAT 4 stays 4.
                                string strTChat_Item = "1";

                                if (drItem["IS_KHUYEN_MAI"].ToString() == "1")
                                    strTChat_Item = "2";

                                if (drItem["IS_DIEU_CHINH"].ToString() == "-1" && TrangThaiDieuChinh != (int)HOA_DON_DIEU_CHINH)
                                    strTChat_Item = "3";

                                if (dsItem.Tables[0].Columns.Contains("TINH_CHAT") && Common.Common.CheckNullInt(drItem["TINH_CHAT"]) > 0)
                                    strTChat_Item = drItem["TINH_CHAT"].ToString();

                                if ((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU) && strTChat_Item != "4")
                                    strTChat_Item = "3";
                                // TChat 4 lines get no ThTien, TSuat, TCDChinh or tax entry, and
                                // do not set IsCoHang.
                                if (strTChat_Item != "4")
                                    IsCoHang = true;
                                sbOutput.Append("<TChat>" + strTChat_Item + "</TChat>");
                                // STT, MHHDVu and DVTinh are left out when empty. DVTinh uses the
                                // joined SDVT name, not MA_DVT.
                                if (drItem["STT"].ToString() != "")
                                    sbOutput.Append("<STT>" + drItem["STT"].ToString() + "</STT>");
                                if (!string.IsNullOrEmpty(drItem["MA_HANG"].ToString().Trim()))
                                    sbOutput.Append("<MHHDVu>" + Common.Common.ConvertXMLData(drItem["MA_HANG"].ToString().Trim()) + "</MHHDVu>");
                                sbOutput.Append("<THHDVu>" + Common.Common.ConvertXMLData(drItem["TEN_HANG"].ToString().Trim()) + "</THHDVu>");
                                string strDVTinh = drItem["TEN_DVT2"].ToString().Trim();
                                if (!string.IsNullOrEmpty(strDVTinh))
                                    sbOutput.Append("<DVTinh>" + Common.Common.ConvertXMLData(strDVTinh) + "</DVTinh>");
                                // SLuong is the absolute SO_LUONG rounded to 6 places. iSignOnItem
                                // is applied only when SLOAI_DIEU_CHINHID is null or DC_SO_LUONG
                                // is 1. With IS_DIEU_CHINH -1 and SO_LUONG 3, DC_SO_LUONG 1 gives
                                // -3 and DC_SO_LUONG 0 gives 3. A null SO_LUONG leaves out SLuong.
                                if (drItem["SO_LUONG"] != DBNull.Value)
                                {
                                    if ((drItem["SLOAI_DIEU_CHINHID"] == DBNull.Value || Common.Common.CheckNullNumber(drItem["DC_SO_LUONG"]) == 1))
                                        sbOutput.Append("<SLuong>" + (Math.Round(Math.Abs(Common.Common.CheckNullNumber(drItem["SO_LUONG"])), 6) * iSignOnItem) + "</SLuong>");
                                    else
                                        sbOutput.Append("<SLuong>" + Math.Round(Math.Abs(Common.Common.CheckNullNumber(drItem["SO_LUONG"])), 6) + "</SLuong>");
                                }
                                // DGia follows the same rule using DC_DON_GIA. The absolute
                                // DON_GIA is converted to decimal before rounding.
                                if (drItem["DON_GIA"] != DBNull.Value)
                                {
                                    if ((drItem["SLOAI_DIEU_CHINHID"] == DBNull.Value || Common.Common.CheckNullNumber(drItem["DC_DON_GIA"]) == 1))
                                        sbOutput.Append("<DGia>" + (Math.Round(Convert.ToDecimal(Math.Abs(Common.Common.CheckNullNumber(drItem["DON_GIA"]))), 6) * iSignOnItem) + "</DGia>");
                                    else
                                        sbOutput.Append("<DGia>" + Math.Round(Convert.ToDecimal(Math.Abs(Common.Common.CheckNullNumber(drItem["DON_GIA"]))), 6) + "</DGia>");
                                }
                                double dCHIET_KHAU_TIEN = 0;
                                if (ma_loai_hoa_don != "05" && ma_loai_hoa_don != "06")
                                {
                                    // TLCKhau and STCKhau are written for all types except "05"
                                    // and "06", and only when CHIET_KHAU_TIEN is positive.
                                    if (Common.Common.CheckNullNumber(drItem["CHIET_KHAU_TIEN"]) > 0)
                                    {
                                        if (Common.Common.CheckNullNumber(drItem["DON_GIA"]) * Common.Common.CheckNullNumber(drItem["SO_LUONG"]) - Common.Common.CheckNullNumber(drItem["CHIET_KHAU_TIEN"]) / 3 > Common.Common.CheckNullNumber(drItem["THANH_TIEN"]))
                                            dCHIET_KHAU_TIEN = Common.Common.CheckNullNumber(drItem["CHIET_KHAU_TIEN"]);
                                        else
                                            IsAddTrangThaiDC = true;
                                        // TLCKhau is rounded to 4 places and STCKhau to 6. Both
                                        // get iSignOnItem under the DC_CHIET_KHAU rule. Unlike
                                        // SLuong and DGia, neither takes an absolute value first,
                                        // so a stored sign is kept.
                                        if ((drItem["SLOAI_DIEU_CHINHID"] == DBNull.Value || Common.Common.CheckNullNumber(drItem["DC_CHIET_KHAU"]) == 1))
                                        {
                                            sbOutput.Append("<TLCKhau>" + (Math.Round(Common.Common.CheckNullNumber(drItem["CHIET_KHAU_PHAN_TRAM"]), 4) * iSignOnItem) + "</TLCKhau>");
                                            sbOutput.Append("<STCKhau>" + (Math.Round(Common.Common.CheckNullNumber(drItem["CHIET_KHAU_TIEN"]), 6) * iSignOnItem) + "</STCKhau>");
                                        }
                                        else
                                        {
                                            sbOutput.Append("<TLCKhau>" + Math.Round(Common.Common.CheckNullNumber(drItem["CHIET_KHAU_PHAN_TRAM"]), 4) + "</TLCKhau>");
                                            sbOutput.Append("<STCKhau>" + Math.Round(Common.Common.CheckNullNumber(drItem["CHIET_KHAU_TIEN"]), 6) + "</STCKhau>");
                                        }
                                       
                                    }
                                }
                                // TChat 4 lines get no ThTien and no TSuat.
                                if (strTChat_Item != "4")
                                {
                                    // ThTien applies iSignOnItem under the DC_THANH_TIEN rule,
                                    // again to the absolute THANH_TIEN.
                                    if ((drItem["SLOAI_DIEU_CHINHID"] == DBNull.Value || Common.Common.CheckNullNumber(drItem["DC_THANH_TIEN"]) == 1))
                                        sbOutput.Append("<ThTien>" + (Math.Round(Math.Abs(Common.Common.CheckNullNumber(drItem["THANH_TIEN"])) * iSignOnItem, 6)) + "</ThTien>");
                                    else
                                        sbOutput.Append("<ThTien>" + Math.Round(Math.Abs(Common.Common.CheckNullNumber(drItem["THANH_TIEN"])), 6) + "</ThTien>");

                                    if ((ma_loai_hoa_don == "01" || ma_loai_hoa_don == "03" || ma_loai_hoa_don == "11"))
                                    {
                                        // TSuat is written only for types "01", "03" and "11". A
                                        // VAT of 0 or more gives VAT followed by "%", unless
                                        // IS_GIAM_TRU_30 or the STHUE check changes it. -1 gives
                                        // KCT, -2 gives KKKNT and any other negative value gives
                                        // KHAC.
                                        string VAT_CAL = "KHAC";
                                        decimal decVat = Common.Common.CheckNullNumberD(drItem["VAT"]);
                                        int igt30 = Common.Common.CheckNullInt(drItem["IS_GIAM_TRU_30"]);
                                        if (decVat >= 0)
                                        {
                                            VAT_CAL = decVat + "%";
                                            if (igt30 > 0)
                                            {
                                                // A positive IS_GIAM_TRU_30 lowers the rate by that
                                                // percentage: (100 - igt30) * VAT / 100. VAT 10 with
                                                // igt30 20 gives 8, written "8%". VAT 5 with igt30
                                                // 30 gives 3.5, which goes to the KHAC form.
                                                decimal dvat30 = (((100 - igt30) * decVat) / 100);
                                                if (dvat30 == 8)
                                                    VAT_CAL = Common.Common.CheckNullInt(dvat30) + "%";
                                                else
                                                {
                                                    // In the KHAC form, a "0" is put before the integer
                                                    // part and the fraction is padded to at least two
                                                    // digits. So 3.5 becomes "KHAC:03.50%". A value with
                                                    // no decimal point, such as 7, becomes
                                                    // "KHAC:07.00%".
                                                    int vt = dvat30.ToString().IndexOf(".");
                                                    string strPhanNguyen = "";
                                                    string strPhanThapPhan = "";
                                                    if (vt >= 0)
                                                    {
                                                        strPhanNguyen = "0" + dvat30.ToString().Substring(0, vt);
                                                        strPhanThapPhan = dvat30.ToString().Substring(vt + 1, dvat30.ToString().Length - vt - 1);
                                                        strPhanThapPhan += strPhanThapPhan.Length <= 1 ? "0" : "";
                                                    }
                                                    else
                                                    {
                                                        strPhanNguyen = "0" + dvat30.ToString();
                                                        strPhanThapPhan = "00";
                                                    }
                                                    VAT_CAL = "KHAC:" + strPhanNguyen + "." + strPhanThapPhan + "%";

                                                }
                                            }
                                            else
                                            if (dtThue.Rows.Count > 0)
                                            {
                                                // When IS_GIAM_TRU_30 is not positive, VAT followed
                                                // by "%" is kept if STHUE has a row with that VAT
                                                // and IS_XML 1, or if STHUE is empty. A VAT of 8
                                                // with no such row becomes "KHAC:08.00%".
                                                DataRow[] drsReal = dtThue.Select("VAT=" + decVat + " AND IS_XML=1");
                                                if (drsReal.Length == 0)
                                                {

                                                    int vt = decVat.ToString().IndexOf(".");
                                                    string strPhanNguyen = "";
                                                    string strPhanThapPhan = "";
                                                    if (vt >= 0)
                                                    {
                                                        strPhanNguyen = "0" + decVat.ToString().Substring(0, vt);
                                                        strPhanThapPhan = decVat.ToString().Substring(vt + 1, decVat.ToString().Length - vt - 1);
                                                        strPhanThapPhan += strPhanThapPhan.Length <= 1 ? "0" : "";
                                                    }
                                                    else
                                                    {
                                                        strPhanNguyen = "0" + decVat.ToString();
                                                        strPhanThapPhan = "00";
                                                    }
                                                    VAT_CAL = "KHAC" + ":" + strPhanNguyen + "." + strPhanThapPhan + "%";
                                                }
                                            }
                                        }
                                        else
                                        if (decVat == -1)
                                            VAT_CAL = "KCT";
                                        else
                                        if (decVat == -2)
                                            VAT_CAL = "KKKNT";

                                        sbOutput.Append("<TSuat>" + VAT_CAL + "</TSuat>");
                                    }
                                }
                                string stringTTin = "";
                                // Under an HOA_DON_DC_CHIET_KHAU status in either status value,
                                // every line counts as IS_DIEU_CHINH -1 here, whatever the row
                                // holds.
                                int IsDieuChinh = Common.Common.CheckNullInt(drItem["IS_DIEU_CHINH"]);
                                if (TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU)
                                    IsDieuChinh = -1;
                                // TCDChinh is written only when TrangThaiDieuChinh itself is
                                // HOA_DON_DIEU_CHINH or HOA_DON_DC_CHIET_KHAU;
                                // TrangThaiDieuChinh_ForCKTM alone is not enough. -1 gives 2 and 1
                                // gives 1. Other nonzero values write nothing.
                                if (IsDieuChinh != 0 && (TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH || TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU) && strTChat_Item != "4")
                                {
                                    if (IsDieuChinh == -1)
                                        stringTTin = "<TTin><TTruong>TCDChinh</TTruong><KDLieu>numeric</KDLieu><DLieu>2</DLieu></TTin>";
                                    else if (IsDieuChinh == 1)
                                        stringTTin = "<TTin><TTruong>TCDChinh</TTruong><KDLieu>numeric</KDLieu><DLieu>1</DLieu></TTin>";
                                }

                                if ((ma_loai_hoa_don == "01" || ma_loai_hoa_don == "03" || ma_loai_hoa_don == "11") && strTChat_Item != "4")
                                {
                                    // The Tiền thuế entry uses VAT_TIEN with the same sign rule,
                                    // here controlled by DC_TIEN_THUE.
                                    if ((drItem["SLOAI_DIEU_CHINHID"] == DBNull.Value || Common.Common.CheckNullNumber(drItem["DC_TIEN_THUE"]) == 1))
                                        stringTTin += "<TTin><TTruong>Tiền thuế</TTruong><KDLieu>numeric</KDLieu><DLieu>" + (Math.Round(Math.Abs(Common.Common.CheckNullNumber(drItem["VAT_TIEN"]))*iSignOnItem, 6)) + "</DLieu></TTin>";
                                    else
                                        stringTTin += "<TTin><TTruong>Tiền thuế</TTruong><KDLieu>numeric</KDLieu><DLieu>" + (Math.Round(Math.Abs(Common.Common.CheckNullNumber(drItem["VAT_TIEN"])), 6)) + "</DLieu></TTin>";
                                }

                                // Line extensions use dtConfigTable_32KhuyenNghi and the line's
                                // sign. TTKhac is added only when at least one entry exists.
                                stringTTin += CreateNoteExtension_TT68_HoaDon(1, ma_loai_hoa_don, TrangThaiDieuChinh.ToString(), drItem, dtConfigTable_32KhuyenNghi, dsExtendItem, true,iSignOnItem);

                                if (!string.IsNullOrEmpty(stringTTin))
                                    sbOutput.Append("<TTKhac>" + stringTTin + "</TTKhac>");

                                sbOutput.Append("</HHDVu>");
                            }
                            sbOutput.Append("</DSHHDVu>");
                        }
                    }
                }

                // TToan is written for every type except "05" and "06".
                if (ma_loai_hoa_don != "05" && ma_loai_hoa_don != "06")
                {
                    // iSignOn multiplies every TToan amount. It becomes -1 only when the SYSPARA
                    // flag is 0 and one of two cases holds. The first is an HOA_DON_DC_CHIET_KHAU
                    // status while TrangThaiDieuChinh is not HOA_DON_DIEU_CHINH. The second is
                    // TrangThaiDieuChinh_ForCKTM under HOA_DON_DIEU_CHINH with a positive
                    // TONG_TIEN_HANG or TONG_THANH_TOAN. Both cases also take absolute values, so
                    // totals become -|x|. A stored 110,000 or -110,000 is written as -110000 with
                    // the flag at 0.
                    int iSignOn = 1;
                    if (DieuChinhChietKhauTheoTienDuong==0)
                    {
                        if ((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU) && TrangThaiDieuChinh != (int)HOA_DON_DIEU_CHINH)
                            iSignOn = -1;
                        else
                        if (TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU && TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH && (Common.Common.CheckNullNumber(dr["TONG_TIEN_HANG"]) > 0 ||
                            Common.Common.CheckNullNumber(dr["TONG_THANH_TOAN"]) > 0))
                        {
                            iSignOn = -1;
                        }
                    }

                    sbOutput.Append("<TToan>");


                    if (ma_loai_hoa_don == "01" || ma_loai_hoa_don == "03" || ma_loai_hoa_don == "11")
                    {
                        //  BEGIN THONG TIN TONG TIEN
                        if (TrangThaiDieuChinh != (int)HOA_DON_DIEU_CHINH || (TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH && (dsItem.Tables[0].Rows.Count > 0 && IsCoHang)))
                        {
                            // THTTLTSuat is left out for an HOA_DON_DIEU_CHINH record that has no
                            // goods rows or has IsCoHang false. Every other status gets it, even
                            // when no group inside it is written.
                            sbOutput.Append("<THTTLTSuat>");

                            // Groups are appended in a fixed order: KKKNT, KCT, 0%, then the 5%
                            // and 10% groups, then the extension groups or the lowered-rate
                            // groups. Each VAT group is written only when at least one item row
                            // has that VAT.
                            DataRow[] drVat = dsItem.Tables[0].Select("VAT=-2");
                            if (drVat.Length > 0)
                            {
                                decimal dVatTmp = 0;
                                for (int i = 0; i < drVat.Length; i++)
                                {
                                    int iSignOnItem = 1;
                                    if (TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH && Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) != 0)
                                        iSignOnItem = Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]);
                                    if (Common.Common.CheckNullInt(drVat[i]["TINH_CHAT"]) == 3)
                                        iSignOnItem = -1;
                                    // Each row is signed by IS_DIEU_CHINH under
                                    // HOA_DON_DIEU_CHINH, and TINH_CHAT 3 forces -1 last. For
                                    // example, THANH_TIEN values of 100 and 40, with the second
                                    // row at TINH_CHAT 3, sum to 60.
                                    dVatTmp += Common.Common.CheckNullNumberD(drVat[i]["THANH_TIEN"])*iSignOnItem;


                                }
                                sbOutput.Append("<LTSuat><TSuat>KKKNT</TSuat>");
                                // Under an HOA_DON_DC_CHIET_KHAU status the sum is made absolute
                                // before iSignOn is applied; otherwise its sign is kept. TThue is
                                // always 0 for this group.
                                sbOutput.Append("<ThTien>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dVatTmp) : dVatTmp) * iSignOn, 6)) + "</ThTien>");
                                sbOutput.Append("<TThue>0</TThue>");
                                sbOutput.Append("</LTSuat>");
                            }

                            drVat = dsItem.Tables[0].Select("VAT=-1");
                            if (drVat.Length > 0)
                            {
                                decimal dVatTmp = 0;
                                for (int i = 0; i < drVat.Length; i++)
                                {
                                    int iSignOnItem = 1;
                                    if (TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH && Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) != 0)
                                        iSignOnItem = Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]);
                                    if (Common.Common.CheckNullInt(drVat[i]["TINH_CHAT"]) == 3)
                                        iSignOnItem = -1;
                                    dVatTmp += Common.Common.CheckNullNumberD(drVat[i]["THANH_TIEN"]) * iSignOnItem;
                                }
                                sbOutput.Append("<LTSuat><TSuat>KCT</TSuat>");
                                sbOutput.Append("<ThTien>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dVatTmp) : dVatTmp) * iSignOn, 6)) + "</ThTien>");
                                sbOutput.Append("<TThue>0</TThue>");
                                sbOutput.Append("</LTSuat>");
                            }
                            drVat = dsItem.Tables[0].Select("VAT=0");
                            if (drVat.Length > 0)
                            {
                                decimal dVatTmp = 0;
                                // The 0% amount is TONG_TIEN_HANG0 when that is nonzero. The 0%
                                // rows are summed only when it is zero.
                                if (Common.Common.CheckNullNumberD(dr["TONG_TIEN_HANG0"]) != 0)
                                {
                                    dVatTmp = Common.Common.CheckNullNumberD(dr["TONG_TIEN_HANG0"]);
                                }
                                else for (int i = 0; i < drVat.Length; i++)
                                    {
                                        int iSignOnItem = 1;
                                        if (TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH && Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) != 0)
                                            iSignOnItem = Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]);
                                        if (Common.Common.CheckNullInt(drVat[i]["TINH_CHAT"]) == 3)
                                            iSignOnItem = -1;
                                        dVatTmp += Common.Common.CheckNullNumberD(drVat[i]["THANH_TIEN"]) * iSignOnItem;


                                    }
                                sbOutput.Append("<LTSuat><TSuat>0%</TSuat>");
                                sbOutput.Append("<ThTien>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dVatTmp) : dVatTmp) * iSignOn, 6)) + "</ThTien>");
                                sbOutput.Append("<TThue>0</TThue>");
                                sbOutput.Append("</LTSuat>");
                            }

                            // The presence of any row with positive IS_GIAM_TRU_30 picks the
                            // branch. With none, the code writes master-first 5% and 10% groups
                            // plus the DHOADON_VAT_EXTENSION groups. With any, it writes per-row
                            // sums plus the lowered-rate groups.
                            DataRow[] drVat30 = dsItem.Tables[0].Select("IS_GIAM_TRU_30>0");
                            if (drVat30.Length ==0)
                            {
                                drVat = dsItem.Tables[0].Select("VAT=5");
                                if (drVat.Length > 0)
                                {
                                    decimal dVatTmp = 0;
                                    decimal dThanh_Tien = 0;

                                    // The master totals are preferred. When one of them is 0, only
                                    // that one is rebuilt from the rows, starting at 0, and the
                                    // other master value is kept. For example, TONG_TIEN_HANG5
                                    // 200,000 with TONG_VAT5 0 and two plain rows with VAT_TIEN
                                    // 6,000 and 4,000 gives ThTien 200000 and TThue 10000.
                                    decimal dTienHang5 = Common.Common.CheckNullNumberD(dr["TONG_TIEN_HANG5"]);
                                    decimal dTienVAT5 = Common.Common.CheckNullNumberD(dr["TONG_VAT5"]);
                                    if (dTienHang5 == 0 || dTienVAT5 == 0)
                                    {
                                        bool IsTongTienHang = (dTienHang5 == 0);
                                        bool IsTongTienVat = (dTienVAT5 == 0);
                                        for (int i = 0; i < drVat.Length; i++)
                                        {
                                            int iSignOnItem = 1;
                                            // In this group an IS_DIEU_CHINH of 1 or -1 signs the
                                            // row under any status. Under HOA_DON_DIEU_CHINH any
                                            // nonzero value does. TINH_CHAT 3 forces -1 last.
                                            if (Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) != 0 && (Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) == 1 || Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) == -1))
                                                iSignOnItem = Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]);

                                            if (TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH && Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) != 0)
                                                iSignOnItem = Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]);
                                            if (Common.Common.CheckNullInt(drVat[i]["TINH_CHAT"]) == 3)
                                                iSignOnItem = -1;

                                            if (IsTongTienVat)
                                                dTienVAT5 += Common.Common.CheckNullNumberD(drVat[i]["VAT_TIEN"]) * iSignOnItem;
                                            if (IsTongTienHang)
                                                dTienHang5 += Common.Common.CheckNullNumberD(drVat[i]["THANH_TIEN"]) * iSignOnItem;
                                        }
                                    }
                                    dVatTmp = dTienVAT5;
                                    dThanh_Tien = dTienHang5 ;
                                    sbOutput.Append("<LTSuat><TSuat>5%</TSuat>");
                                    sbOutput.Append("<ThTien>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThanh_Tien) : dThanh_Tien) * iSignOn, 6)) + "</ThTien>");
                                    sbOutput.Append("<TThue>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dVatTmp) : dVatTmp) * iSignOn, 6)) + "</TThue>");
                                    sbOutput.Append("</LTSuat>");
                                }
                                drVat = dsItem.Tables[0].Select("VAT=10");
                                if (drVat.Length > 0)
                                {
                                    decimal dVatTmp = 0;
                                    decimal dThanh_Tien = 0;

                                    decimal dTienHang10 = Common.Common.CheckNullNumberD(dr["TONG_TIEN_HANG10"]);
                                    // The 10% group takes TONG_TIEN_HANG10 and TONG_VAT as its
                                    // master totals, with the same per-part fallback as the 5%
                                    // group.
                                    decimal dTienVAT10 = Common.Common.CheckNullNumberD(dr["TONG_VAT"]);
                                    if (dTienHang10 == 0 || dTienVAT10 == 0)
                                    {
                                        bool IsTongTienHang = (dTienHang10 == 0);
                                        bool IsTongTienVat = (dTienVAT10 == 0);
                                        for (int i = 0; i < drVat.Length; i++)
                                        {
                                            int iSignOnItem = 1;
                                            if (Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) != 0 && (Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) == 1 || Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) == -1))
                                                iSignOnItem = Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]);
                                            if (TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH && Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) != 0)
                                                iSignOnItem = Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]);
                                            if (Common.Common.CheckNullInt(drVat[i]["TINH_CHAT"]) == 3)
                                                iSignOnItem = -1;

                                            if (IsTongTienVat)
                                                dTienVAT10 += Common.Common.CheckNullNumberD(drVat[i]["VAT_TIEN"]) * iSignOnItem;
                                            if (IsTongTienHang)
                                                dTienHang10 += Common.Common.CheckNullNumberD(drVat[i]["THANH_TIEN"]) * iSignOnItem;
                                        }
                                    }
                                    dVatTmp = dTienVAT10;
                                    dThanh_Tien = dTienHang10;
                                    sbOutput.Append("<LTSuat><TSuat>10%</TSuat>");
                                    sbOutput.Append("<ThTien>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThanh_Tien) : dThanh_Tien) * iSignOn, 6)) + "</ThTien>");
                                    sbOutput.Append("<TThue>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dVatTmp) : dVatTmp) * iSignOn, 6)) + "</TThue>");
                                    sbOutput.Append("</LTSuat>");
                                }

                                // Each DHOADON_VAT_EXTENSION row of this record becomes its own
                                // LTSuat, using that row's TONG_TIEN_HANG and TONG_TIEN_THUE.
                                // These groups are written only in this branch.
                                if (dtNhomThueHDBanTK.Rows.Count > 0)
                                {
                                    foreach (DataRow drVat_Group in dtNhomThueHDBanTK.Rows)
                                    {
                                        decimal decVat = Common.Common.CheckNullNumberD(drVat_Group["VAT"]);
                                        string VAT_GROUP = "";
                                        // A VAT found in STHUE with IS_XML 1 is written as its
                                        // CheckNullInt value. Otherwise the KHAC form is used.
                                        DataRow[] drsVatReal = dtThue.Select("VAT=" + decVat.ToString() + " AND IS_XML=1");
                                        if (drsVatReal.Length > 0)
                                            VAT_GROUP = Common.Common.CheckNullInt(decVat).ToString();
                                        else
                                        {
                                            int vt = decVat.ToString().IndexOf(".");
                                            string strPhanNguyen = "";
                                            string strPhanThapPhan = "";
                                            if (vt >= 0)
                                            {
                                                strPhanNguyen = "0" + decVat.ToString().Substring(0, vt);
                                                strPhanThapPhan = decVat.ToString().Substring(vt + 1, decVat.ToString().Length - vt - 1);
                                                strPhanThapPhan += strPhanThapPhan.Length <= 1 ? "0" : "";
                                            }
                                            else
                                            {
                                                strPhanNguyen = "0" + decVat.ToString();
                                                strPhanThapPhan = "00";
                                            }
                                            // VAT_GROUP holds no "%". The "%" is added when TSuat
                                            // is written.
                                            VAT_GROUP = "KHAC" + ":" + strPhanNguyen + "." + strPhanThapPhan ;
                                        }

                                        double dTHANH_TIEN = Common.Common.CheckNullNumber(drVat_Group["TONG_TIEN_HANG"]);
                                        double dVAT = Common.Common.CheckNullNumber(drVat_Group["TONG_TIEN_THUE"]);
                                        sbOutput.Append("<LTSuat><TSuat>" + VAT_GROUP + "%</TSuat>");
                                        sbOutput.Append("<ThTien>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dTHANH_TIEN) : dTHANH_TIEN) * iSignOn, 6)) + "</ThTien>");
                                        sbOutput.Append("<TThue>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dVAT) : dVAT) * iSignOn, 6)) + "</TThue>");
                                        sbOutput.Append("</LTSuat>");
                                    }
                                }
                                    
                            }
                            else
                             {
                                drVat = dsItem.Tables[0].Select("VAT=5");
                                if (drVat.Length > 0)
                                {
                                    // When some rows have positive IS_GIAM_TRU_30 but none of them
                                    // are at 5%, the 5% group is built as in the other branch,
                                    // master totals first.
                                    DataRow[] drVat5Gt30 = dsItem.Tables[0].Select("VAT=5 and IS_GIAM_TRU_30>0");
                                    if (drVat5Gt30.Length == 0)
                                    {
                                        decimal dVatTmp = 0;
                                        decimal dThanh_Tien = 0;

                                        decimal dTienHang5 = Common.Common.CheckNullNumberD(dr["TONG_TIEN_HANG5"]);
                                        decimal dTienVAT5 = Common.Common.CheckNullNumberD(dr["TONG_VAT5"]);
                                        if (dTienHang5 == 0 || dTienVAT5 == 0)
                                        {
                                            bool IsTongTienHang = (dTienHang5 == 0);
                                            bool IsTongTienVat = (dTienVAT5 == 0);
                                            for (int i = 0; i < drVat.Length; i++)
                                            {
                                                int iSignOnItem = 1;
                                                if (Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) != 0 && (Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) == 1 || Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) == -1))
                                                    iSignOnItem = Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]);

                                                if (TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH && Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) != 0)
                                                    iSignOnItem = Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]);
                                                if (Common.Common.CheckNullInt(drVat[i]["TINH_CHAT"]) == 3)
                                                    iSignOnItem = -1;

                                                if (IsTongTienVat)
                                                    dTienVAT5 += Common.Common.CheckNullNumberD(drVat[i]["VAT_TIEN"]) * iSignOnItem;
                                                if (IsTongTienHang)
                                                    dTienHang5 += Common.Common.CheckNullNumberD(drVat[i]["THANH_TIEN"]) * iSignOnItem;
                                            }
                                        }
                                        dVatTmp = dTienVAT5;
                                        dThanh_Tien = dTienHang5;
                                        sbOutput.Append("<LTSuat><TSuat>5%</TSuat>");
                                        sbOutput.Append("<ThTien>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThanh_Tien) : dThanh_Tien) * iSignOn, 6)) + "</ThTien>");
                                        sbOutput.Append("<TThue>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dVatTmp) : dVatTmp) * iSignOn, 6)) + "</TThue>");
                                        sbOutput.Append("</LTSuat>");
                                    }
                                    else
                                    {
                                        // When some 5% rows have positive IS_GIAM_TRU_30, only the
                                        // other 5% rows are summed and the master totals are not
                                        // used. If every 5% row has it, no 5% group is written
                                        // here.
                                        DataRow[] drVat5NotGt30 = dsItem.Tables[0].Select("VAT=5 and (IS_GIAM_TRU_30=0 or IS_GIAM_TRU_30 is null)");
                                        if(drVat5NotGt30.Length>0)
                                        {
                                            decimal dVatTmp = 0;
                                            decimal dThanh_Tien = 0;
                                            for (int i = 0; i < drVat5NotGt30.Length; i++)
                                            {
                                                int iSignOnItem = 1;
                                                if (Common.Common.CheckNullInt(drVat5NotGt30[i]["IS_DIEU_CHINH"]) != 0 && (Common.Common.CheckNullInt(drVat5NotGt30[i]["IS_DIEU_CHINH"]) == 1 || Common.Common.CheckNullInt(drVat5NotGt30[i]["IS_DIEU_CHINH"]) == -1))
                                                    iSignOnItem = Common.Common.CheckNullInt(drVat5NotGt30[i]["IS_DIEU_CHINH"]);

                                                if (TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH && Common.Common.CheckNullInt(drVat5NotGt30[i]["IS_DIEU_CHINH"]) != 0)
                                                    iSignOnItem = Common.Common.CheckNullInt(drVat5NotGt30[i]["IS_DIEU_CHINH"]);
                                                if (Common.Common.CheckNullInt(drVat5NotGt30[i]["TINH_CHAT"]) == 3)
                                                    iSignOnItem = -1;

                                                dVatTmp += Common.Common.CheckNullNumberD(drVat5NotGt30[i]["VAT_TIEN"]) * iSignOnItem;
                                                dThanh_Tien += Common.Common.CheckNullNumberD(drVat5NotGt30[i]["THANH_TIEN"]) * iSignOnItem;
                                            }
                                            sbOutput.Append("<LTSuat><TSuat>5%</TSuat>");
                                            sbOutput.Append("<ThTien>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThanh_Tien) : dThanh_Tien) * iSignOn, 6)) + "</ThTien>");
                                            sbOutput.Append("<TThue>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dVatTmp) : dVatTmp) * iSignOn, 6)) + "</TThue>");
                                            sbOutput.Append("</LTSuat>");
                                        }
                                    }
                                }
                                drVat = dsItem.Tables[0].Select("VAT=10");
                                if (drVat.Length > 0)
                                {
                                    DataRow[] drVat10Gt30 = dsItem.Tables[0].Select("VAT=10 and IS_GIAM_TRU_30>0");
                                    // Unlike the 5% group, the 10% group in this branch always
                                    // sums its rows and never reads TONG_TIEN_HANG10 or TONG_VAT.
                                    if (drVat10Gt30.Length == 0)
                                    {
                                        decimal dVatTmp = 0;
                                        decimal dThanh_Tien = 0;
                                        for (int i = 0; i < drVat.Length; i++)
                                        {
                                            int iSignOnItem = 1;
                                            if (Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) != 0 && (Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) == 1 || Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) == -1))
                                                iSignOnItem = Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]);

                                            if (TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH && Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]) != 0)
                                                iSignOnItem = Common.Common.CheckNullInt(drVat[i]["IS_DIEU_CHINH"]);
                                            if (Common.Common.CheckNullInt(drVat[i]["TINH_CHAT"]) == 3)
                                                iSignOnItem = -1;

                                            dVatTmp += Common.Common.CheckNullNumberD(drVat[i]["VAT_TIEN"]) * iSignOnItem;
                                            dThanh_Tien += Common.Common.CheckNullNumberD(drVat[i]["THANH_TIEN"]) * iSignOnItem;
                                        }
                                        sbOutput.Append("<LTSuat><TSuat>10%</TSuat>");
                                        sbOutput.Append("<ThTien>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThanh_Tien) : dThanh_Tien) * iSignOn, 6)) + "</ThTien>");
                                        sbOutput.Append("<TThue>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dVatTmp) : dVatTmp) * iSignOn, 6)) + "</TThue>");
                                        sbOutput.Append("</LTSuat>");
                                    }
                                    else
                                    {
                                        DataRow[] drVat10NotGt30 = dsItem.Tables[0].Select("VAT=10 and (IS_GIAM_TRU_30=0 or IS_GIAM_TRU_30 is null)");
                                        if (drVat10NotGt30.Length>0)
                                        {
                                            decimal dVatTmp = 0;
                                            decimal dThanh_Tien = 0;
                                            for (int i = 0; i < drVat10NotGt30.Length; i++)
                                            {
                                                int iSignOnItem = 1;
                                                if (Common.Common.CheckNullInt(drVat10NotGt30[i]["IS_DIEU_CHINH"]) != 0 && (Common.Common.CheckNullInt(drVat10NotGt30[i]["IS_DIEU_CHINH"]) == 1 || Common.Common.CheckNullInt(drVat10NotGt30[i]["IS_DIEU_CHINH"]) == -1))
                                                    iSignOnItem = Common.Common.CheckNullInt(drVat10NotGt30[i]["IS_DIEU_CHINH"]);

                                                if (TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH && Common.Common.CheckNullInt(drVat10NotGt30[i]["IS_DIEU_CHINH"]) != 0)
                                                    iSignOnItem = Common.Common.CheckNullInt(drVat10NotGt30[i]["IS_DIEU_CHINH"]);
                                                if (Common.Common.CheckNullInt(drVat10NotGt30[i]["TINH_CHAT"]) == 3)
                                                    iSignOnItem = -1;

                                                dVatTmp += Common.Common.CheckNullNumberD(drVat10NotGt30[i]["VAT_TIEN"]) * iSignOnItem;
                                                dThanh_Tien += Common.Common.CheckNullNumberD(drVat10NotGt30[i]["THANH_TIEN"]) * iSignOnItem;
                                            }
                                            sbOutput.Append("<LTSuat><TSuat>10%</TSuat>");
                                            sbOutput.Append("<ThTien>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dThanh_Tien) : dThanh_Tien) * iSignOn, 6)) + "</ThTien>");
                                            sbOutput.Append("<TThue>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dVatTmp) : dVatTmp) * iSignOn, 6)) + "</TThue>");
                                            sbOutput.Append("</LTSuat>");
                                        }
                                    }
                                }
                                // vat 30
                                int iGT30 = Common.Common.CheckNullInt(drVat30[0]["IS_GIAM_TRU_30"]);
                                // drVat30 cannot be empty in this branch, so its first row is
                                // present. That row's IS_GIAM_TRU_30 is used for every
                                // lowered-rate group. When every item row has a positive value,
                                // one group is written using the first row's VAT as well. Only
                                // rows matching both that VAT and that percentage are summed into
                                // it.
                                if (drVat30.Length == dsItem.Tables[0].Rows.Count)
                                {
                                    int vat30 = Common.Common.CheckNullInt(drVat30[0]["VAT"]);
                                    string dv30 = "";
                                    // VAT 10 with IS_GIAM_TRU_30 20 gives 8, written "8%". VAT 10
                                    // with 30 gives 7, which is not 8 and so takes the KHAC form,
                                    // "KHAC:07.00%".
                                    decimal dvat30 =  (Convert.ToDecimal((100 -iGT30) * vat30 )/ 100);
                                    if (dvat30 == 8)
                                        dv30 = Common.Common.CheckNullInt(dvat30).ToString();
                                    else
                                    {
                                        int vt = dvat30.ToString().IndexOf(".");
                                        string strPhanNguyen = "";
                                        string strPhanThapPhan = "";
                                        if (vt >=0)
                                        {
                                            strPhanNguyen = "0" + dvat30.ToString().Substring(0,vt);
                                            strPhanThapPhan = dvat30.ToString().Substring(vt+1, dvat30.ToString().Length-vt-1);
                                            strPhanThapPhan +=strPhanThapPhan.Length <=1?"0":"";
                                        }
                                        else
                                        {
                                            strPhanNguyen = "0" + dvat30.ToString();
                                            strPhanThapPhan = "00";
                                        }
                                        dv30 = "KHAC:" + strPhanNguyen+"."+strPhanThapPhan;
                                        
                                    }
                                    sbOutput.Append("<LTSuat><TSuat>"+ dv30 +"%</TSuat>");
                                    decimal dTienHang = 0;
                                    decimal dTienVAT = 0;
                                    // A lowered rate above 5 takes TONG_TIEN_HANG10 and TONG_VAT
                                    // as its starting totals. Otherwise it takes TONG_TIEN_HANG5
                                    // and TONG_VAT5. A starting value of 0 is rebuilt from the
                                    // matching rows.
                                    if (dvat30 > 5)
                                    {
                                        dTienHang = Common.Common.CheckNullNumberD(dr["TONG_TIEN_HANG10"]);
                                        dTienVAT = Common.Common.CheckNullNumberD(dr["TONG_VAT"]);
                                    }
                                    else
                                    {
                                        dTienHang = Common.Common.CheckNullNumberD(dr["TONG_TIEN_HANG5"]);
                                        dTienVAT = Common.Common.CheckNullNumberD(dr["TONG_VAT5"]);
                                    }

                                    if (dTienHang == 0 || dTienVAT == 0)
                                    {
                                        bool IsTongTienHang = (dTienHang == 0);
                                        bool IsTongTienVat = (dTienVAT == 0);


                                        DataRow[] drVatGT = dsItem.Tables[0].Select("VAT=" + vat30 + " AND IS_GIAM_TRU_30=" + iGT30);
                                        for (int i = 0; i < drVatGT.Length; i++)
                                        {
                                            int iSignOnItem = 1;

                                            // IS_GIAM_TRU 1 gives -1. Any nonzero IS_DIEU_CHINH
                                            // then overrides it under every status, and TINH_CHAT
                                            // 3 forces -1 last.
                                            if (Common.Common.CheckNullInt(drVatGT[i]["IS_GIAM_TRU"]) == 1)
                                                iSignOnItem = -1;

                                            if (Common.Common.CheckNullInt(drVatGT[i]["IS_DIEU_CHINH"]) != 0)
                                                iSignOnItem = Common.Common.CheckNullInt(drVatGT[i]["IS_DIEU_CHINH"]);

                                            if (Common.Common.CheckNullInt(drVatGT[i]["TINH_CHAT"]) == 3)
                                                iSignOnItem = -1;

                                            if (IsTongTienVat)
                                                dTienVAT += Common.Common.CheckNullNumberD(drVatGT[i]["VAT_TIEN"]) * iSignOnItem;
                                            if (IsTongTienHang)
                                                dTienHang += Common.Common.CheckNullNumberD(drVatGT[i]["THANH_TIEN"]) * iSignOnItem;
                                        }
                                    }
                                    sbOutput.Append("<ThTien>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dTienHang) : dTienHang) * iSignOn, 6)) + "</ThTien>");
                                    sbOutput.Append("<TThue>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dTienVAT) : dTienVAT) * iSignOn, 6)) + "</TThue>");
                                    sbOutput.Append("</LTSuat>");
                                }
                                else
                                {
                                    // Mixed invoice, meaning some lines are reduced and some are
                                    // not. One group is written per distinct VAT value that has
                                    // lines reduced by iGT30. The master 10% totals are the
                                    // starting point of the 10% group only when no unreduced
                                    // 10% line exists. Otherwise amount and tax start at 0. Each
                                    // part still at 0 is then summed from this rate's reduced
                                    // lines.
                                    DataTable tableVat30 = dsItem.Tables[0].DefaultView.ToTable(true, "VAT");
                                    // The loop makes one pass per distinct VAT among all item
                                    // rows. VAT values with no row at iGT30 are skipped.
                                    for(int i =0; i< tableVat30.Rows.Count;i++ )
                                    {
                                        int iVat = Common.Common.CheckNullInt(tableVat30.Rows[i]["VAT"]);
                                        DataRow[] drVatGT = dsItem.Tables[0].Select("VAT=" + iVat + " AND IS_GIAM_TRU_30=" + iGT30);
                                        if (drVatGT.Length > 0)
                                        {
                                            decimal dTienVAT = 0;
                                            decimal amount30 = 0;
                                            string dv30 = "";

                                            DataRow[] drsGt10 = dsItem.Tables[0].Select("(VAT=10) and (IS_GIAM_TRU_30=0 or IS_GIAM_TRU_30 is null)");
                                            if(drsGt10.Length==0 && iVat == 10)
                                            { 
                                                amount30 = Common.Common.CheckNullNumberD(dr["TONG_TIEN_HANG10"]);
                                                dTienVAT = Common.Common.CheckNullNumberD(dr["TONG_VAT"]);
                                            }
                                            if (amount30 == 0 || dTienVAT == 0)
                                            {
                                                bool IsTongTienHang = (amount30 == 0);
                                                bool IsTongTienVat = (dTienVAT == 0);
                                                for (int kk = 0; kk < drVatGT.Length; kk++)
                                                {
                                                    int iSignOnItem = 1;
                                                    if (Common.Common.CheckNullInt(drVatGT[kk]["IS_GIAM_TRU"]) == 1)
                                                        iSignOnItem = -1;

                                                    if (Common.Common.CheckNullInt(drVatGT[kk]["IS_DIEU_CHINH"]) != 0)
                                                        iSignOnItem = Common.Common.CheckNullInt(drVatGT[kk]["IS_DIEU_CHINH"]);

                                                    if (Common.Common.CheckNullInt(drVatGT[kk]["TINH_CHAT"]) == 3)
                                                        iSignOnItem = -1;

                                                    if (IsTongTienVat)
                                                        dTienVAT += Common.Common.CheckNullNumberD(drVatGT[kk]["VAT_TIEN"]) * iSignOnItem;
                                                    if (IsTongTienHang)
                                                        amount30 += Common.Common.CheckNullNumberD(drVatGT[kk]["THANH_TIEN"]) * iSignOnItem;
                                                }
                                            }
                                            // When all item rows share one VAT and there are no 5%
                                            // or 10% rows without IS_GIAM_TRU_30, TThue is
                                            // replaced by TONG_VAT after the summing above,
                                            // whatever the rate. For example, rows that are all at
                                            // VAT 5 with IS_GIAM_TRU_30 30 still take TThue from
                                            // TONG_VAT.
                                            if (tableVat30.Rows.Count == 1 && dsItem.Tables[0].Select("(VAT=10 or VAT=5) and (IS_GIAM_TRU_30=0 or IS_GIAM_TRU_30 is null)").Length == 0)

                                                dTienVAT = Common.Common.CheckNullNumberD(dr["TONG_VAT"]);

                                            // The rate text is built the same way as in the case
                                            // where every row is lowered: 8 is written "8%", and
                                            // other values use the KHAC form.
                                            decimal decVatFinal = (Convert.ToDecimal((100 -iGT30) * iVat )/ 100);
                                            if (decVatFinal == 8)
                                                dv30 = Common.Common.CheckNullInt(decVatFinal).ToString();
                                            else
                                            {
                                                int vt = decVatFinal.ToString().IndexOf(".");
                                                string strPhanNguyen = "";
                                                string strPhanThapPhan = "";
                                                if (vt >= 0)
                                                {
                                                    strPhanNguyen = "0" + decVatFinal.ToString().Substring(0, vt);
                                                    strPhanThapPhan = decVatFinal.ToString().Substring(vt + 1, decVatFinal.ToString().Length - vt - 1);
                                                    strPhanThapPhan += strPhanThapPhan.Length <= 1 ? "0" : "";
                                                }
                                                else
                                                {
                                                    strPhanNguyen = "0" + decVatFinal.ToString();
                                                    strPhanThapPhan = "00";
                                                }
                                                dv30 = "KHAC:" + strPhanNguyen + "." + strPhanThapPhan;

                                            }

                                            sbOutput.Append("<LTSuat><TSuat>" + dv30 + "%</TSuat>");
                                            sbOutput.Append("<ThTien>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(amount30) : amount30) * iSignOn, 6)) + "</ThTien>");
                                            sbOutput.Append("<TThue>" + (Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dTienVAT) : dTienVAT) * iSignOn, 6)) + "</TThue>");
                                            sbOutput.Append("</LTSuat>");
                                            
                                        }
                                    }
                                }
                            }
                            sbOutput.Append("</THTTLTSuat>");
                        }

                        //  END THONG TIN TONG TIEN

                        double dTongTienHang = Common.Common.CheckNullNumber(dr["TONG_TIEN_HANG"]);
                        double dTienThue = 0;
                        // TgTThue uses TONG_TIEN_THUE when that column exists and is nonzero.
                        // Otherwise it uses TONG_VAT plus TONG_VAT5. For example, with 0, 10,000
                        // and 2,500 it writes 12500.
                        if (dsMaster.Tables[0].Columns.Contains("TONG_TIEN_THUE"))
                        {
                            dTienThue = Common.Common.CheckNullNumber(dr["TONG_TIEN_THUE"]);
                            if (dTienThue == 0)
                                dTienThue = Common.Common.CheckNullNumber(dr["TONG_VAT"]) + Common.Common.CheckNullNumber(dr["TONG_VAT5"]);
                        }
                        else
                        {
                            dTienThue = Common.Common.CheckNullNumber(dr["TONG_VAT"]) + Common.Common.CheckNullNumber(dr["TONG_VAT5"]);
                        }
                        // TgTCThue is TONG_TIEN_HANG, under the same absolute-value and iSignOn
                        // rule as the groups.
                        sbOutput.Append("<TgTCThue>" + Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dTongTienHang) : dTongTienHang) * iSignOn, 6) + "</TgTCThue>");
                        sbOutput.Append("<TgTThue>" + Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(dTienThue) : dTienThue) * iSignOn, 6) + "</TgTThue>");
                    }
                    else
                    if (ma_loai_hoa_don == "02" || ma_loai_hoa_don == "04")
                    {
                        // Types "02" and "04" get no THTTLTSuat, TgTCThue or TgTThue. Their
                        // TONG_TIEN_HANG goes into TToan's TTKhac as a TTin. Types outside both
                        // branches get neither.
                        strNote_Master_Info = "<TTin><TTruong>Tổng tiền hàng</TTruong><KDLieu>numeric</KDLieu><DLieu>" + Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(Common.Common.CheckNullNumber(dr["TONG_TIEN_HANG"])) : Common.Common.CheckNullNumber(dr["TONG_TIEN_HANG"])) * iSignOn, 6) + "</DLieu></TTin>";
                    }
                    

                        

                    // BEGIN TONG TIEN
                    if (Common.Common.CheckNullNumber(dr["TONG_PHI_KHAC"])>0 || Common.Common.CheckNullNumber(dr["PHI_KHAC"]) > 0)
                    {
                        // LPhi uses TONG_PHI_KHAC, and PHI_KHAC when that is 0. The value is
                        // rounded but is never signed or made absolute.
                        decimal dPhiKhac = Common.Common.CheckNullDecimal(dr["TONG_PHI_KHAC"]);
                        if (dPhiKhac == 0)
                            dPhiKhac = Common.Common.CheckNullDecimal(dr["PHI_KHAC"]);

                        sbOutput.Append("<DSLPhi>");
                        sbOutput.Append("<LPhi>");
                        sbOutput.Append("<TLPhi>Phí khác</TLPhi>");
                        sbOutput.Append("<TPhi>" + Math.Round(dPhiKhac, 6) + "</TPhi>");
                        sbOutput.Append("</LPhi>");
                        sbOutput.Append("</DSLPhi>");
                    }

                    // TTCKTMai is written for a positive TONG_CHIET_KHAU. Under HOA_DON_DIEU_CHINH
                    // it is written for any nonzero value, so a negative value is kept.
                    if (Common.Common.CheckNullNumber(dr["TONG_CHIET_KHAU"]) > 0 || (TrangThaiDieuChinh == (int)HOA_DON_DIEU_CHINH && Common.Common.CheckNullNumber(dr["TONG_CHIET_KHAU"]) != 0))
                        sbOutput.Append("<TTCKTMai>" + Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(Common.Common.CheckNullNumber(dr["TONG_CHIET_KHAU"])) : Common.Common.CheckNullNumber(dr["TONG_CHIET_KHAU"])) * iSignOn, 6) + "</TTCKTMai>");
                    // TgTTTBSo is always written. TgTTTBChu is inserted exactly as stored.
                    sbOutput.Append("<TgTTTBSo>" + Math.Round((TrangThaiDieuChinh == (int)HOA_DON_DC_CHIET_KHAU || TrangThaiDieuChinh_ForCKTM == (int)HOA_DON_DC_CHIET_KHAU ? Math.Abs(Common.Common.CheckNullNumber(dr["TONG_THANH_TOAN"])) : Common.Common.CheckNullNumber(dr["TONG_THANH_TOAN"])) * iSignOn, 6) + "</TgTTTBSo>");
                    sbOutput.Append("<TgTTTBChu>" + dr["TONG_THANH_TOAN_BANG_CHU"].ToString() + "</TgTTTBChu>");

                    // TToan's TTKhac collects, in this order, the "02"/"04" total, extension
                    // section 4 and the section 4 helper text.
                    strNote_Master_Info += CreateNoteExtension_TT68_HoaDon(4, ma_loai_hoa_don, TrangThaiDieuChinh.ToString(), dr, dtConfigTable, dsExtendMaster, false);

                    string stringError = "";
                    string strInfoGBH = "";
                    // A non-empty result is appended. An empty result with stringError set records
                    // the error, but the XML is still built and returned.
                    strInfoGBH = InvoiceMasterAddXMLCustomize_TT68(dHoadonId, dsMaster, dsItem, connection, 4, ref stringError, sTransaction, isSuDungTran);
                    if (!string.IsNullOrEmpty(strInfoGBH))
                    {
                        strNote_Master_Info += strInfoGBH;
                    }
                    else if (!string.IsNullOrEmpty(stringError))
                    {
                        error = MsgLib.LoiXuatHoaDon;
                        error.Description = stringError;
                    }

                    if (!string.IsNullOrEmpty(strNote_Master_Info))
                        sbOutput.Append("<TTKhac>" + strNote_Master_Info + "</TTKhac>");
                   
                    sbOutput.Append("</TToan>");

                }
                sbOutput.Append("</NDHDon>");
                // Loại hiển thị is "BK" only outside summary mode when THONG_BAO_BANG_KE is 1, so
                // summary XML always gets "HD". This TTKhac is always written.
                string strLoaiHienThi = "HD";
                if (!IsBangKe && Common.Common.CheckNullNumber(dr["THONG_BAO_BANG_KE"])==1)
                    strLoaiHienThi = "BK";
                sbOutput.Append("<TTKhac>");
                sbOutput.Append("<TTin><TTruong>Loại hiển thị</TTruong><KDLieu>string</KDLieu><DLieu>" + strLoaiHienThi + "</DLieu></TTin>");
                
                strNote_Master_Info = CreateNoteExtension_TT68_HoaDon(5, ma_loai_hoa_don, TrangThaiDieuChinh.ToString(), dr, dtConfigTable, dsExtendMaster, false);
                if (!string.IsNullOrEmpty(strNote_Master_Info))
                    sbOutput.Append(strNote_Master_Info);
                string vstringError = "";
                string vstrInfoGBH = "";
                // Error handling matches the section 4 call: a failure sets error but the build
                // continues.
                vstrInfoGBH = InvoiceMasterAddXMLCustomize_TT68(dHoadonId, dsMaster, dsItem, connection, 5, ref vstringError, sTransaction, isSuDungTran);
                if (!string.IsNullOrEmpty(vstrInfoGBH))
                {
                    sbOutput.Append(vstrInfoGBH);
                }
                else if (!string.IsNullOrEmpty(vstringError))
                {
                    error = MsgLib.LoiXuatHoaDon;
                    error.Description = vstringError;
                }
                sbOutput.Append("</TTKhac>");


                sbOutput.Append("</DLHDon>");
                sbOutput.Append("</HDon>");
                string stringXML = sbOutput.ToString();

                // The text is passed by ref to RemoveAll_InvalidChar before parsing. The parse
                // below then checks that all the appended fragments form well-formed XML.
                Common.Common.RemoveAll_InvalidChar(ref stringXML);

                //doc xml 
                XmlDocument xml = new XmlDocument();
                try
                {
                    // If parsing fails, the method returns "" with the whole XML text as the error
                    // description. The outer finally still closes the connection and restores the
                    // culture.
                    xml.LoadXml(stringXML);
                }
                catch (Exception)
                {
                    error = MsgLib.LoiXuatHoaDon;
                    error.Description = stringXML;
                    return "";
                }

                // OuterXml serializes the parsed tree, so the result is XmlDocument's output
                // rather than the exact text in sbOutput.
                return xml.OuterXml;
            }
            catch (Exception ex)
            {
                // Any exception while loading or building ends here, including a missing master
                // row, with the exception message as the description and an empty result.
                error = MsgLib.LoiXuatHoaDon;
                error.Description = ex.Message;
                return "";
            }
            finally
            {
                // This runs on every exit path, including both returns of "". Only non-transaction
                // mode closes connection, and the thread culture is always restored.
                if (isSuDungTran == 0)
                    connection.Close();
                System.Threading.Thread.CurrentThread.CurrentCulture = oldCI;
            }
        }
        #endregion
    }
}
