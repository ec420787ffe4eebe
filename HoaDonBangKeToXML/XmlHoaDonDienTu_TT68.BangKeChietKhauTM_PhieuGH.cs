/*
 * Builds XML text for two e-invoice documents from SQL Server rows: a discount statement that
 * lists adjusted invoices with their totals, and a delivery note built from a header row and its
 * detail rows. A helper also produces the special-information block for three kinds of goods. Both
 * public builders open the connection when not in transaction mode and read through SqlHelper, on
 * either the connection or the given transaction. They append tags into a StringBuilder, parse the
 * result with XmlDocument and return its OuterXml. They switch the thread culture to en-US while
 * running, and on any exception they fill the ref error and return an empty string.
 */
using System;
using System.Text;
using System.Xml;
using System.Threading;
using System.Globalization;
using System.Data;
using System.Data.SqlClient;
using HoaDonBangKeToXML.ND_CP_2025_70;
using Ict.HDDT.DA;

namespace HoaDonBangKeToXML
{
    using Common = global::Common.Common;
    public static partial class XmlHoaDonDienTu_TT68
    {
        /// <summary>
        /// Returns a TTHHDTrung block whose TTin entries depend on loaidacthu: 1 gives two entries
        /// (SKhung, SMay), 2 gives one (BKSPTVChuyen), 3 gives four (sender name, address, tax code
        /// and identifier), and any other value gives the empty wrapper
        /// "&lt;TTHHDTrung&gt;&lt;/TTHHDTrung&gt;". Each entry repeats the type number in LHHDTrung
        /// and carries the trimmed, ConvertXMLData-processed column value in DLieu. A DBNull column
        /// becomes an empty DLieu, while a column missing from the row throws ArgumentException,
        /// which the bare rethrow passes to the caller unchanged.
        /// </summary>
        private static string CreateXMLSpecial(int loaidacthu, DataRow _dr)
        {
            string _strData = "";
            try
            {
                // The opening wrapper is written before the type checks, so an unmatched type
                // still yields a balanced element.
                _strData = "<TTHHDTrung>";
                if (loaidacthu == 1)
                {
                    _strData += "<TTin>";
                    _strData += "<LHHDTrung>" + loaidacthu.ToString() + "</LHHDTrung>";
                    _strData += "<TTruong>SKhung</TTruong>";
                    _strData += "<DLieu>" + Common.ConvertXMLData(_dr["SO_KHUNG"].ToString().Trim()) + "</DLieu>";
                    _strData += "</TTin>";
                    _strData += "<TTin>";
                    _strData += "<LHHDTrung>" + loaidacthu.ToString() + "</LHHDTrung>";
                    _strData += "<TTruong>SMay</TTruong>";
                    _strData += "<DLieu>" + Common.ConvertXMLData(_dr["SO_MAY"].ToString().Trim()) + "</DLieu>";
                    _strData += "</TTin>";
                }
                if (loaidacthu == 2)
                {
                    _strData += "<TTin>";
                    _strData += "<LHHDTrung>" + loaidacthu.ToString() + "</LHHDTrung>";
                    _strData += "<TTruong>BKSPTVChuyen</TTruong>";
                    _strData += "<DLieu>" + Common.ConvertXMLData(_dr["BIEN_KIEM_SOAT"].ToString().Trim()) + "</DLieu>";
                    _strData += "</TTin>";
                }
                if (loaidacthu == 3)
                {
                    _strData += "<TTin>";
                    _strData += "<LHHDTrung>" + loaidacthu.ToString() + "</LHHDTrung>";
                    _strData += "<TTruong>TNGHang</TTruong>";
                    _strData += "<DLieu>" + Common.ConvertXMLData(_dr["TEN_NGUOI_GUI_HANG"].ToString().Trim()) + "</DLieu>";
                    _strData += "</TTin>";
                    _strData += "<TTin>";
                    _strData += "<LHHDTrung>" + loaidacthu.ToString() + "</LHHDTrung>";
                    _strData += "<TTruong>DCNGHang</TTruong>";
                    _strData += "<DLieu>" + Common.ConvertXMLData(_dr["DIA_CHI_NGUOI_GUI_HANG"].ToString().Trim()) + "</DLieu>";
                    _strData += "</TTin>";
                    _strData += "<TTin>";
                    _strData += "<LHHDTrung>" + loaidacthu.ToString() + "</LHHDTrung>";
                    _strData += "<TTruong>MSTNGHang</TTruong>";
                    _strData += "<DLieu>" + Common.ConvertXMLData(_dr["MST_NGUOI_GUI_HANG"].ToString().Trim()) + "</DLieu>";
                    _strData += "</TTin>";
                    _strData += "<TTin>";
                    _strData += "<LHHDTrung>" + loaidacthu.ToString() + "</LHHDTrung>";
                    _strData += "<TTruong>MDDNGHang</TTruong>";
                    _strData += "<DLieu>" + Common.ConvertXMLData(_dr["SO_DINH_DANH"].ToString().Trim()) + "</DLieu>";
                    _strData += "</TTin>";
                }
                _strData += "</TTHHDTrung>";
            }
            catch
            {
                throw;
            }
            return _strData;
        }


