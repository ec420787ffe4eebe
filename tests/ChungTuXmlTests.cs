/*
 * Builds invoice, discount-list, delivery-slip, personal-income-tax voucher and registration-form
 * XML with the HoaDonBangKeToXML builders, from rows inserted through the SqlStandIn fixture or
 * from in-memory DataSets and objects. Each test parses the returned string with LINQ to XML and
 * compares element values by name, and some also pass it to clsValidXML.ValidationXML. The
 * constructor seeds shared lookup rows once per fixture instance. After that, each test inserts
 * rows under its own ids so that tests sharing the fixture do not collide. Failure paths use an id
 * with no row and expect an empty string plus a non-empty MsgError.Description.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EVTARO.ValidXML;
using HoaDonBangKeToXML;
using HoaDonBangKeToXML.ND_CP_2025_70;
using Xunit;

namespace Tests
{
    // HoaDonBangKeToXML's import, discount-list, delivery-slip, income-tax and registration-form
    // builders, called as a caller calls them on the SQL Server stand-in; EVTARO.ValidXML checks
    // what it covers.
    [Collection("Database")]
    public class ChungTuXmlTests : IClassFixture<SqlStandIn>
    {
        /// <summary>
        /// Seller unit code: the SDONVI row's MA_DV and the default seller code of the inserted
        /// invoices. Assertions compare the seller MST in the output against it.
        /// </summary>
        const string MaDv = "0100000002";
        /// <summary>
        /// Remembers which fixture instance has already been seeded. xUnit builds a new test-class
        /// instance for every test but shares one class fixture, so without this check the lookup
        /// rows would be inserted again before each test.
        /// </summary>
        static SqlStandIn daNap;
        readonly SqlStandIn db;

        public ChungTuXmlTests(SqlStandIn db)
        {
            this.db = db;
            // Already seeded: the lookup rows are there, so only the db field is set.
            if (daNap == db) return;
            daNap = db;
            // Invoice type 01 with its XML version, the type every inserted invoice row uses.
            db.Insert("SLOAI_HOA_DON", new { MA_LOAI_HOA_DON = "01", TEN_LOAI_HOA_DON = "Hóa đơn giá trị gia tăng", PHIEN_BAN_XML = "2.1.0" });
            // The int array's elements are converted to double. This gives three STHUE rates, 0, 5
            // and 10, all flagged for XML and in use; the HVN test expects tax groups in this
            // table's rate order.
            foreach (double v in new[] { 0, 5, 10 })
                db.Insert("STHUE", new { VAT = v, IS_XML = 1, LOAI = "GTGT", IS_SU_DUNG = 1 });
            // Unit code C, the default DON_VI_TINH of every imported line.
            db.Insert("SDVT", new { MA_DVT = "C", TEN_DVT = "Cái" });
            db.Insert("SDONVI", new { MA_DV = MaDv, EMAIL = "ban@congtya.vn" });
        }

        /// <summary>
        /// Merges the public properties of two objects into a column map, reading a and then b. A
        /// later value replaces an earlier one of the same name, and a null argument is skipped.
        /// For example, HoaDonNhap's TRANG_THAI_DIEU_CHINH of 1 becomes 5 when hd carries 5.
        /// </summary>
        static Dictionary<string, object> Gop(object a, object b)
        {
            var d = new Dictionary<string, object>();
            foreach (var x in new[] { a, b })
                if (x != null)
                    foreach (var p in x.GetType().GetProperties()) d[p.Name] = p.GetValue(x, null);
            return d;
        }

        /// <summary>
        /// Returns "" for valid XML and the validator's message otherwise, so Assert.Equal("", ...)
        /// prints the message when validation does not pass.
        /// </summary>
        static string HopLe(string xml)
        {
            string loi = "";
            return clsValidXML.ValidationXML(xml, ref loi) ? "" : loi;
        }

        /// <summary>
        /// Values of every descendant element with this name, in document order.
        /// </summary>
        static string[] Cac(string xml, string ten) => XDocument.Parse(xml).Descendants(ten).Select(x => x.Value).ToArray();

        /// <summary>
        /// Single throws on zero or several matches, so the assertion also checks that the element
        /// occurs exactly once.
        /// </summary>
        static string Mot(string xml, string ten) => Cac(xml, ten).Single();

        // TSuat -> ThTien/TThue of THTTLTSuat
        static Dictionary<string, string> ThueSuat(string xml) =>
            XDocument.Parse(xml).Descendants("LTSuat").ToDictionary(x => x.Element("TSuat").Value, x => x.Element("ThTien").Value + "/" + x.Element("TThue").Value);

        // A row of DHOADON_IMPORT_XML (seller code BEN_BAN_MA_SO_THUE, totals as the import file has them) and its lines.
        void HoaDonNhap(decimal id, object hd, params object[] hang)
        {
            // Header defaults, with hd applied on top. CHECKGUID is "G" plus the id (id 1 gives
            // "G1"), which TuXmlNhap's reference must match, and SO_HOA_DON is the id as text.
            db.Insert("DHOADON_IMPORT_XML", Gop(new
            {
                DHOADON_IMPORT_XMLID = id, CHECKGUID = "G" + id, BEN_BAN_MA_SO_THUE = MaDv, MA_LOAI_HOA_DON = "01", HINH_THUC_THANH_TOAN = "TM/CK", MAU_SO_HOA_DON = "1",
                KY_HIEU_HOA_DON = "C25TAA", SO_HOA_DON = id.ToString(), NGAY_HOA_DON = new DateTime(2025, 6, 1), DONG_TIEN_THANH_TOAN = "VND", TY_GIA = 1m,
                TRANG_THAI_DIEU_CHINH = 1, BEN_BAN_TEN_DON_VI = "Công ty A", BEN_BAN_DIA_CHI = "Hà Nội", TONG_TIEN_THANH_TOAN_BANG_CHU = "Ba trăm hai mươi lăm nghìn đồng",
            }, hd));
            // Every line row gets the header id, unit C and a unit price of 100000; h can replace
            // any of these.
            foreach (var h in hang)
                db.Insert("DHOADON_IMPORT_XML_HANG", Gop(new { DHOADON_IMPORT_XMLID = id, DON_VI_TINH = "C", DON_GIA = 100000m }, h));
        }

        /// <summary>
        /// The line amount is sl × 100000 and the tax is sl × 1000 × rate, which is rate percent of
        /// the amount. For example, sl 2 at 10 gives 200000 and 20000, and sl -1 at 5 gives -100000
        /// and -5000.
        /// </summary>
        static object HangNhap(string ma, decimal sl, double vat) =>
            new { MA_HANG = ma, TEN_HANG = "Hàng " + ma, SO_LUONG = sl, THANH_TIEN = sl * 100000, VAT = vat, VAT_TIEN = sl * 1000 * (decimal)vat };

        /// <summary>
        /// Without a transaction this passes a new, unopened connection and a trailing flag of 0.
        /// With one it passes the transaction's connection, the transaction and 1. The remaining
        /// arguments are the buyer's fields and the reference number. The address ends in a newline
        /// that the first test expects to be dropped.
        /// </summary>
        string TuXmlNhap(decimal id, string soThamChieu, ref MsgError e, SqlTransaction tran = null) =>
            XmlHoaDonDienTu_TT68.CreateHDDTXMLFromImportXml_TT123(id, ref e, tran?.Connection ?? new SqlConnection(db.ConnectionString), "", "0100000003", "Hải Phòng\n", "Ông B",
                "Công ty B", "b@congtyb.vn", "", "", "", "KH1", "0900000000", soThamChieu, tran, tran == null ? 0 : 1);

        [Fact]
        public void HoaDonTuXmlNhap_NguoiMuaTuThamSo_ThueTheoDong()
        {
            // The header tax of 25000 equals the lines' 20000 (H1: 2 × 10%) plus 5000 (H2: 1 ×
            // 5%).
            HoaDonNhap(1, new { TIEN_THUE_VAT = 25000m, TONG_TIEN_HANG = 300000m, TONG_TIEN_THANH_TOAN = 325000m }, HangNhap("H1", 2, 10), HangNhap("H2", 1, 5));
            var e = new MsgError();
            // Reference G1 matches the row's CHECKGUID.
            string xml = TuXmlNhap(1, "G1", ref e);

            Assert.Equal("", HopLe(xml));
            // The seller's block precedes the buyer's, so the first Ten and MST belong to the
            // seller.
            Assert.Equal(new[] { "Công ty A", MaDv }, new[] { Cac(xml, "Ten")[0], Cac(xml, "MST")[0] });
            // Buyer children in output order: name, tax code, address with its newline gone,
            // customer code, phone, contact person.
            Assert.Equal(new[] { "Công ty B", "0100000003", "Hải Phòng", "KH1", "0900000000", "Ông B" },
                XDocument.Parse(xml).Descendants("NMua").Single().Elements().Select(x => x.Value));
            Assert.Equal("TM/CK", Mot(xml, "HTTToan"));
            // no 5% tax total in the import row: the 5% group is summed from its lines
            Assert.Equal("100000/5000", ThueSuat(xml)["5%"]);
            // Pre-tax, tax and grand totals are taken from the header row.
            Assert.Equal(new[] { "300000", "25000", "325000" }, new[] { Mot(xml, "TgTCThue"), Mot(xml, "TgTThue"), Mot(xml, "TgTTTBSo") });

            // Same row, but with a reference that differs from its CHECKGUID G1.
            e = new MsgError();
            Assert.Equal("", TuXmlNhap(1, "G2", ref e));
            Assert.False(string.IsNullOrEmpty(e.Description));
        }

        [Fact]
        public void HoaDonTuXmlNhap_DieuChinh_TimHoaDonGocVaDauDong()
        {
            // the original, found by form, symbol, number and the seller's code
            db.Insert("DHOADON", new { DHOADONID = 20m, BEN_BAN_MA_DV = MaDv, MAU_SO = "1", KY_HIEU = "C25TAA", SO_HOA_DON = "9", IS_TT68 = 3 });
            // State 5 with the original's form, symbol, number and date. The header totals are
            // negative and match the lines' net at 10%.
            var goc = new { TRANG_THAI_DIEU_CHINH = 5, MAU_SO_GOC = "1", KY_HIEU_GOC = "C25TAA", SO_HOA_DON_GOC = "9", NGAY_HOA_DON_GOC = new DateTime(2025, 5, 2),
                TIEN_THUE_VAT = -10000m, TONG_TIEN_HANG = -100000m, TONG_TIEN_THANH_TOAN = -110000m };
            // H1: +2 and -1 merge into one increasing line; H2: a decrease
            HoaDonNhap(2, goc, HangNhap("H1", 2, 10), HangNhap("H1", -1, 10), HangNhap("H2", -2, 10));
            var e = new MsgError();
            string xml;
            // The connection is opened here and a transaction is begun, so the builder takes the
            // flag-1 path.
            using (var cn = new SqlConnection(db.ConnectionString))
            {
                cn.Open();
                using (var tran = cn.BeginTransaction())
                    xml = TuXmlNhap(2, "G2", ref e, tran);
                // The builder leaves the caller's connection open.
                Assert.Equal(ConnectionState.Open, cn.State);
            }

            Assert.Equal("", HopLe(xml));
            // The related-invoice block ends with the original's symbol, its number 9 and its date
            // in yyyy-MM-dd form.
            Assert.Equal(new[] { "2", "1", "1", "C25TAA", "9", "2025-05-02" },
                XDocument.Parse(xml).Descendants("TTHDLQuan").Single().Elements().Select(x => x.Value));
            // Keyed by product code. ToDictionary throws on a repeated key, so this also requires
            // the two H1 lines to come out as one line. Each value is quantity, amount and the
            // TCDChinh value, separated by slashes.
            var hang = XDocument.Parse(xml).Descendants("HHDVu").ToDictionary(x => x.Element("MHHDVu").Value,
                x => x.Element("SLuong").Value + "/" + x.Element("ThTien").Value + "/" + x.Descendants("TTin").First(t => t.Element("TTruong").Value == "TCDChinh").Element("DLieu").Value);
            // H1: +2 and -1 net to 1 × 100000, written positive with TCDChinh 1.
            Assert.Equal("1/100000/1", hang["H1"]);
            // H2: -2 is written as a positive 2 × 200000 with TCDChinh 2, so the sign moves into
            // that field.
            Assert.Equal("2/200000/2", hang["H2"]);
            // The 10% group keeps the signed net: 200000 - 100000 - 200000 = -100000, and 20000 -
            // 10000 - 20000 = -10000.
            Assert.Equal("-100000/-10000", ThueSuat(xml)["10%"]);
        }

        // A payment method and the seller's lookup URL with "&" are written escaped.
        [Fact]
        public void HoaDonTuXmlNhap_KyTuDacBietTrongHinhThucTTVaUrl()
        {
            string url = "https://tracuu.congtya.vn/?mst=0100000005&ma=G3";
            // The lookup-site parameter is stored under a different seller code, which the header
            // below switches to, so the builder reads this row.
            db.Insert("SYSPARA", new { MA_DV = "0100000005", CODE = "URL_WEB_TRA_CUU", ECUSSTRING = url });
            // The "&" in the payment method and in the URL both need escaping for the XML to parse
            // and validate.
            HoaDonNhap(3, new { BEN_BAN_MA_SO_THUE = "0100000005", HINH_THUC_THANH_TOAN = "TM & CK", TIEN_THUE_VAT = 10000m, TONG_TIEN_HANG = 100000m, TONG_TIEN_THANH_TOAN = 110000m },
                HangNhap("H1", 1, 10));
            var e = new MsgError();
            string xml = TuXmlNhap(3, "G3", ref e);

            // XDocument.Parse unescapes entities, so the raw text is compared directly.
            Assert.Equal("", HopLe(xml));
            Assert.Equal("TM & CK", Mot(xml, "HTTToan"));
            Assert.Contains(url, Cac(xml, "DLieu"));
        }

        // State 9 with a reduced line: the unreduced 5% group, summed negative from its lines,
        // comes out negative like the reduced group.
        [Fact]
        public void HoaDonTuXmlNhap_Huy_ThueSuatGiamVaNhom5PhanTram()
        {
            // The header totals are positive: 5000 + 16000 and 100000 + 200000. H2 is at 10% with
            // IS_GIAM_TRU_30 = 20, and its tax of 16000 is 8% of 200000.
            HoaDonNhap(4, new { TRANG_THAI_DIEU_CHINH = 9, TIEN_THUE_VAT = 21000m, TONG_TIEN_HANG = 300000m, TONG_TIEN_THANH_TOAN = 321000m },
                HangNhap("H1", -1, 5), new { MA_HANG = "H2", TEN_HANG = "Hàng H2", SO_LUONG = 2m, THANH_TIEN = 200000m, VAT = 10.0, VAT_TIEN = 16000m, IS_GIAM_TRU_30 = 20 });
            var e = new MsgError();
            string xml = TuXmlNhap(4, "G4", ref e);

            // Both groups come out negative: the 5% group from H1's signed line, and the 8% group
            // holding the reduced H2 line.
            Assert.Equal(new[] { "-100000/-5000", "-200000/-16000" }, new[] { ThueSuat(xml)["5%"], ThueSuat(xml)["8%"] });
        }

        [Fact]
        public void BangKeChietKhau_HoaDonLienQuanVaTongCong()
        {
            // The original, whose tax in the list is TONG_VAT + TONG_VAT5 = 90000.
            db.Insert("DHOADON", new { DHOADONID = 30m, TONG_TIEN_HANG = 1000000m, TONG_VAT = 80000m, TONG_VAT5 = 10000m, TONG_THANH_TOAN = 1090000m });
            // The discount list: negative totals of its own and the list number and date it is
            // published under.
            db.Insert("DHOADON", new { DHOADONID = 31m, BEN_BAN_MA_DV = MaDv, BEN_BAN_TEN_DV = "Công ty A", BEN_BAN_DIA_CHI = "Hà Nội", BEN_MUA_TEN_DV = "Công ty B", BEN_MUA_MA_DV = "0100000003",
                TONG_TIEN_HANG = -50000m, TONG_TIEN_THUE = -5000m, TONG_THANH_TOAN = -55000m, SO_BANG_KE_LIEN_QUAN = "BK01", NGAY_BANG_KE_LIEN_QUAN = new DateTime(2025, 6, 30) });
            // one related invoice linked by id (its totals from DHOADON, tax from TONG_VAT + TONG_VAT5), one with its own totals
            db.Insert("DHOADON_DIEU_CHINH", new { DHOADONID = 31m, DHOADONID_GOC = 30m, TONG_TIEN_HANG_GOC = 1m, MAU_SO_GOC = "1", KY_HIEU_GOC = "C25TAA", SO_HOA_DON_GOC = "30", NGAY_HOA_DON_GOC = new DateTime(2025, 5, 1) });
            // A related invoice without DHOADONID_GOC, so its totals come from this row.
            db.Insert("DHOADON_DIEU_CHINH", new { DHOADONID = 31m, TONG_TIEN_HANG_GOC = 200000m, TONG_TIEN_THUE_GOC = 20000m, TONG_THANH_TOAN_GOC = 220000m,
                MAU_SO_GOC = "1", KY_HIEU_GOC = "C24TAA", SO_HOA_DON_GOC = "7", NGAY_HOA_DON_GOC = new DateTime(2024, 12, 1) });
            var e = new MsgError();
            // The no-transaction path on an unopened connection.
            string xml = XmlHoaDonDienTu_TT68.CreateHDDTXML_TT70_BangKeChietKhauTM(31, ref e, new SqlConnection(db.ConnectionString));
            using (var cn = new SqlConnection(db.ConnectionString))
            {
                cn.Open();
                using (var tran = cn.BeginTransaction())
                    Assert.Equal(xml, XmlHoaDonDienTu_TT68.CreateHDDTXML_TT70_BangKeChietKhauTM(31, ref e, cn, tran, 1));
            }

            var doc = XDocument.Parse(xml);
            // Header fields in order: version, list template code, list number, list date, then
            // seller name and code, then buyer name and code.
            Assert.Equal(new[] { "2.1.0", "01/BKCK", "BK01", "2025-06-30", "Công ty A", MaDv, "Công ty B", "0100000003" },
                new[] { "PBan", "KHMBKe", "SBKe", "NBKe", "NBan", "MSTNBan", "NMua", "MSTNMua" }.Select(t => doc.Descendants(t).First().Value));
            // The list's own negative totals, signs kept.
            Assert.Equal(new[] { "-50000", "-5000", "-55000" }, doc.Descendants("TTHDCKhau").Single().Elements().Select(x => x.Value));
            // The linked row shows DHOADON 30's 1000000, 90000 and 1090000, not its own
            // TONG_TIEN_HANG_GOC of 1. The second row shows its stored totals. The leading 1 and 2
            // follow insertion order.
            Assert.Equal(new[] { "1|C25TAA|30|2025-05-01|1000000|90000|1090000", "2|C24TAA|7|2024-12-01|200000|20000|220000" },
                doc.Descendants("HDLQuan").Select(h => string.Join("|", h.Elements().Where(x => x.Name != "KHMSHDCLQuan").Select(x => x.Value))));
            // Payment totals add up the related invoices: 1000000 + 200000, 90000 + 20000 and
            // 1090000 + 220000. The list's own negative totals are not included.
            Assert.Equal(new[] { "1200000", "110000", "1310000" }, doc.Root.Descendants("TToan").Single().Elements().Select(x => x.Value));

            e = new MsgError();
            // Id 39 has no row.
            Assert.Equal("", XmlHoaDonDienTu_TT68.CreateHDDTXML_TT70_BangKeChietKhauTM(39, ref e, new SqlConnection(db.ConnectionString)));
            Assert.False(string.IsNullOrEmpty(e.Description));
        }

        [Fact]
        public void PhieuGiaoHang_ChiTietTheoSttVaMaVach()
        {
            // Dispatch happens at 14:05:09, which the slip must render on a 12-hour clock with
            // AM/PM.
            db.Insert("DPGHANG", new { DPGHANGID = 40m, BEN_BAN_MA_DV = MaDv, BEN_BAN_TEN_DV = "Công ty A", MA_CN = "HN", NGAY_HOA_DON = new DateTime(2025, 6, 1), SO_BIEN_LAI = "BL0001",
                SO_PHIEU_GIAO_HANG = "PGH01", NGAY_XUAT_KHO = new DateTime(2025, 6, 1, 14, 5, 9), NGAY_NHAP_KHO = new DateTime(2025, 6, 2, 8, 0, 0), BEN_MUA_TEN_DV = "Đại lý B", TONG_SO_XE = 2 });
            // The slip's electronic row, in state 1.
            db.Insert("DPGHANG_DIEN_TU", new { DPGHANGID = 40m, TRANG_THAI_DIEU_CHINH = 1 });
            // STT 2 is inserted before STT 1, to show that details are ordered by STT and not by
            // insertion.
            db.Insert("DPGHANG_CHITIET", new { DPGHANGID = 40m, STT = 2, TEN_HANG = "Xe 2", SO_KHUNG = "K2", CHUNG_LOAI_XE = "Tay ga", SO_LUONG = 1 });
            db.Insert("DPGHANG_CHITIET", new { DPGHANGID = 40m, STT = 1, TEN_HANG = "Xe 1", SO_KHUNG = "K1", CHUNG_LOAI_XE = "Số", SO_LUONG = 1 });
            var e = new MsgError();
            string xml = XmlHoaDonDienTu_TT68.CreatePhieuGHXML_LorneRen_TT123(40, ref e, new SqlConnection(db.ConnectionString), "", false);

            var doc = XDocument.Parse(xml);
            // NXPhat is the dispatch time, 14:05:09 written as 02:05:09 PM.
            Assert.Equal(new[] { "PGH01", "2025-06-01", "BL0001", "2", "Đại lý B", "2025-06-01 02:05:09 PM" },
                new[] { "SPGHang", "NPGHang", "SBLai", "TSXe", "THead", "NXPhat" }.Select(t => doc.Descendants(t).Single().Value));
            // Each line: quantity, frame number, name, type.
            Assert.Equal(new[] { "1|K1|Xe 1|Số", "1|K2|Xe 2|Tay ga" }, doc.Descendants("HHDVu").Select(h => string.Join("|", h.Elements().Select(x => x.Value))));
            // BarCode holds a base64 image, which must decode to 300 × 100 pixels.
            using (var anh = Image.FromStream(new MemoryStream(Convert.FromBase64String(Mot(xml, "BarCode")))))
                Assert.Equal(new Size(300, 100), anh.Size);

            e = new MsgError();
            // Id 49 has no slip.
            Assert.Equal("", XmlHoaDonDienTu_TT68.CreatePhieuGHXML_LorneRen_TT123(49, ref e, new SqlConnection(db.ConnectionString), "", false));
            Assert.False(string.IsNullOrEmpty(e.Description));
        }

        /// <summary>
        /// A one-table DataSet whose columns come from space-separated names. VAT is typed int and
        /// the other columns are object. Each array is one row in column order, and with no arrays
        /// the table is empty.
        /// </summary>
        static DataSet Bang(string cot, params object[][] dong)
        {
            var t = new DataTable();
            foreach (var c in cot.Split(' ')) t.Columns.Add(c, c == "VAT" ? typeof(int) : typeof(object));
            foreach (var d in dong) t.Rows.Add(d);
            var ds = new DataSet();
            ds.Tables.Add(t);
            return ds;
        }

        /// <summary>
        /// A single master row with an empty payment name, code TM, TONG_TIEN_THUE of 0, and 20000
        /// + 5000 in TONG_VAT and TONG_VAT5.
        /// </summary>
        static DataSet MasterHVN(int trangThai) =>
            Bang("TEN_HINHTHUCTT MA_HINHTHUCTT NGAY_TAO_HOA_DON_BILL MA_NT TY_GIA TRANG_THAI_DIEU_CHINH BEN_MUA_TEN_KHACH_HANG BEN_MUA_MA_DV BEN_MUA_DIA_CHI BEN_MUA_MA TONG_THANH_TOAN TONG_TIEN_HANG TONG_TIEN_THUE TONG_VAT TONG_VAT5 TONG_THANH_TOAN_BANG_CHU",
                new object[] { "", "TM", new DateTime(2025, 6, 1), "VND", 1m, trangThai, "Công ty B", "0100000003", "Hải Phòng", "KH1", 325000m, 300000m, 0m, 20000m, 5000m, "Ba trăm hai mươi lăm nghìn đồng" });

        [Fact]
        public void HoaDonHVN_NhomThueSuatVaHoaDonHuy()
        {
            // Detail lines: 2 × 100000 at 10% and 1 × 100000 at 5%, the 10% line first.
            var chiTiet = Bang("IS_DIEU_CHINH STT MA_HANG TEN_HANG MA_DVT SO_LUONG DON_GIA THANH_TIEN VAT VAT_TIEN",
                new object[] { 0, 1, "H1", "Hàng 1", "Cái", 2m, 100000m, 200000m, 10, 20000m }, new object[] { 0, 2, "H2", "Hàng 2", "Cái", 1m, 100000m, 100000m, 5, 5000m });
            var e = new MsgError();
            using (var cn = new SqlConnection(db.ConnectionString))
            {
                // The connection is passed unopened.
                string xml = XmlHoaDonDienTu_TT68.CreateHDDTXMLFromImporHVNtXml_TT123(MasterHVN(1), chiTiet, ref e, cn);
                // The builder opened the connection and leaves it open; the using block disposes
                // it.
                Assert.Equal(ConnectionState.Open, cn.State);
                Assert.Equal("", HopLe(xml));
                // The name is empty, so the code TM is written.
                Assert.Equal("TM", Mot(xml, "HTTToan"));
                DataSet tenHinhThuc = MasterHVN(1);
                tenHinhThuc.Tables[0].Rows[0]["TEN_HINHTHUCTT"] = "Tiền mặt";
                // With a payment name set, the name is written instead of the code.
                Assert.Equal("Tiền mặt", Mot(XmlHoaDonDienTu_TT68.CreateHDDTXMLFromImporHVNtXml_TT123(tenHinhThuc, chiTiet, ref e, cn), "HTTToan"));
                // groups in STHUE's order of rates; the tax total is TONG_VAT + TONG_VAT5 when TONG_TIEN_THUE is 0
                Assert.Equal(new[] { "5%", "10%" }, ThueSuat(xml).Keys);
                // 5% comes before 10% although the details list 10% first.
                Assert.Equal(new[] { "100000/5000", "200000/20000" }, ThueSuat(xml).Values);
                // The tax of 25000 is TONG_VAT + TONG_VAT5, since TONG_TIEN_THUE is 0.
                Assert.Equal(new[] { "300000", "25000", "325000" }, new[] { Mot(xml, "TgTCThue"), Mot(xml, "TgTThue"), Mot(xml, "TgTTTBSo") });

                // a signed copy, its signature with the xmldsig prefix declared on the root, still passes
                string ky = xml.Replace("<HDon>", "<HDon xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">")
                    .Replace("</DLHDon>", "</DLHDon><DSCKS><NBan><ds:Signature><ds:SignedInfo /></ds:Signature></NBan></DSCKS>");
                Assert.Equal("", HopLe(ky));

                // a cancelled invoice (9): lines negated, totals as absolute values
                xml = XmlHoaDonDienTu_TT68.CreateHDDTXMLFromImporHVNtXml_TT123(MasterHVN(9), chiTiet, ref e, cn);
                // Quantity, price and amount of every line are negated.
                Assert.Equal(new[] { "-2/-100000/-200000", "-1/-100000/-100000" },
                    XDocument.Parse(xml).Descendants("HHDVu").Select(h => h.Element("SLuong").Value + "/" + h.Element("DGia").Value + "/" + h.Element("ThTien").Value));
                // The grand total stays positive at 325000.
                Assert.Equal("325000", Mot(xml, "TgTTTBSo"));

                e = new MsgError();
                // A master table with no rows gives "".
                Assert.Equal("", XmlHoaDonDienTu_TT68.CreateHDDTXMLFromImporHVNtXml_TT123(Bang("MA_NT"), chiTiet, ref e, cn));
                Assert.False(string.IsNullOrEmpty(e.Description));
            }
        }

        // A foreign-currency bill keeps its currency and rate; a payment name with "&" is escaped.
        [Fact]
        public void HoaDonHVN_NgoaiTeVaHinhThucTT()
        {
            DataSet master = MasterHVN(1);
            // Currency code and rate are taken from the master row as given.
            master.Tables[0].Rows[0]["MA_NT"] = "USD";
            master.Tables[0].Rows[0]["TY_GIA"] = 25450m;
            // The "&" must be escaped for the XML to parse.
            master.Tables[0].Rows[0]["TEN_HINHTHUCTT"] = "Tiền mặt & chuyển khoản";
            var chiTiet = Bang("IS_DIEU_CHINH STT MA_HANG TEN_HANG MA_DVT SO_LUONG DON_GIA THANH_TIEN VAT VAT_TIEN", new object[] { 0, 1, "H1", "Hàng 1", "Cái", 1m, 100m, 100m, 10, 10m });
            var e = new MsgError();
            using (var cn = new SqlConnection(db.ConnectionString))
            {
                string xml = XmlHoaDonDienTu_TT68.CreateHDDTXMLFromImporHVNtXml_TT123(master, chiTiet, ref e, cn);
                Assert.Equal(new[] { "USD", "25450", "Tiền mặt & chuyển khoản" }, new[] { Mot(xml, "DVTTe"), Mot(xml, "TGia"), Mot(xml, "HTTToan") });
            }
        }

        // The voucher's and the forms' serializers are made once: more calls add no generated
        // assembly.
        [Fact]
        public void ChungTuVaToKhai_BoTuanTuHoaDungMotLan()
        {
            // Counts the dynamic assemblies named Microsoft.GeneratedCode, which XmlSerializer
            // emits when it generates a serializer.
            Func<int> soAssembly = () => AppDomain.CurrentDomain.GetAssemblies().Count(a => a.IsDynamic && a.GetName().Name == "Microsoft.GeneratedCode");
            var banBan = new XmlThongTu78_NghiDinh123.NBan { Ten = "Công ty A", MST = MaDv };
            var phienBan = new List<HoaDonBangKeToXML.TT78_ND123.Xml_VersionHelper.VersionTruyenNhan>();
            string loi;
            // The first pass may add assemblies. From the second pass on, the count must stay
            // unchanged across both calls.
            for (int i = 0; i < 3; i++)
            {
                int truoc = soAssembly();
                Assert.NotEqual("", Xml_CTuThueTNCN.CreateDataTemp("CTT56", "AB/25E", new DateTime(2025, 6, 1), banBan, "Hà Nội", out loi));
                // The overload without a connection. Trans must be true for the form to be built.
                Assert.True(Xml_Helper.MakeStringXML(phienBan, Xml_Helper.LOAI_TO_KHAI.TO_KHAI_CTDT, new Xml_ToKhai_CTDT.TKhai()).Trans);
                if (i > 0)
                    Assert.Equal(truoc, soAssembly());
            }
        }

        [Fact]
        public void ChungTuThueTNCN_VaMau()
        {
            // The buyer name contains "&", and the receiving code TC50 later shows up as "Mã TC".
            db.Insert("DHOADON", new { DHOADONID = 50m, BEN_BAN_MA_DV = MaDv, MA_LOAI_HOA_DON = "TNCN", MAU_SO = "CTT56", KY_HIEU = "AB/25E", SO_HOA_DON = "50", NGAY_HOA_DON = new DateTime(2025, 6, 1),
                BEN_BAN_TEN_DV = "Công ty A", BEN_BAN_DIA_CHI = "Hà Nội", BEN_MUA_HO_TEN = "Nguyễn Văn C & D", BEN_MUA_DIA_CHI = "Hà Nội", MA_NHAN_HOA_DON = "TC50" });
            // State 3, expected as "Trang thái DC".
            db.Insert("DHOADON_DIEN_TU", new { DHOADON_DIEN_TUID = 50m, DHOADONID = 50m, TRANG_THAI_DIEU_CHINH = 3 });
            db.Insert("SKHOAN_THU_NHAP", new { MA_KTN = "TL", TEN_KTN = "Tiền lương" });
            // No total income is given, while taxable and assessable income, tax, insurance and
            // deducted tax are set.
            db.Insert("DHOADON_TNCN", new { DHOADONID = 50m, MA_KTN = "TL", NGUOI_NOP_QUOC_TICH = "Việt Nam", IS_CA_NHAN_CU_TRU = 1, NGUOI_NOP_SO_CMT = "001080000001", THU_NHAP_NAM = 2025, TU_THANG = 1,
                DEN_THANG = 6, TONG_TN_CHIU_THUE = 15000000m, TONG_TN_TINH_THUE = 10000000m, TONG_THUE_TNCN = 500000m, KHOAN_DONG_BAOHIEM_BATBUOC = 1000000m, TONG_THUE_KHAU_TRU = 500000m });
            // The place read into DiaDiem.
            db.Insert("SYSPARA", new { MA_DV = MaDv, CODE = "TncnDiaDiem", ECUSSTRING = "Hà Nội" });
            var e = new MsgError();
            string xml = Xml_CTuThueTNCN.CreateHDDTXML_ThuNhapCaNhan_TT123(50, ref e, new SqlConnection(db.ConnectionString), "", false);

            var doc = XDocument.Parse(xml);
            // A voucher root, not an invoice root.
            Assert.Equal("CTu", doc.Root.Name);
            Assert.Equal(new[] { "CTT56", "AB/25E", "50", "2025-06-01" }, new[] { "MSCTu", "KHCTu", "SCTu", "NLap" }.Select(t => doc.Descendants(t).Single().Value));
            // Extra fields keyed by TTruong. ToDictionary would throw on a repeated field name.
            var ttin = doc.Descendants("TTin").ToDictionary(t => t.Element("TTruong").Value, t => t.Element("DLieu").Value);
            Assert.Equal(new[] { "TC50", "3", "Tiền lương", "Hà Nội", "500000" }, new[] { "Mã TC", "Trang thái DC", "Khoan TN", "DiaDiem", "TongGT" }.Select(k => ttin[k]));
            // No received-total field is written.
            Assert.False(ttin.ContainsKey("TongDuocNhan"));
            Assert.Equal(new[] { "Công ty A", MaDv }, doc.Descendants("TCTTNhap").Single().Elements().Take(2).Select(x => x.Value));
            Assert.Equal("Nguyễn Văn C & D", doc.Descendants("NNT").Single().Element("Ten").Value);
            // no total income: the taxable income stands for it
            Assert.Equal(new[] { "15000000", "1", "6", "2025", "1000000", "15000000", "10000000", "500000" }, doc.Descendants("TTNCNKTru").Single().Elements().Select(x => x.Value));

            e = new MsgError();
            // Id 59 has no voucher.
            Assert.Equal("", Xml_CTuThueTNCN.CreateHDDTXML_ThuNhapCaNhan_TT123(59, ref e, new SqlConnection(db.ConnectionString), "", false));
            Assert.False(string.IsNullOrEmpty(e.Description));

            string loi;
            // The template builds from a seller object alone, with no database.
            doc = XDocument.Parse(Xml_CTuThueTNCN.CreateDataTemp("CTT56", "AB/25E", new DateTime(2025, 6, 1),
                new XmlThongTu78_NghiDinh123.NBan { Ten = "Công ty A", MST = MaDv, DChi = "Hà Nội", SDThoai = "0240000000" }, "Hà Nội", out loi));
            Assert.Equal("", loi);
            // The template carries voucher number 0 and the given place.
            Assert.Equal(new[] { "CTT56", "AB/25E", "0", "Hà Nội" }, new[] { "MSCTu", "KHCTu", "SCTu", "DLieu" }.Select(t => doc.Descendants(t).Single().Value));
            // Seller name, code, address and phone, in that order.
            Assert.Equal(new[] { "Công ty A", MaDv, "Hà Nội", "0240000000" }, doc.Descendants("TCTTNhap").Single().Elements().Select(x => x.Value));
        }

        [Fact]
        public void ToKhai_PhienBanTuCoSoDuLieu()
        {
            // Version rows for two message types: 2.1.1 is at or above 2.1.0, and 2.0.1 is below
            // it.
            db.Insert("TRUYEN_NHAN_LOAI_THONG_DIEP", new { TRUYEN_NHAN_LOAI_THONG_DIEPID = 100, PHIEN_BAN_NOI_DUNG = "2.1.1" });
            db.Insert("TRUYEN_NHAN_LOAI_THONG_DIEP", new { TRUYEN_NHAN_LOAI_THONG_DIEPID = 109, PHIEN_BAN_NOI_DUNG = "2.0.1" });
            var tk = new Xml_ToKhai_HDDT.TKhai();
            var c = tk.DLTKhai.TTChung;
            // Header fields of the registration form.
            c.MSo = "01/ĐKTĐ-HĐĐT"; c.Ten = "Tờ khai đăng ký/thay đổi thông tin sử dụng hóa đơn điện tử"; c.TNNT = "Công ty A"; c.MST = MaDv; c.CQTQLy = "Thuế cơ sở 1";
            c.MCQTQLy = "10100"; c.TNDDPLuat = "Nguyễn Văn An"; c.DTDDPLuat = "0900000000"; c.NSDDPLuat = new DateTime(1980, 5, 7); c.DCLHe = "Hà Nội"; c.DCTDTu = "a@congtya.vn"; c.DDanh = "Hà Nội";
            var nd = tk.DLTKhai.NDTKhai;
            // One entry in each content list. The TCGP block is checked element by element below.
            nd.TTTCGP.Add(new TCGP { STT = 1, TTCGP = "Công ty G", MSTTCGP = "0100000001", TNgay = new DateTime(2025, 6, 1) });
            nd.TTTCTN.Add(new TCTN { TTCTN = "Công ty T", MSTTCTN = "0100000009", TNgay = new DateTime(2025, 6, 1), DNgay = new DateTime(2026, 6, 1) });
            nd.TTDVHTPT.Add(new DVHTPT { TDVHTPT = "Chi nhánh 1", MSTDVHTPT = "0100000002-001", TNgay = new DateTime(2025, 6, 1) });
            nd.TTTNSDung.Add(new TNSDung { TNgay = new DateTime(2025, 6, 1), DNgay = new DateTime(2025, 7, 1), TTCGP = "Công ty G", MSTTCGP = "0100000001" });
            nd.TTDKTH.Add(new DKTH { TLHDon = "Hóa đơn GTGT", KHMSHDon = 1, KHHDon = "C25TAA", Ten = "Công ty H", MST = "0100000008", MDich = "Tích hợp", TNgay = new DateTime(2025, 6, 1), DNgay = new DateTime(2026, 6, 1) });
            using (var cn = new SqlConnection(db.ConnectionString))
            {
                // The connection overload reads the form version from TRUYEN_NHAN_LOAI_THONG_DIEP.
                var kq = Xml_Helper.MakeStringXML(cn, Xml_Helper.LOAI_TO_KHAI.TO_KHAI_HDDT, tk);
                // On failure, ErrMsg is printed as the assertion message.
                Assert.True(kq.Trans, kq.ErrMsg);
                Assert.Equal("", HopLe(kq.XmlGenerated));
                // The row's 2.1.1 is written unchanged.
                Assert.Equal("2.1.1", Mot(kq.XmlGenerated, "PBan"));
                Assert.Equal(new[] { "1", "Công ty G", "0100000001", "2025-06-01" }, XDocument.Parse(kq.XmlGenerated).Descendants("TCGP").Single().Elements().Select(x => x.Value));

                // a version below 2.1.0 is raised to it; a message type with no row takes 2.1.0
                kq = Xml_Helper.MakeStringXML(cn, Xml_Helper.LOAI_TO_KHAI.TO_KHAI_CTDT, new Xml_ToKhai_CTDT.TKhai());
                Assert.Equal("", HopLe(kq.XmlGenerated));
                Assert.Equal(new[] { "TKhai", "2.1.0" }, new[] { XDocument.Parse(kq.XmlGenerated).Root.Name.LocalName, Mot(kq.XmlGenerated, "PBan") });
                var dk = new Xml_DKy_TKhoan.TKDNghi();
                // Starts from an empty version, which the output replaces with 2.1.0.
                dk.DLTKDNghi.PBan = "";
                kq = Xml_Helper.MakeStringXML(cn, Xml_Helper.LOAI_TO_KHAI.DANG_KY_TAI_KHOAN, dk);
                Assert.Equal(new[] { "TKDNghi", "2.1.0" }, new[] { XDocument.Parse(kq.XmlGenerated).Root.Name.LocalName, Mot(kq.XmlGenerated, "PBan") });
            }
        }
    }
}
