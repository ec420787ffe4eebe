/*
 * Builds one electronic invoice as an XML string from a master DataSet, whose first row supplies
 * the header, buyer and grand totals, and a detail DataSet, whose rows become goods lines. It
 * reads an XML version and the active non-negative VAT rates from the database over the caller's
 * connection. The adjustment state in TRANG_THAI_DIEU_CHINH sets the signs of line amounts and
 * totals, and VAT codes group the lines into per-rate subtotals. The markup is built as text,
 * stripped of invalid characters and parsed with XmlDocument. The thread culture is switched to
 * en-US for the whole run and restored on every exit path.
 */
using System;
using System.Text;
using System.Xml;
using System.Data.SqlClient;
using System.Data;
using Ict.HDDT.DA;

namespace HoaDonBangKeToXML
{
    using Common = global::Common.Common;
    public static partial class XmlHoaDonDienTu_TT68
    {
        public static String MaSoThue = "";
        /// <summary>
        /// Builds the invoice XML from the first master row and all detail rows. It returns "", with
        /// error set, on empty input or on any failure.
        /// </summary>
        public static string CreateHDDTXMLFromImporHVNtXml_TT123(DataSet dsMaster, DataSet dsDetail, ref MsgError error, SqlConnection connection)
        {
            // The current culture is saved so the finally block can put it back, including after
            // the early returns below.
            var Default_Culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // With en-US, double and decimal ToString write a '.' decimal separator, and
            // Convert.ToDateTime parses string dates the same way whatever the machine locale is.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            try
            {

                // The connection is opened if needed and never closed here, so after the call it
                // can be left open.
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                // An empty master or detail set returns "" with error set, as a failure does.
                if (dsMaster == null || dsMaster.Tables[0].Rows.Count <= 0)
                {
                    // Null or table-less input is not caught here: reading Tables[0] throws, and
                    // the catch block returns "" with the same error.
                    error = MsgLib.LoiXuatHoaDon;
                    return "";
                }

                // Fixed at "01", so every ma_hd check below behaves as for that type, and the
                // HTTToan, TSuat and TToan sections are always written.
                string ma_hd = "01";

                //récord chính
                DataRow row_chung = dsMaster.Tables[0].Rows[0];

                // Checked before any XML is built, so the detail section below always has at least
                // one row.
                if (dsDetail == null || dsDetail.Tables[0].Rows.Count <= 0)
                {
                    error = MsgLib.LoiXuatHoaDon;
                    return "";
                }

                // If this query returns no row, Rows[0] throws and the call ends in the catch
                // block. An empty or null value falls back to 2.0.0 at the PBan element.
                string sqlPBan = "select PHIEN_BAN_XML from SLOAI_HOA_DON where MA_LOAI_HOA_DON = '01'";
                DataTable dtPBan = SqlHelper.ExecuteDataset(connection, CommandType.Text, sqlPBan).Tables[0];

                string PBAN_XML = Common.CheckNullString(dtPBan.Rows[0]["PHIEN_BAN_XML"]);

                // Only active GTGT rates of zero or more come back, in ascending order, and that
                // order sets the order of the per-rate LTSuat blocks below.
                string sqlMaVAT = "SELECT VAT FROM STHUE where LOAI = 'GTGT' and isnull(IS_SU_DUNG,0)=1 and isnull(VAT,0)>=0 order by  VAT ";

                DataTable dtMaVAT = SqlHelper.ExecuteDataset(connection, CommandType.Text, sqlMaVAT).Tables[0];

                // The payment-method name is used, and the code only when the name is empty.
                string pt_thanh_toan = Common.CheckNullString(dsMaster.Tables[0].Rows[0]["TEN_HINHTHUCTT"]) == "" ? Common.CheckNullString(dsMaster.Tables[0].Rows[0]["MA_HINHTHUCTT"]) : Common.CheckNullString(dsMaster.Tables[0].Rows[0]["TEN_HINHTHUCTT"]);

                #region tạo xml
                string tenhoadon = "Hóa đơn giá trị gia tăng";
                StringBuilder sNoiDung = new StringBuilder("");
                sNoiDung.Append("<?xml version='1.0' encoding='utf-8'?>");
                sNoiDung.Append("<HDon>");
                sNoiDung.Append("<DLHDon Id='data123'>");
                #region Thông tin chung của hóa đơn

                sNoiDung.Append("<TTChung>");
                if (!string.IsNullOrEmpty(PBAN_XML))
                    sNoiDung.Append("<PBan>" + PBAN_XML.Trim() + "</PBan>");
                else
                    sNoiDung.Append("<PBan>2.0.0</PBan>");
                sNoiDung.Append("<THDon>" + tenhoadon + "</THDon>");
                sNoiDung.Append("<KHMSHDon>1</KHMSHDon>");
                // The series uses the current clock year, not the invoice date; a year ending in
                // 25 gives K25TKK.
                sNoiDung.Append("<KHHDon>K" + DateTime.Now.ToString("yy") + "TKK</KHHDon>");
                sNoiDung.Append("<SHDon>1</SHDon>");
                // An empty value still writes an empty NLap element instead of leaving it out.
                if (row_chung["NGAY_TAO_HOA_DON_BILL"].ToString() != "")
                    sNoiDung.Append("<NLap>" + System.Convert.ToDateTime(row_chung["NGAY_TAO_HOA_DON_BILL"]).ToString("yyyy-MM-dd") + "</NLap>");
                else
                    sNoiDung.Append("<NLap></NLap>");

                // The comparison ignores case, so "vnd" also gets rate 1. For other currencies
                // TY_GIA is rounded to two places, so 23456.789 becomes 23456.79.
                if (row_chung["MA_NT"].ToString().ToUpper() == "VND")
                {
                    sNoiDung.Append("<DVTTe>VND</DVTTe>");
                    sNoiDung.Append("<TGia>1</TGia>");

                }
                else
                {
                    sNoiDung.Append("<DVTTe>" + row_chung["MA_NT"].ToString() + "</DVTTe>");
                    sNoiDung.Append("<TGia>" + Math.Round(Common.CheckNullNumber(row_chung["TY_GIA"]), 2).ToString() + "</TGia>");
                }

                if (ma_hd != "05" && ma_hd != "06")
                {
                    sNoiDung.Append("<HTTToan>" + Common.ConvertXMLData(pt_thanh_toan) + "</HTTToan>");
                }
                #region MSTTCGP - mã số thuế của doanh nghiệp cung cấp giải pháp HDDT
                // Fixed value, not taken from any input.
                sNoiDung.Append("<MSTTCGP>0000000001</MSTTCGP>");
                #endregion
                #region Xử lý xuất hóa đơn điều chỉnh
                //5-Hàng hóa bị hủy, giảm giá, trả lại; hoặc bị sai về thuế suất, giá
                //9-Hóa đơn bị hủy
                int TrangThaiHD = Common.CheckNullInt(row_chung["TRANG_THAI_DIEU_CHINH"]);
                sNoiDung.Append("</TTChung>");
                #endregion
                #endregion
                #region nội dung hóa đơn
                sNoiDung.Append("<NDHDon>");
                sNoiDung.Append("<NBan>");
                // The seller block holds fixed literal values and does not read the master row.
                sNoiDung.Append("<Ten>CONG TY MAU</Ten>");
                sNoiDung.Append("<MST>0000000000</MST>");
                sNoiDung.Append("<DChi>Số 1 Đường Mẫu, Quận Mẫu</DChi>");
                sNoiDung.Append("<SDThoai>0000000000</SDThoai>");
                sNoiDung.Append("<STKNHang>0000000000</STKNHang>");
                sNoiDung.Append("<TNHang>0000000000</TNHang>");
                sNoiDung.Append("<Fax>0000000000</Fax>");
                sNoiDung.Append("</NBan>");
                sNoiDung.Append("<NMua>");

                // The buyer name is trimmed once and written twice, as Ten and as HVTNMHang, and
                // both are left out when it is blank.
                string benmua_ten = row_chung["BEN_MUA_TEN_KHACH_HANG"].ToString();
                if (!string.IsNullOrEmpty(benmua_ten.Trim()))
                    sNoiDung.Append("<Ten>" + Common.ConvertXMLData(benmua_ten.Trim()) + "</Ten>");
                // This check runs on the untrimmed value, so a value of only spaces still writes
                // an empty MST element.
                if (!string.IsNullOrEmpty(row_chung["BEN_MUA_MA_DV"].ToString())) //ít khi cấp 2 này lấy Mã số thuế
                    sNoiDung.Append("<MST>" + Common.ConvertXMLData(row_chung["BEN_MUA_MA_DV"].ToString().Trim()) + "</MST>");
                if (!string.IsNullOrEmpty(row_chung["BEN_MUA_DIA_CHI"].ToString()))
                    sNoiDung.Append("<DChi>" + Common.ConvertXMLData(row_chung["BEN_MUA_DIA_CHI"].ToString().Replace("\n", "")) + "</DChi>");
                if (!string.IsNullOrEmpty(row_chung["BEN_MUA_MA"].ToString())) //lấy mã khách hàng
                    sNoiDung.Append("<MKHang>" + Common.ConvertXMLData(row_chung["BEN_MUA_MA"].ToString().Trim().Replace("\n", "")) + "</MKHang>");
                if (!string.IsNullOrEmpty(benmua_ten.Trim()))
                    sNoiDung.Append("<HVTNMHang>" + Common.ConvertXMLData(benmua_ten.Trim().Replace("\n", "")) + "</HVTNMHang>");
                sNoiDung.Append("</NMua>");
                bool bHasHangHoa = false;
                #region chi tiết hóa đơn

                // The earlier empty-detail return makes this branch always taken.
                if (dsDetail.Tables[0].Rows.Count > 0)
                {
                    sNoiDung.Append("<DSHHDVu>");
                    foreach (DataRow row in dsDetail.Tables[0].Rows)
                    {
                        sNoiDung.Append("<HHDVu>");
                        // Sign multiplier for quantity, price and amount. In state 5 a non-zero
                        // IS_DIEU_CHINH replaces it, so -1 flips the line. In state 9 it is forced
                        // to -1.
                        int reverse_pos = 1;
                        if (TrangThaiHD == 5)
                        {
                            if (Common.CheckNullInt(row["IS_DIEU_CHINH"]) != 0)
                                reverse_pos = Common.CheckNullInt(row["IS_DIEU_CHINH"]);
                        }
                        else if (TrangThaiHD == 9)
                            reverse_pos = -1;

                        string TChat = "1";//hàng hóa thường
                        // The text comparison matches only the exact string "-1". In states 5 and
                        // 9 such a line keeps TChat 1.
                        if (row["IS_DIEU_CHINH"].ToString() == "-1" && ((TrangThaiHD != 5) && (TrangThaiHD != 9)))
                        {
                            TChat = "3"; //hàng hóa ghi ở dòng sau là giảm giá cho hàng hóa mua ở dòng trên
                        }
                        // In state 9 every line is negated and typed 1, whatever IS_DIEU_CHINH
                        // holds.
                        if (TrangThaiHD == 9 && TChat != "4")
                        {
                            //dòng giảm giá có thể bị mất TRANG_THAI_DIEU_CHINH khi khách hàng phát hành HD khác 
                            reverse_pos = -1;
                            TChat = "1";
                        }
                        // This is evaluated before the state-5 override below, so any detail row
                        // sets the flag.
                        if (TChat != "4")
                            bHasHangHoa = true;
                        // A state-5 invoice with a zero grand total turns every line into TChat 4.
                        if (TrangThaiHD == 5 && (Common.CheckNullNumber(row_chung["TONG_THANH_TOAN"]) == 0))
                            TChat = "4"; //thông tin mô tả
                        sNoiDung.Append("<TChat>" + TChat + "</TChat>");//template

                        if (row["STT"].ToString() != "")
                            sNoiDung.Append("<STT>" + row["STT"].ToString() + "</STT>");//template
                        if (!string.IsNullOrEmpty(row["MA_HANG"].ToString().Trim()))
                            sNoiDung.Append("<MHHDVu>" + Common.ConvertXMLData(row["MA_HANG"].ToString().Trim()) + "</MHHDVu>");
                        sNoiDung.Append("<THHDVu>" + Common.ConvertXMLData(row["TEN_HANG"].ToString().Trim()) + "</THHDVu>");
                        string ma_dvt = row["MA_DVT"].ToString().Trim();//đơn vị tính có mã hàng hóa nhưng không tìm dc tên đvt=> bắt buộc điền tên đvt
                        //nếu không có tên dvt ma_dvt sẽ bị trống              
                        if (!string.IsNullOrEmpty(ma_dvt))
                            sNoiDung.Append("<DVTinh>" + Common.ConvertXMLData(ma_dvt) + "</DVTinh>");
                        // The positive test runs before the sign is applied. A quantity of 2.5 in
                        // state 9 is written as -2.5, while zero or negative quantities are left
                        // out.
                        if (Common.CheckNullNumber(row["SO_LUONG"]) > 0)
                            sNoiDung.Append("<SLuong>" + (Math.Round(Common.CheckNullNumber(row["SO_LUONG"]), 6) * reverse_pos).ToString() + "</SLuong>");
                        if (Common.CheckNullNumber(row["DON_GIA"]) > 0)
                            sNoiDung.Append("<DGia>" + (Math.Round(Common.CheckNullNumber(row["DON_GIA"]), 6) * reverse_pos).ToString() + "</DGia>");
                        double CK_MAT_HANG = 0;
                        // CK_MAT_HANG is 0, so this is THANH_TIEN times the sign, rounded to six
                        // places with Math.Round's default to-even midpoint rule. For example,
                        // 1000.1234567 with sign -1 gives -1000.123457.
                        sNoiDung.Append("<ThTien>" + Math.Round(Common.CheckNullNumber(row["THANH_TIEN"]) * reverse_pos + CK_MAT_HANG * reverse_pos, 6).ToString() + "</ThTien>");
                        if (ma_hd == "01" || ma_hd == "03")
                        {

                            string sTSuat = "KHAC";
                            // Mapping: 0 or more gives that percent, such as "10%"; -1 gives KCT;
                            // -2 gives KKKNT; any other negative value gives KHAC.
                            int vat_tax = Common.CheckNullInt(row["VAT"]);
                            if (vat_tax >= 0)
                            {
                                sTSuat = vat_tax.ToString() + "%";
                            }
                            else if (vat_tax == -1) sTSuat = "KCT";
                            else if (vat_tax == -2) sTSuat = "KKKNT";
                            sNoiDung.Append("<TSuat>" + sTSuat + "</TSuat>");//template
                        }
                        sNoiDung.Append("</HHDVu>");
                    }
                    sNoiDung.Append("</DSHHDVu>");
                }
                #endregion

                #region thành tiền theo thuế
                if (ma_hd != "05" && ma_hd != "06")
                {
                    // reverse_pos_tien stays 1 throughout, so every total keeps the sign it has
                    // after the state 9 absolute-value step.
                    int reverse_pos_tien = 1;
                    sNoiDung.Append("<TToan>");
                    if (ma_hd == "01" || ma_hd == "03" || ma_hd == "11")
                    {
                        // The rate breakdown is left out only for a state-5 invoice with no goods
                        // lines. Because of the earlier return, that cannot happen here.
                        if (TrangThaiHD != 5 ||// kiem tra
                            (TrangThaiHD == 5 && dsDetail.Tables[0].Rows.Count > 0 && bHasHangHoa))//phát hành HĐ Điều chỉnh toàn phần
                        {
                            sNoiDung.Append("<THTTLTSuat>");
                            // A DataTable filter expression selects the lines coded -2. Their
                            // amounts are summed with the state-5 sign only.
                            DataRow[] rTuongUngThue = dsDetail.Tables[0].Select("VAT=-2");
                            if (rTuongUngThue.Length > 0)
                            {
                                decimal TienHang = 0;
                                for (int k = 0; k < rTuongUngThue.Length; k++)
                                {
                                    int reverse_pos = 1;
                                    if (TrangThaiHD == 5)
                                    {
                                        if (Common.CheckNullInt(rTuongUngThue[k]["IS_DIEU_CHINH"]) != 0)
                                            reverse_pos = Common.CheckNullInt(rTuongUngThue[k]["IS_DIEU_CHINH"]);
                                    }

                                    TienHang += Common.CheckNullNumberD(rTuongUngThue[k]["THANH_TIEN"]) * reverse_pos;
                                }
                                sNoiDung.Append("<LTSuat><TSuat>KKKNT</TSuat>");
                                // In state 9 the sum is written as an absolute value, so lines of
                                // 500 and -200 give 300. Tax is fixed at 0 for this group.
                                sNoiDung.Append("<ThTien>" + Math.Round(((TrangThaiHD == 9) ? Math.Abs(TienHang) : TienHang) * reverse_pos_tien, 6).ToString() + "</ThTien>");
                                sNoiDung.Append("<TThue>0</TThue>");
                                sNoiDung.Append("</LTSuat>");
                            }

                            // The same summing is done for lines coded -1, which are written as
                            // KCT with zero tax.
                            rTuongUngThue = dsDetail.Tables[0].Select("VAT=-1");
                            if (rTuongUngThue.Length > 0)
                            {
                                decimal TienHang = 0;
                                for (int k = 0; k < rTuongUngThue.Length; k++)
                                {
                                    int reverse_pos = 1;
                                    if (TrangThaiHD == 5)
                                    {
                                        if (Common.CheckNullInt(rTuongUngThue[k]["IS_DIEU_CHINH"]) != 0)
                                            reverse_pos = Common.CheckNullInt(rTuongUngThue[k]["IS_DIEU_CHINH"]);
                                    }

                                    TienHang += Common.CheckNullNumberD(rTuongUngThue[k]["THANH_TIEN"]) * reverse_pos;
                                }
                                sNoiDung.Append("<LTSuat><TSuat>KCT</TSuat>");
                                sNoiDung.Append("<ThTien>" + Math.Round(((TrangThaiHD == 9) ? Math.Abs(TienHang) : TienHang) * reverse_pos_tien, 6).ToString() + "</ThTien>");
                                sNoiDung.Append("<TThue>0</TThue>");
                                sNoiDung.Append("</LTSuat>");

                            }

                            #region Thế giá trị gia tăng
                            // One LTSuat block is written per active rate that has matching lines.
                            // A detail VAT value that is not in that list, such as a negative code
                            // other than -1 or -2, adds to no subtotal here.
                            for (int t = 0; t < dtMaVAT.Rows.Count; t++)
                            {
                                string ma_vat = dtMaVAT.Rows[t]["VAT"].ToString();
                                // The rate text goes straight into the filter, so rate 10 becomes
                                // "VAT=10".
                                rTuongUngThue = dsDetail.Tables[0].Select("VAT=" + ma_vat);
                                if (rTuongUngThue.Length > 0)
                                {
                                    decimal tong_tien_vat = 0, TienHang = 0;
                                    for (int k = 0; k < rTuongUngThue.Length; k++)
                                    {
                                        int reverse_pos = 1;
                                        if (TrangThaiHD == 5)
                                        {
                                            if (Common.CheckNullInt(rTuongUngThue[k]["IS_DIEU_CHINH"]) != 0)
                                                reverse_pos = Common.CheckNullInt(rTuongUngThue[k]["IS_DIEU_CHINH"]);
                                        }
                                        tong_tien_vat += Common.CheckNullNumberD(rTuongUngThue[k]["VAT_TIEN"]) * reverse_pos;
                                        TienHang += Common.CheckNullNumberD(rTuongUngThue[k]["THANH_TIEN"]) * reverse_pos;
                                    }
                                    sNoiDung.Append("<LTSuat><TSuat>" + ma_vat + "%</TSuat>");
                                    // Unlike the KKKNT and KCT groups, no absolute value is taken
                                    // for state 9 here. For example, lines of 1000 with tax 100
                                    // and 2000 with tax 200 give ThTien 3000 and TThue 300.
                                    sNoiDung.Append("<ThTien>" + Math.Round(TienHang * reverse_pos_tien, 6).ToString() + "</ThTien>");
                                    sNoiDung.Append("<TThue>" + Math.Round(tong_tien_vat * reverse_pos_tien, 6).ToString() + "</TThue>");
                                    sNoiDung.Append("</LTSuat>");
                                }
                            }
                            #endregion
                            sNoiDung.Append("</THTTLTSuat>");
                        }
                        double TONG_TIEN_HANG = Common.CheckNullNumber(row_chung["TONG_TIEN_HANG"]);
                        double TONG_VAT = 0;
                        // TONG_TIEN_THUE is used when the column exists. If it is 0, TONG_VAT plus
                        // TONG_VAT5 is used, so 0, 100 and 50 give 150. Without the column, only
                        // TONG_VAT is used.
                        if (dsMaster.Tables[0].Columns.Contains("TONG_TIEN_THUE"))
                        {
                            TONG_VAT = Common.CheckNullNumber(row_chung["TONG_TIEN_THUE"]);
                            if (TONG_VAT == 0)
                                TONG_VAT = Common.CheckNullNumber(row_chung["TONG_VAT"]) + Common.CheckNullNumber(row_chung["TONG_VAT5"]);
                        }
                        else
                        {
                            TONG_VAT = Common.CheckNullNumber(row_chung["TONG_VAT"]);
                        }
                        // In state 9 the header totals are written as absolute values, so -5000
                        // becomes 5000. In other states they keep their stored sign.
                        sNoiDung.Append("<TgTCThue>" + Math.Round(((TrangThaiHD == 9) ? Math.Abs(TONG_TIEN_HANG) : TONG_TIEN_HANG) * reverse_pos_tien, 6).ToString() + "</TgTCThue>");
                        sNoiDung.Append("<TgTThue>" + Math.Round(((TrangThaiHD == 9) ? Math.Abs(TONG_VAT) : TONG_VAT) * reverse_pos_tien, 6).ToString() + "</TgTThue>");
                    }
                    sNoiDung.Append("<TgTTTBSo>" + Math.Round(((TrangThaiHD == 9) ? Math.Abs(Common.CheckNullNumber(row_chung["TONG_THANH_TOAN"]))
                        : Common.CheckNullNumber(row_chung["TONG_THANH_TOAN"])) * reverse_pos_tien, 6).ToString() + "</TgTTTBSo>");//template
                    // This value is appended without ConvertXMLData, so its text goes into the XML
                    // exactly as stored.
                    sNoiDung.Append("<TgTTTBChu>" + row_chung["TONG_THANH_TOAN_BANG_CHU"].ToString() + "</TgTTTBChu>");//template
                    sNoiDung.Append("</TToan>");
                }
                #endregion
                sNoiDung.Append("</NDHDon>");
                #endregion
                #region lý do xuất hóa đơn
                // The TTKhac section always carries a single string entry with the fixed value
                // "HD".
                string loai_hien_thi = "HD";
                #region Thông tin khác
                sNoiDung.Append("<TTKhac>");
                sNoiDung.Append("<TTin><TTruong>Loại hiển thị</TTruong><KDLieu>string</KDLieu><DLieu>" + loai_hien_thi + "</DLieu></TTin>");
                sNoiDung.Append("</TTKhac>");
                #endregion
                #endregion
                sNoiDung.Append("</DLHDon>");
                sNoiDung.Append("</HDon>");
                #endregion
                string strXml = sNoiDung.ToString();

                // The string is passed by ref, so the cleaned text replaces strXml before it is
                // parsed.
                Common.RemoveAll_InvalidChar(ref strXml);


                XmlDocument xml = new XmlDocument();
                // Parsing checks that the assembled markup is well-formed. If it is not, LoadXml
                // throws and the catch block returns "".
                xml.LoadXml(strXml);

                return xml.OuterXml;
            }
            catch (Exception ex)
            {
                // Any exception, including missing columns or lookup rows, ends here. The error is
                // replaced and its Description gets the exception message.
                error = MsgLib.LoiXuatHoaDon;
                error.Description = ex.Message;
                return "";
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = Default_Culture;
            }
        }
        /// <summary>
        /// A plain holder for a flag and an XML string. The method above neither creates nor
        /// returns it.
        /// </summary>
        public class ThongTinOut
        {
            public bool IsTT68 { get; set; }
            public String XML_TT68 { get; set; }

        }
    }
}