        /// <summary>
        /// Builds the discount statement (BKe) for invoice dHoadonId. It reads the invoice header,
        /// then the adjustment rows from DHOADON_DIEU_CHINH. It writes TTChung with the header
        /// totals, one HDLQuan per adjustment row and a TToan holding the sums of those rows. When
        /// isSuDungTran is 0 it works on connection and closes it in finally; otherwise every query
        /// runs on sTransaction and the connection is left to the caller.
        /// </summary>
        public static string CreateHDDTXML_TT70_BangKeChietKhauTM(decimal dHoadonId, ref MsgError error
                    , SqlConnection connection, SqlTransaction sTransaction = null, int isSuDungTran = 0)
        {
            // The previous culture is kept so finally can restore it; en-US makes the rounded
            // doubles below print with a '.' decimal separator whatever the host culture is.
            CultureInfo culturetemp = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            DataSet dsHoadon = null;
            try
            {
                // Only non-transaction mode opens the connection, because in transaction mode the
                // caller owns an already open connection.
                if (isSuDungTran == 0)
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }
                string _sql = "";

                #region Lay thong tin chung
                // The left join keeps the invoice row even when its type has no SLOAI_HOA_DON
                // match; PHIEN_BAN_XML is then null and the version check falls back to 2.1.0.
                _sql = string.Format("SELECT a.*,b.PHIEN_BAN_XML FROM DHOADON a left join  SLOAI_HOA_DON b on a.MA_LOAI_HOA_DON=b.MA_LOAI_HOA_DON " +
                    " WHERE DHOADONID = {0}", dHoadonId);
                if (isSuDungTran == 0)
                    dsHoadon = SqlHelper.ExecuteDataset(connection, CommandType.Text, _sql);
                else
                {
                    // In transaction mode the XLOCK and ROWLOCK hints hold an exclusive lock on
                    // the invoice row until the caller's transaction commits or rolls back.
                    _sql = string.Format("SELECT a.*,b.PHIEN_BAN_XML " +
                     " FROM DHOADON a  WITH (Xlock,rowlock) " +
                     "  left join SLOAI_HOA_DON b on a.MA_LOAI_HOA_DON=b.MA_LOAI_HOA_DON " +
                        "  WHERE DHOADONID = {0}", dHoadonId);
                    dsHoadon = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, _sql);
                }

                // An unknown id leaves the table empty, so Rows[0] throws and the method returns
                // "" with error set.
                DataRow _hoaDonRow = dsHoadon.Tables[0].Rows[0];
                #endregion


                #region Lay danh sach HDLQuan

                // For each adjustment row, when DHOADONID_GOC is null or 0 the three totals come
                // from the row's own *_GOC columns; otherwise they come from the referenced
                // invoice b. For example, DHOADONID_GOC 0 with TONG_TIEN_HANG_GOC 100 yields
                // TONG_TIEN_HANG 100. TONG_VAT and TONG_VAT5 come only from b, so they are null
                // when no original invoice matches.
                _sql = string.Format("SELECT a.*," +
                    "case when isnull(a.DHOADONID_GOC,0)=0 then a.TONG_TIEN_HANG_GOC else b.TONG_TIEN_HANG end TONG_TIEN_HANG , " +
                    "case when isnull(a.DHOADONID_GOC,0)=0 then a.TONG_TIEN_THUE_GOC else   b.TONG_TIEN_THUE end TONG_TIEN_THUE ," +
                    "case when isnull(a.DHOADONID_GOC,0)=0 then a.TONG_THANH_TOAN_GOC else b.TONG_THANH_TOAN end TONG_THANH_TOAN" +

                    ",b.TONG_VAT,b.TONG_VAT5,a.TIEN_HANG_CHIET_KHAU,a.TIEN_THUE_CHIET_KHAU,a.TIEN_THANH_TOAN_CHIET_KHAU " +
                    " FROM DHOADON_DIEU_CHINH a left JOIN DHOADON b on a.DHOADONID_GOC= b.DHOADONID" +
                    " where a.DHOADONID = {0}", dHoadonId);

                DataTable _dtHDLienQuan = null;
                if (isSuDungTran == 0)
                {
                    _dtHDLienQuan = SqlHelper.ExecuteDataset(connection, CommandType.Text, _sql).Tables[0];
                }
                else
                {
                    _dtHDLienQuan = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, _sql).Tables[0];
                }

                #endregion


                #region Tao noi dung bang chietkhau
                StringBuilder _strXml = new StringBuilder("");
                _strXml.Append("<?xml version='1.0' encoding='utf-8'?>");

                _strXml.Append("<BKe>");
                _strXml.Append("<NDBKe Id='data123'>");

                #region Thong tin chung chiet khau
                _strXml.Append("<TTChung>");
                // Dots are stripped and the digits compared as a number: "2.1.1" gives 211 > 210
                // and is written as stored, while "2.1.0" or an empty value writes 2.1.0.
                if (!string.IsNullOrEmpty(_hoaDonRow["PHIEN_BAN_XML"].ToString()) && Common.CheckNullNumber(_hoaDonRow["PHIEN_BAN_XML"].ToString().Replace(".", "")) > 210)
                    _strXml.Append("<PBan>" + _hoaDonRow["PHIEN_BAN_XML"].ToString() + "</PBan>");
                else
                    _strXml.Append("<PBan>2.1.0</PBan>");
                _strXml.Append("<TBKe>BẢNG KÊ HÓA ĐƠN ĐIỆN TỬ ĐƯỢC CHIẾT KHẤU</TBKe>");
                _strXml.Append("<KHMBKe>01/BKCK</KHMBKe>");
                _strXml.Append("<SBKe>" + _hoaDonRow["SO_BANG_KE_LIEN_QUAN"].ToString() + "</SBKe>");
                // A DBNull date prints as "", so the NBKe element is still written but left empty.
                if (_hoaDonRow["NGAY_BANG_KE_LIEN_QUAN"].ToString() != "")
                    _strXml.Append("<NBKe>" + Convert.ToDateTime(_hoaDonRow["NGAY_BANG_KE_LIEN_QUAN"]).ToString("yyyy-MM-dd") + "</NBKe>");
                else
                    _strXml.Append("<NBKe></NBKe>");
                _strXml.Append("<TCHDon>5</TCHDon>");

                _strXml.Append("<NBan>" + Common.ConvertXMLData(_hoaDonRow["BEN_BAN_TEN_DV"].ToString().Trim()) + "</NBan>");
                _strXml.Append("<MSTNBan>" + _hoaDonRow["BEN_BAN_MA_DV"].ToString() + "</MSTNBan>");
                _strXml.Append("<DCNban>" + Common.ConvertXMLData(_hoaDonRow["BEN_BAN_DIA_CHI"].ToString().Trim()) + "</DCNban>");

                // The buyer name is converted once and reused; each buyer tag is omitted entirely
                // when its value is blank.
                string _tenKhachHang = Common.ConvertXMLData(_hoaDonRow["BEN_MUA_TEN_DV"].ToString().Trim());

                if (!string.IsNullOrEmpty(_tenKhachHang.Trim()))
                    _strXml.Append("<NMua>" + _tenKhachHang.Trim() + "</NMua>");
                if (!string.IsNullOrEmpty(_hoaDonRow["BEN_MUA_MA_DV"].ToString().Trim()))
                    _strXml.Append("<MSTNMua>" + _hoaDonRow["BEN_MUA_MA_DV"].ToString().Trim() + "</MSTNMua>");
                if (!string.IsNullOrEmpty(_hoaDonRow["BEN_MUA_DIA_CHI"].ToString().Trim()))
                    _strXml.Append("<DCNMua>" + Common.ConvertXMLData(_hoaDonRow["BEN_MUA_DIA_CHI"].ToString().Trim()) + "</DCNMua>");
                _strXml.Append("<TTHDCKhau>");
                // These header totals come from the DHOADON row itself; the adjustment rows are
                // summed separately into TToan.
                _strXml.Append("<TgTCThue>" + Math.Round(Common.CheckNullNumber(_hoaDonRow["TONG_TIEN_HANG"]), 6) + "</TgTCThue>");
                double _tongtienthue = Common.CheckNullNumber(_hoaDonRow["TONG_TIEN_THUE"]);
                // When the header tax reads as zero it is rebuilt from the two VAT columns, e.g.
                // TONG_TIEN_THUE 0, TONG_VAT 8 and TONG_VAT5 2 give 10.
                if(_tongtienthue == 0) _tongtienthue = Common.CheckNullNumber(_hoaDonRow["TONG_VAT"]) + Common.CheckNullNumber(_hoaDonRow["TONG_VAT5"]);
                _strXml.Append("<TgTThue>" + Math.Round(_tongtienthue, 6) + "</TgTThue>");
                _strXml.Append("<TgTTToan>" + Math.Round(Common.CheckNullNumber(_hoaDonRow["TONG_THANH_TOAN"]), 6) + "</TgTTToan>");

                _strXml.Append("</TTHDCKhau>");
                _strXml.Append("</TTChung>");
                #endregion

                #region HDLQuan
                _strXml.Append("<DSHDLQuan>");

                // i numbers the HDLQuan entries from 1, and the three sums collect every row for
                // TToan.
                int i = 0;
                double TgTCThueSum = 0, TgTThueSum = 0, TgTTTBSoSum = 0;

                foreach (DataRow dr in _dtHDLienQuan.Rows)
                {
                    i++;


                    double TONG_TIEN_THUE = Common.CheckNullNumber(dr["TONG_TIEN_THUE"]);
                    if (TONG_TIEN_THUE == 0) TONG_TIEN_THUE = Common.CheckNullNumber(dr["TONG_VAT"]) + Common.CheckNullNumber(dr["TONG_VAT5"]);//hoa don cu neu ko co thue se dung cach cu

                    // Every row adds to the sums even when its tag is omitted below, so a DBNull
                    // total adds whatever CheckNullNumber returns for it.
                    TgTCThueSum += Common.CheckNullNumber(dr["TONG_TIEN_HANG"]);
                    TgTThueSum += TONG_TIEN_THUE;
                    TgTTTBSoSum += Common.CheckNullNumber(dr["TONG_THANH_TOAN"]);

                    _strXml.Append("<HDLQuan>");
                    _strXml.Append("<STT>" + i + "</STT>");
                    _strXml.Append("<KHMSHDCLQuan>" + dr["MAU_SO_GOC"].ToString() + "</KHMSHDCLQuan>");
                    _strXml.Append("<KHHDCLQuan>" + dr["KY_HIEU_GOC"].ToString() + "</KHHDCLQuan>");
                    _strXml.Append("<SHDCLQuan>" + dr["SO_HOA_DON_GOC"].ToString() + "</SHDCLQuan>");
                    // NGAY_HOA_DON_GOC must be set: Convert.ToDateTime on DBNull throws
                    // InvalidCastException, which fails the whole statement.
                    _strXml.Append("<NLHDCLQuan>" + Convert.ToDateTime(dr["NGAY_HOA_DON_GOC"]).ToString("yyyy-MM-dd") + "</NLHDCLQuan>");
                    // TgTCThue and TgTTTBSo are written only for non-null columns, and TgTThue
                    // only when the tax after the fallback is non-zero.
                    if (dr["TONG_TIEN_HANG"] != DBNull.Value)
                        _strXml.Append("<TgTCThue>" + Math.Round(Common.CheckNullNumber(dr["TONG_TIEN_HANG"]), 6) + "</TgTCThue>");
                    if (TONG_TIEN_THUE != 0)
                        _strXml.Append("<TgTThue>" + Math.Round(TONG_TIEN_THUE, 6) + "</TgTThue>");
                    if (dr["TONG_THANH_TOAN"] != DBNull.Value)
                        _strXml.Append("<TgTTTBSo>" + Math.Round(Common.CheckNullNumber(dr["TONG_THANH_TOAN"]), 6) + "</TgTTTBSo>");
                    _strXml.Append("</HDLQuan>");
                }

                _strXml.Append("</DSHDLQuan>");

                #endregion


                #region TTin tong hop
                // With no adjustment rows, DSHDLQuan stays empty and all three sums print as 0.
                _strXml.Append("<TToan>");
                _strXml.Append("<TgTCThue>" + Math.Round(TgTCThueSum, 6) + "</TgTCThue>");
                _strXml.Append("<TgTThue>" + Math.Round(TgTThueSum, 6) + "</TgTThue>");
                _strXml.Append("<TgTTTBSo>" + Math.Round(TgTTTBSoSum, 6) + "</TgTTTBSo>");
                _strXml.Append("</TToan>");
                #endregion


                _strXml.Append("</NDBKe>");
                _strXml.Append("</BKe>");


                string _xmlData = _strXml.ToString();
                // The text is passed by ref so the call can replace it before parsing.
                Common.RemoveAll_InvalidChar(ref _xmlData);


                // Load xml
                XmlDocument xDoc = new XmlDocument();
                // LoadXml throws XmlException on malformed text, which lands in the catch; what is
                // returned is the document re-serialized by XmlDocument, not the raw builder text.
                xDoc.LoadXml(_xmlData);
                return xDoc.OuterXml;
                #endregion
            }
            catch (Exception ex)
            {
                // The caller detects failure through the error it receives together with the empty
                // return value.
                error = MsgLib.LoiXuatHoaDon;
                error.Description = ex.Message;
                return "";
            }
            finally
            {
                // Runs on success and failure alike; the connection is closed only in the mode
                // that opened it, and the caller's culture is always put back.
                if (isSuDungTran == 0)
                    connection.Close();
                Thread.CurrentThread.CurrentCulture = culturetemp;
            }
        }

        /// <summary>
        /// Builds the delivery-note XML (HDon) for DPGHANGID dHoadonId. It reads the header row
        /// joined with its electronic record, unit and type, then the detail rows ordered by STT.
        /// It writes the header, TTChung, DLy, VChuyen, NBan and goods sections mostly through
        /// AppendTag, then a barcode after DLHDon. Connection, transaction, culture and error
        /// handling follow the statement builder above, but no lock hints are used here.
        /// </summary>
        public static string CreatePhieuGHXML_LorneRen_TT123(decimal dHoadonId, ref MsgError error, SqlConnection connection, string glbUrlWebTraCuu, bool isBangKe_ShowHangChung,
            SqlTransaction sTransaction = null, int isSuDungTran = 0, int isChiNhanh = 0)
        {
            CultureInfo culturetemp = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            DataSet dsHoadon = null;
            DataSet dsHoadon_chiTiet = null;
            try
            {
                if (isSuDungTran == 0)
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }
                string _sql = "";
              
                // The inner join to DPGHANG_DIEN_TU means a note without an electronic record
                // returns no row, so Rows[0] throws; the embedded line break in the literal is
                // only whitespace to SQL.
                _sql = string.Format("SELECT a.*,b.TEN_LOAI_HOA_DON,TRANG_THAI_DIEU_CHINH," +
                    "[NGAY_DIEU_CHINH],[NOI_DUNG_DIEU_CHINH],[SO_HOA_DON_GOC],[KY_HIEU_GOC],[NGAY_HOA_DON_GOC],[MAU_SO_GOC],dt.MA_QR_CODE,dv.EMAIL,dt.DHOADONID_GOC,b.PHIEN_BAN_XML" +
                    " FROM DPGHANG a inner join DPGHANG_DIEN_TU dt on a.DPGHANGID=dt.DPGHANGID" +
                    " left join SDONVI dv on a.BEN_BAN_MA_DV = dv.MA_DV " +
                    " left join SLOAI_HOA_DON b \r\n                                            on a.MA_LOAI_HOA_DON=b.MA_LOAI_HOA_DON " +
                    " WHERE a.DPGHANGID = {0}", dHoadonId);
                if (isSuDungTran == 0)
                    dsHoadon = SqlHelper.ExecuteDataset(connection, CommandType.Text, _sql);
                else
                    dsHoadon = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, _sql);

                DataRow _hoaDonRow = dsHoadon.Tables[0].Rows[0];
                // The branch code is read once because it selects the buyer-name column in DLy.
                string _MA_CN = _hoaDonRow["MA_CN"].ToString();

                // Lay thong tin chi tiet hoa don,ung voi loai hoa don
                _sql = string.Format("SELECT h.* FROM DPGHANG_CHITIET h " +
                  " WHERE DPGHANGID={0} ORDER BY h.STT asc", dHoadonId);

                // The detail query uses the same connection or transaction as the header query, so
                // both reads see the same state.
                if (isSuDungTran == 0)
                    dsHoadon_chiTiet = SqlHelper.ExecuteDataset(connection, CommandType.Text, _sql);
                else
                    dsHoadon_chiTiet = SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, _sql);


                #region Tao noi dung hoa don
               
                // A null type name from the left join writes an empty THDon.
                string _tenLoaiHoaDon = _hoaDonRow["TEN_LOAI_HOA_DON"].ToString();

                StringBuilder _strXml = new StringBuilder("");
                _strXml.Append("<?xml version='1.0' encoding='utf-8'?>");

                _strXml.Append("<HDon>");
                _strXml.Append("<PrintType></PrintType>");
                _strXml.Append("<DLHDon Id='data123'>");
                _strXml.Append("<NDHDon>");
                _strXml.Append("<THDon>" + _tenLoaiHoaDon + "</THDon>");

                // AppendTag skips empty values, so most elements are optional, and the order of
                // the calls fixes the element order in the output.
                AppendTag(_strXml, _hoaDonRow, "SO_PHIEU_GIAO_HANG", "SPGHang");
                // NGAY_HOA_DON must be non-null, or Convert.ToDateTime throws and no XML is
                // produced.
                _strXml.Append("<NPGHang>" + Common.ConvertXMLData(Convert.ToDateTime(_hoaDonRow["NGAY_HOA_DON"]).ToString("yyyy-MM-dd")) + "</NPGHang>");
                AppendTag(_strXml, _hoaDonRow, "SO_BIEN_LAI", "SBLai");
                AppendTag(_strXml, _hoaDonRow, "MA_NHAN_HOA_DON", "MTCuu");
                AppendTag(_strXml, _hoaDonRow, "NGUOI_TAO", "NTao");
                AppendTag(_strXml, _hoaDonRow, "LAN_SUA_DOI", "LSDoi");

                _strXml.Append("<TTChung>");
                AppendTag(_strXml, _hoaDonRow, "TONG_SO_PIN", "TSPin");
                AppendTag(_strXml, _hoaDonRow, "TONG_KHOI_LUONG_PIN", "TKLPin");
                AppendTag(_strXml, _hoaDonRow, "SYSTEM_CODE", "HTTHop");
                AppendTag(_strXml, _hoaDonRow, "TRANG_THAI", "TTPGH");
                AppendTag(_strXml, _hoaDonRow, "LY_DO_XU_LY", "LDXLy");
                AppendTag(_strXml, _hoaDonRow, "NGAY_XU_LY", "NXLy");
                AppendTag(_strXml, _hoaDonRow, "SO_HOP_DONG", "SHDong");
                AppendTag(_strXml, _hoaDonRow, "NGUOI_IN", "NIn");
                AppendTag(_strXml, _hoaDonRow, "TONG_SO_SAC", "TSSac");
                AppendTag(_strXml, _hoaDonRow, "TONG_SO_XE", "TSXe");
                AppendTag(_strXml, _hoaDonRow, "LO_HANG_SO", "LHSo");
                AppendTag(_strXml, _hoaDonRow, "NGUOI_KY", "NKy");
                _strXml.Append("</TTChung>");


                _strXml.Append("<DLy>");
                AppendTag(_strXml, _hoaDonRow, "BEN_MUA_MA", "MHead");
                AppendTag(_strXml, _hoaDonRow, "BEN_MUA_MA_DV", "MSTHead");
                // For branch "MCDLG", THead comes from BEN_MUA_TEN_KHACH_HANG, otherwise from
                // BEN_MUA_TEN_DV; if the chosen column is empty, no THead is written.
                if (_MA_CN == "MCDLG")
                    AppendTag(_strXml, _hoaDonRow, "BEN_MUA_TEN_KHACH_HANG", "THead");
                else
                    AppendTag(_strXml, _hoaDonRow, "BEN_MUA_TEN_DV", "THead");
                AppendTag(_strXml, _hoaDonRow, "BEN_MUA_DIA_CHI", "DCHead");
                AppendTag(_strXml, _hoaDonRow, "BEN_MUA_DIEN_THOAI", "SDTHead");
                _strXml.Append("</DLy>");


                _strXml.Append("<VChuyen>");
                AppendTag(_strXml, _hoaDonRow, "KHO_XUAT_HANG", "TKXUat");
                AppendTag(_strXml, _hoaDonRow, "MA_KHO_XUAT", "MKXUat");
                // DCKXuat is also written below from DIA_CHI_KHO_XUAT, so VChuyen can hold two
                // DCKXuat elements when both columns are filled.
                AppendTag(_strXml, _hoaDonRow, "DIA_DIEM_NHAN_HANG", "DCKXuat");
                AppendTag(_strXml, _hoaDonRow, "MA_PHUONG_TIEN_VAN_CHUYEN", "BSXe");
                AppendTag(_strXml, _hoaDonRow, "MA_KHO_NHAN", "MKNhan");
                AppendTag(_strXml, _hoaDonRow, "KHO_NHAN_HANG", "TKNhan");
                AppendTag(_strXml, _hoaDonRow, "DIA_DIEM_GIAO_HANG", "DCKNhan");



                AppendTag(_strXml, _hoaDonRow, "HO_TEN_NGUOI_VAN_CHUYEN", "DVVChuyen");


                AppendTag(_strXml, _hoaDonRow, "MA_CN", "MCNhanh");

                // The "hh ... tt" format is a 12-hour clock with a designator, so 14:05:09 prints
                // as "02:05:09 PM" under en-US; both warehouse dates must be non-null.
                _strXml.Append("<NXPhat>" + Common.ConvertXMLData(Convert.ToDateTime(_hoaDonRow["NGAY_XUAT_KHO"]).ToString("yyyy-MM-dd hh:mm:ss tt")) + "</NXPhat>");
                _strXml.Append("<NDKien>" + Common.ConvertXMLData(Convert.ToDateTime(_hoaDonRow["NGAY_NHAP_KHO"]).ToString("yyyy-MM-dd hh:mm:ss tt")) + "</NDKien>");

                AppendTag(_strXml, _hoaDonRow, "LOAI_HOA_DON_BILL", "LLo");

                AppendTag(_strXml, _hoaDonRow, "DIA_CHI_KHO_XUAT", "DCKXuat");

                AppendTag(_strXml, _hoaDonRow, "KHO_XUAT_PIN", "KXPin");
                AppendTag(_strXml, _hoaDonRow, "DIA_CHI_KHO_XUAT_PIN", "DCKXPin");
                AppendTag(_strXml, _hoaDonRow, "KHO_NHAN_PIN", "KNPin");
                AppendTag(_strXml, _hoaDonRow, "DIA_CHI_KHO_NHAN_PIN", "DCKNPin");

                AppendTag(_strXml, _hoaDonRow, "KHO_XUAT_SAC", "KXSac");
                AppendTag(_strXml, _hoaDonRow, "DIA_CHI_KHO_XUAT_SAC", "DCKXSac");
                AppendTag(_strXml, _hoaDonRow, "KHO_NHAN_SAC", "KNSac");
                AppendTag(_strXml, _hoaDonRow, "DIA_CHI_KHO_NHAN_SAC", "DCKNSac");

                _strXml.Append("</VChuyen>");


                _strXml.Append("<NBan>");

                AppendTag(_strXml, _hoaDonRow, "BEN_BAN_TEN_DV", "Ten");
                AppendTag(_strXml, _hoaDonRow, "BEN_BAN_MA_DV", "MST");
                AppendTag(_strXml, _hoaDonRow, "BEN_BAN_DIA_CHI", "DChi");

                _strXml.Append("</NBan>");



                #region hang hoa dich vu
                // hang hoa dich vu
                if (dsHoadon_chiTiet.Tables[0].Rows.Count > 0)
                {
                    // DSHHDVu is written only when detail rows exist; with none, the goods section
                    // is left out entirely rather than written empty.
                    _strXml.Append("<DSHHDVu>");

                    foreach (DataRow dr in dsHoadon_chiTiet.Tables[0].Rows)
                    {
                        // Each detail row becomes one HHDVu, and a row whose columns are all empty
                        // still gives an empty HHDVu.
                        _strXml.Append("<HHDVu>");

                        AppendTag(_strXml, dr, "MODEL_CODE", "ModelCode");
                        AppendTag(_strXml, dr, "TYPE_CODE", "TypeCode");
                        AppendTag(_strXml, dr, "OPTION_CODE", "OptionCode");
                        AppendTag(_strXml, dr, "MAU_XE", "MXe");
                        AppendTag(_strXml, dr, "SO_LUONG", "SLuong");
                        AppendTag(_strXml, dr, "SO_KHUNG", "SKhung");
                        AppendTag(_strXml, dr, "SO_MAY", "SMay");
                        AppendTag(_strXml, dr, "TEM_CNXX", "TCNXXuat");
                        AppendTag(_strXml, dr, "SO_CONTAINER", "SoContainer");
                        AppendTag(_strXml, dr, "TEN_HANG", "THang");
                        AppendTag(_strXml, dr, "PART_NUMBER", "PartNumber");
                        AppendTag(_strXml, dr, "TYPE_PIN", "LoaiPin");
                        AppendTag(_strXml, dr, "SERIAL_PIN", "SerialPin");
                        AppendTag(_strXml, dr, "NGAY_SAN_XUAT", "NSXPin");
                        AppendTag(_strXml, dr, "NHA_SAN_XUAT", "NhaSXPin");
                        AppendTag(_strXml, dr, "SERIAL", "PartSerial");
                        AppendTag(_strXml, dr, "MA_SO_XE", "MSXe");
                        AppendTag(_strXml, dr, "LOAI_HANG_HOA", "LHang");
                        AppendTag(_strXml, dr, "CHUNG_LOAI_XE", "CLXe");
                      
                        AppendTag(_strXml, dr, "QUANTITY_CARTON", "QuantityCarton");
                        AppendTag(_strXml, dr, "QUANTITY_CASE", "QuantityCase");
                        AppendTag(_strXml, dr, "QUANTITY_BATTERY", "QuantityBattery");
                        AppendTag(_strXml, dr, "QUANTITY_TIRE", "QuantityTire");
                        AppendTag(_strXml, dr, "TOTAL_MEASUREMENT", "TotalMeasurement");
                       
                        AppendTag(_strXml, dr, "TOTAL_WEIGHT", "TotalWeight");

                        _strXml.Append("</HHDVu>");
                    }
                    _strXml.Append("</DSHHDVu>");
                }
                #endregion

                _strXml.Append("</NDHDon>");
                _strXml.Append("</DLHDon>");


                // The indexer returns DBNull rather than null for a missing value, so an empty
                // SO_BIEN_LAI reaches the barcode call as "".
                string _codeBarcode = Xml_Helper.GenerateBarcodeBase64(_hoaDonRow["SO_BIEN_LAI"]?.ToString());
                // The barcode sits outside DLHDon, directly under HDon, and its value is appended
                // without ConvertXMLData.
                _strXml.Append("<BarCode>" + _codeBarcode + "</BarCode>");

              
  
                _strXml.Append("</HDon>");

                // Load xml
                XmlDocument xDoc = new XmlDocument();
                // Parsing here throws on malformed output, which the catch turns into an empty
                // return with error set.
                xDoc.LoadXml(_strXml.ToString());

                return xDoc.OuterXml;
                #endregion
            }
            catch (Exception ex)
            {
                error = MsgLib.LoiXuatHoaDon;
                error.Description = ex.Message;
                return "";
            }
            finally
            {
                if (isSuDungTran == 0)
                    connection.Close();
                Thread.CurrentThread.CurrentCulture = culturetemp;
            }
        }

        /// <summary>
        /// Reads the column and converts it to text, where DBNull becomes "", then escapes it with
        /// ConvertXMLData and appends &lt;tag&gt;value&lt;/tag&gt; only when the result is
        /// non-empty. Values are not trimmed, so whitespace-only data still produces a tag, and a
        /// column missing from the row throws ArgumentException to the calling builder.
        /// </summary>
        private static void AppendTag(StringBuilder sb, DataRow row, string col, string tagName)
        {
            string val = Common.ConvertXMLData(row[col]?.ToString());
            if (!string.IsNullOrEmpty(val))
                sb.Append($"<{tagName}>{val}</{tagName}>");
        }
    }

}
