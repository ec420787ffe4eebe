/*
 * Runs the HoaDonBangKeToXML invoice builders end to end against the database that the SqlStandIn
 * fixture exposes. Each test inserts an invoice through HoaDon and Hang, calls a builder through
 * Goi or Xml, then asserts on the parsed document. The constructor seeds the shared lookup rows
 * once per fixture instance, tracked by the static daNap field, so every test shares those rows
 * and must pick invoice ids that no other test uses. HopLe requires an empty error description and
 * a passing schema check before any element is read. V, Nhom, TTin and Khoi flatten parts of the
 * XML into strings that the assertions compare.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using EVTARO.ValidXML;
using HoaDonBangKeToXML;
using Xunit;

namespace Tests
{
    // HoaDonBangKeToXML's invoice builders (XmlHoaDonDienTu_TT68, XmlHoaDonDienTu) as a caller runs
    // them: a SqlConnection to the SQL Server stand-in, the rows added with parameterized INSERTs,
    // the HDon read back and checked against EVTARO.ValidXML's schema. "LR" is
    // CreateHDDTXML_LorneRen_TT123, "CK" CreateHDDTXML_LorneRen_CKTM_TT123, "TT68"
    // CreateHDDTXML_TT123_ChietKhauThuongMai.
    [Collection("Database")]
    public class HoaDonXmlTests : IClassFixture<SqlStandIn>
    {
        /// <summary>
        /// MaDv is the seller of every invoice HoaDon builds unless hd overrides BEN_BAN_MA_DV, and
        /// the seeded parameter rows are keyed to it. MaDvMoRong is only used by the
        /// extension-field test, so its configuration rows reach no other invoice.
        /// </summary>
        const string MaDv = "0100000002", MaDvMoRong = "0100000009";
        /// <summary>
        /// xUnit builds a new test class instance for each test but passes the same fixture, so
        /// this records the fixture already seeded; without it every test would insert the lookup
        /// rows again.
        /// </summary>
        static SqlStandIn daNap;
        readonly SqlStandIn db;

        public HoaDonXmlTests(SqlStandIn db)
        {
            this.db = db;
            // This is a reference comparison, so a different fixture instance is seeded afresh.
            if (daNap == db)
                return;
            daNap = db;
            db.Insert("SLOAI_HOA_DON", new { MA_LOAI_HOA_DON = "01", TEN_LOAI_HOA_DON = "Hóa đơn giá trị gia tăng", PHIEN_BAN_XML = "2.1.0" });
            db.Insert("SLOAI_HOA_DON", new { MA_LOAI_HOA_DON = "02", TEN_LOAI_HOA_DON = "Hóa đơn bán hàng", PHIEN_BAN_XML = "2.1.0" });
            db.Insert("SLOAI_HOA_DON", new { MA_LOAI_HOA_DON = "05", TEN_LOAI_HOA_DON = "Phiếu xuất kho kiêm vận chuyển nội bộ", PHIEN_BAN_XML = "2.1.0" });
            // Four rates, each flagged IS_XML and in use; Hang lines use 10, 5 and 0, and 8
            // appears in the reduced and stored groups.
            foreach (double vat in new[] { 10, 0, 8, 5 })
                db.Insert("STHUE", new { VAT = vat, IS_XML = 1, LOAI = "GTGT", IS_SU_DUNG = 1 });
            db.Insert("SDVT", new { MA_DVT = "C", TEN_DVT = "Cái" });
            db.Insert("SHINHTHUCTT", new { MA_HINHTHUCTT = "TM", TEN_HINHTHUCTT = "Tiền mặt" });
            db.Insert("SDONVI", new { MA_DV = MaDv, EMAIL = "ban@congtya.vn" });
            db.Insert("SCHI_NHANH", new { MA_CN = "CN1", TEN_CN = "Chi nhánh Hải Phòng" });
            // The builders copy this parameter into the DCTC entry of TTChung, as asserted in
            // LorneRen_HoaDonGTGTVaBanHang; the DOC_TIEN_AM row governs how LR and CK word a
            // negative total.
            db.Insert("SYSPARA", new { MA_DV = MaDv, CODE = "URL_WEB_TRA_CUU", ECUSSTRING = "https://tracuu.congtya.vn" });
            db.Insert("SYSPARA", new { MA_DV = MaDv, CODE = "DOC_TIEN_AM", ECUSSTRING = "1" });
            // The original invoices that adjusting invoices name.
            HoaDon(900, new { IS_TT68 = 3, SO_HOA_DON = "900" }, null);
            // Invoice 900 is named by DHOADONID_GOC in DieuChinh_DauCuaDongVaHoaDonGoc; 901
            // carries the form, symbol and number that DieuChinh_TimHoaDonGocTheoKyHieuVaSo finds
            // with "0000123", while "0000124" matches no row.
            HoaDon(901, new { IS_TT68 = 3, MAU_SO = "01GTKT0/001", KY_HIEU = "AA/20E", SO_HOA_DON = "0000123" }, null);
        }

        // --- rows ---

        static Dictionary<string, object> Gop(params object[] phan)
        {
            // Later parts overwrite earlier keys, so defaults come first and overrides after:
            // merging new { A = 1, B = 2 } with new { B = 3 } gives A 1, B 3. Null parts are
            // skipped, so an absent hd or dt changes nothing.
            var d = new Dictionary<string, object>();
            // A part that is already a dictionary, such as a Hang result, is merged by its
            // entries; reflecting over it instead would yield Dictionary's own properties like
            // Count and Keys.
            foreach (var x in phan.Where(x => x != null))
                foreach (var kv in x as IDictionary<string, object> ?? x.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(x, null)))
                    d[kv.Key] = kv.Value;
            return d;
        }

        // An invoice of seller MaDv (type 01, form 1, status 1 unless hd/dt say otherwise) with its lines.
        void HoaDon(decimal id, object hd, object dt, params object[] hang)
        {
            // SO_HOA_DON defaults to the id text, which lets tests assert SHDon against the id;
            // BEN_MUA_MA and MA_NHAN_HOA_DON are likewise derived from the id.
            db.Insert("DHOADON", Gop(new
            {
                DHOADONID = id, MA_LOAI_HOA_DON = "01", BEN_BAN_MA_DV = MaDv, MA_HINHTHUCTT = "TM", MAU_SO = "1", KY_HIEU = "C25TAA", SO_HOA_DON = id.ToString(),
                NGAY_HOA_DON = new DateTime(2025, 6, 1), MA_NT = "VND", TY_GIA = 1m, BEN_BAN_TEN_DV = "Công ty A", BEN_BAN_DIA_CHI = "Hà Nội", BEN_MUA_TEN_DV = "Công ty B",
                BEN_BAN_DIEN_THOAI = "0241234567", BEN_BAN_NGAN_HANG_TAI_KHOAN = "0011001234567", BEN_BAN_NGAN_HANG_TEN = "Ngân hàng X", BEN_MUA_MA_DV = "0100000003",
                BEN_MUA_DIA_CHI = "Hải Phòng", BEN_MUA_MA = "KH" + id, BEN_MUA_DIEN_THOAI = "0225123456", BEN_MUA_HO_TEN = "Trần Văn Bình", BEN_MUA_SO_CCCD = "001080012345",
                MA_NHAN_HOA_DON = "TC" + id, TONG_THANH_TOAN_BANG_CHU = "Một triệu đồng",
            }, hd));
            // The electronic-invoice row reuses the invoice id as its own key; adjustment tests
            // set TRANG_THAI_DIEU_CHINH to 5 or 9 through dt.
            db.Insert("DHOADON_DIEN_TU", Gop(new { DHOADON_DIEN_TUID = id, DHOADONID = id, TRANG_THAI_DIEU_CHINH = 1 }, dt));
            // Lines are numbered from 1 in argument order, and MA_HANG and TEN_HANG follow that
            // number; the extension test relies on the second line having STT 2.
            int stt = 0;
            foreach (var h in hang)
                db.Insert("DHOADON_HANG", Gop(new { DHOADONID = id, STT = ++stt, MA_HANG = "H" + stt, TEN_HANG = "Hàng " + stt, MA_DVT = "C" }, h));
        }

        // A line: VAT -1 is KCT, -2 KKKNT; dc is IS_DIEU_CHINH.
        static Dictionary<string, object> Hang(decimal sl, decimal dg, double vat, int dc = 0, object them = null) =>
            Gop(new { SO_LUONG = sl, DON_GIA = dg, THANH_TIEN = sl * dg, VAT = vat, VAT_TIEN = vat > 0 ? sl * dg * (decimal)vat / 100 : 0, IS_DIEU_CHINH = dc }, them);

        // --- calls ---

        static int So(string job) => "LR CK TT68".IndexOf(job);

        /// <summary>
        /// Maps a job code to its builder with the same id, error holder, connection, list flag and
        /// transaction.
        /// </summary>
        static string Goi(string job, decimal id, ref MsgError e, SqlConnection cn, bool bangKe = false, SqlTransaction tr = null)
        {
            // The builders take the transaction together with a separate flag, and the flag is 1
            // only when a transaction is passed.
            int tran = tr == null ? 0 : 1;
            switch (job)
            {
                case "LR": return XmlHoaDonDienTu_TT68.CreateHDDTXML_LorneRen_TT123(id, ref e, cn, "", bangKe, tr, tran);
                case "CK": return XmlHoaDonDienTu_TT68.CreateHDDTXML_LorneRen_CKTM_TT123(id, ref e, cn, "", bangKe, tr, tran);
                // The TT68 builder takes two more arguments; bangKe is passed again as the last
                // one.
                default: return XmlHoaDonDienTu_TT68.CreateHDDTXML_TT123_ChietKhauThuongMai(id, ref e, cn, "", bangKe, tr, tran, 0, bangKe);
            }
        }

        /// <summary>
        /// The connection is created here and disposed once the builder returns, so each call gets
        /// its own.
        /// </summary>
        XDocument Xml(string job, decimal id, bool bangKe = false)
        {
            var e = new MsgError();
            using (var cn = new SqlConnection(db.ConnectionString))
                return HopLe(Goi(job, id, ref e, cn, bangKe), e);
        }

        // The document parses and passes EVTARO.ValidXML's schema for its form (1 or 2).
        static XDocument HopLe(string xml, MsgError e = null)
        {
            // Checked before parsing, so a builder error fails with its own message rather than as
            // a parse failure on the empty string a builder returns when it fails.
            Assert.Null(e?.Description);
            XDocument x = XDocument.Parse(xml);
            string loi = "";
            // The failure message carries the validator's error text and the whole document.
            Assert.True(clsValidXML.ValidationXML(xml, ref loi), loi + "\n" + xml);
            return x;
        }

        /// <summary>
        /// Single makes a missing or repeated element fail the test, so callers first narrow to a
        /// block with Khoi or to one HHDVu when a name repeats.
        /// </summary>
        static string V(XContainer x, string path) => x.Descendants(path).Single().Value;

        /// <summary>
        /// Each LTSuat becomes "rate amount tax" in document order, so the assertions also fix
        /// group order; a 10% group of 200000 gives "10% 200000 20000".
        /// </summary>
        static string[] Nhom(XDocument x) =>
            x.Descendants("LTSuat").Select(l => V(l, "TSuat") + " " + V(l, "ThTien") + " " + V(l, "TThue")).ToArray();

        /// <summary>
        /// Only the block's direct TTKhac children are read, not nested blocks, and ToDictionary
        /// throws on a repeated TTruong, so a duplicate field name fails the test.
        /// </summary>
        static Dictionary<string, string> TTin(XElement khoi) =>
            khoi.Elements("TTKhac").Elements("TTin").ToDictionary(t => V(t, "TTruong"), t => V(t, "DLieu"));

        /// <summary>
        /// Takes the first match in document order.
        /// </summary>
        static XElement Khoi(XDocument x, string ten) => x.Descendants(ten).First();

        // --- job 1 ---

        [Theory]
        [InlineData("01")]
        [InlineData("02")]
        public void LorneRen_HoaDonGTGTVaBanHang(string loai)
        {
            decimal id = loai == "01" ? 1 : 2;
            // MAU_SO becomes "1" or "2". Lines at 10%, 5% and 10% give taxes 10000, 5000 and
            // 10000, so 300000 in goods plus 25000 tax is 325000.
            HoaDon(id, new { MA_LOAI_HOA_DON = loai, MAU_SO = loai.Substring(1), MA_CN = "CN1", TONG_TIEN_HANG = 300000m, TONG_TIEN_THUE = 25000m, TONG_THANH_TOAN = 325000m }, null,
                Hang(1, 100000, 10), Hang(2, 50000, 5), Hang(1, 100000, 10));

            XDocument x = Xml("LR", id);

            Assert.Equal(loai.Substring(1), V(x, "KHMSHDon"));
            Assert.Equal("Tiền mặt", V(x, "HTTToan"));
            Assert.Equal("CN1 Chi nhánh Hải Phòng", V(x, "MCHang") + " " + V(x, "TCHang"));
            Assert.Equal("https://tracuu.congtya.vn", TTin(Khoi(x, "TTChung"))["DCTC"]);
            // The second line is 2 x 50000, so every line amount is 100000.
            Assert.Equal(new[] { "100000", "100000", "100000" }, x.Descendants("HHDVu").Select(h => V(h, "ThTien")));
            Assert.Equal("325000", V(x, "TgTTTBSo"));
            if (loai == "01")
            {
                Assert.Equal(new[] { "10%", "5%", "10%" }, x.Descendants("HHDVu").Select(h => V(h, "TSuat")));
                // Groups are sorted by ascending rate: the single 5% line, then the two 10% lines
                // summed to 200000 with 20000 tax.
                Assert.Equal(new[] { "5% 100000 5000", "10% 200000 20000" }, Nhom(x));
                Assert.Equal("25000", V(x, "TgTThue"));
            }
            else
            {
                // A type 02 invoice carries no rate anywhere, and its goods total is written as an
                // extra TToan field instead.
                Assert.Empty(x.Descendants("TSuat"));
                Assert.Equal("300000", TTin(Khoi(x, "TToan"))["Tổng tiền hàng"]);
            }
        }

        // Inside the caller's transaction every query runs on it, and the connection is left open.
        [Theory]
        [InlineData("LR")]
        [InlineData("CK")]
        [InlineData("TT68")]
        public void TrongGiaoDichCuaNguoiGoi(string job)
        {
            // So returns the job's position in "LR CK TT68": 0, 3 or 6, so the ids are 10, 13 and
            // 16.
            decimal id = 10 + So(job);
            HoaDon(id, new { TONG_TIEN_HANG = 100000m, TONG_TIEN_THUE = 10000m, TONG_THANH_TOAN = 110000m }, null, Hang(1, 100000, 10));
            var e = new MsgError();
            using (var cn = new SqlConnection(db.ConnectionString))
            {
                // BeginTransaction needs an open connection.
                cn.Open();
                using (SqlTransaction tr = cn.BeginTransaction())
                {
                    XDocument x = HopLe(Goi(job, id, ref e, cn, false, tr), e);
                    Assert.Equal(id.ToString(), V(x, "SHDon"));
                    // The builder must leave the caller's connection open when it works inside the
                    // caller's transaction.
                    Assert.Equal(ConnectionState.Open, cn.State);
                    // Disposing an uncommitted transaction rolls it back, so it is committed
                    // first.
                    tr.Commit();
                }
            }
        }

        // Each builder sums the lines by rate: KKKNT, KCT, then the rates in ascending order. TT68
        // adds the invoice's stored groups (DHOADON_VAT_EXTENSION) after them.
        [Theory]
        [InlineData("LR", "")]
        [InlineData("CK", "")]
        [InlineData("TT68", "|8% 50000 4000")]
        public void TongHopTheoThueSuat(string job, string nhomLuu)
        {
            // Ids 20, 23 and 26.
            decimal id = 20 + So(job);
            HoaDon(id, new { TONG_TIEN_HANG = 410000m, TONG_TIEN_THUE = 25000m, TONG_THANH_TOAN = 435000m }, null,
                Hang(1, 100000, 10), Hang(2, 50000, 5), Hang(1, 100000, 10), Hang(1, 40000, -1), Hang(1, 20000, -2), Hang(1, 50000, 0));
            // A stored 8% group, which only the TT68 case expects to see in the output.
            db.Insert("DHOADON_VAT_EXTENSION", new { DHOADONID = id, VAT = 8.0, TONG_TIEN_HANG = 50000m, TONG_TIEN_THUE = 4000m });

            // Expected order: KKKNT, KCT, then 0%, 5% and 10%, with the stored group appended only
            // for TT68.
            Assert.Equal(("KKKNT 20000 0|KCT 40000 0|0% 50000 0|5% 100000 5000|10% 200000 20000" + nhomLuu).Split('|'), Nhom(Xml(job, id)));
        }

        // TT68 also groups lines reduced by IS_GIAM_TRU_30 (10% less 20 percent gives 8%) apart
        // from the rest of their rate.
        [Fact]
        public void TT68_ThueSuatGiamTach8PhanTram()
        {
            // The second line's VAT_TIEN of 16000 replaces the 20000 that Hang computes from
            // 200000 at 10%, so it is taxed at 8%.
            HoaDon(30, new { TONG_TIEN_HANG = 300000m, TONG_TIEN_THUE = 26000m, TONG_THANH_TOAN = 326000m }, null,
                Hang(1, 100000, 10), Hang(1, 200000, 10, 0, new { VAT_TIEN = 16000m, IS_GIAM_TRU_30 = 20 }));

            XDocument x = Xml("TT68", 30);

            // The reduced line is reported at 8% even though its stored VAT is 10.
            Assert.Equal(new[] { "10%", "8%" }, x.Descendants("HHDVu").Select(h => V(h, "TSuat")));
            Assert.Equal(new[] { "10% 100000 10000", "8% 200000 16000" }, Nhom(x));
        }

        // Status 5: lines carry their IS_DIEU_CHINH sign and a TCDChinh entry, the totals are summed
        // with it, the related-invoice block names the original (LHDCLQuan 1: its IS_TT68 is 3), and
        // LR and CK word a negative total as the seller's DOC_TIEN_AM says.
        [Theory]
        [InlineData("LR", "Âm một triệu đồng")]
        [InlineData("CK", "Âm một triệu đồng")]
        [InlineData("TT68", "Một triệu đồng")]
        public void DieuChinh_DauCuaDongVaHoaDonGoc(string job, string bangChu)
        {
            // Ids 40, 43 and 46.
            decimal id = 40 + So(job);
            // Status 5 with the original given by DHOADONID_GOC 900, together with its form,
            // symbol, number and date.
            HoaDon(id, new { TONG_TIEN_HANG = -30000m, TONG_TIEN_THUE = -3000m, TONG_THANH_TOAN = -33000m },
                new { TRANG_THAI_DIEU_CHINH = 5, DHOADONID_GOC = 900m, MAU_SO_GOC = "1", KY_HIEU_GOC = "C25TAA", SO_HOA_DON_GOC = "900", NGAY_HOA_DON_GOC = new DateTime(2025, 5, 2) },
                Hang(1, 10000, 10, 1), Hang(1, 40000, 10, -1));

            XDocument x = Xml(job, id);

            // All children of TTHDLQuan are joined in document order, so both their values and
            // their order are checked.
            Assert.Equal("2 1 1 C25TAA 900 2025-05-02", string.Join(" ", Khoi(x, "TTHDLQuan").Elements().Select(e => e.Value)));
            // The IS_DIEU_CHINH -1 line's 40000 comes out as -40000.
            Assert.Equal(new[] { "10000", "-40000" }, x.Descendants("HHDVu").Select(h => V(h, "ThTien")));
            Assert.Equal(new[] { "1", "2" }, x.Descendants("HHDVu").Select(h => TTin(h)["TCDChinh"]));
            Assert.Equal("-1", V(x.Descendants("HHDVu").Last(), "SLuong"));
            // 10000 - 40000 = -30000 in goods and 1000 - 4000 = -3000 in tax, in one 10% group.
            Assert.Equal(new[] { "10% -30000 -3000" }, Nhom(x));
            Assert.Equal("-33000", V(x, "TgTTTBSo"));
            // LR and CK word the negative total themselves, while TT68 yields the stored
            // TONG_THANH_TOAN_BANG_CHU text.
            Assert.Equal(bangChu, V(x, "TgTTTBChu"));
            // The TCDChinh entry belongs to the lines and must not appear in TToan.
            Assert.False(TTin(Khoi(x, "TToan")).ContainsKey("TCDChinh"));
        }

        // Without DHOADONID_GOC, LR and TT68 look the original up by form, symbol, number and
        // seller: found with IS_TT68 3 it is 1, not found 3.
        [Theory]
        [InlineData("LR", "0000123", "1")]
        [InlineData("LR", "0000124", "3")]
        [InlineData("TT68", "0000123", "1")]
        [InlineData("TT68", "0000124", "3")]
        public void DieuChinh_TimHoaDonGocTheoKyHieuVaSo(string job, string soGoc, string loaiGoc)
        {
            // The id adds the last digit of soGoc: LR gives 53 and 54, and TT68 gives 50 + 60 + 3
            // = 113 and 114, so each case has its own invoice.
            decimal id = 50 + So(job) * 10 + soGoc.Last() - '0';
            // No DHOADONID_GOC is given, so the original must be found by form, symbol and number;
            // "0000123" matches invoice 901.
            HoaDon(id, new { TONG_TIEN_HANG = 10000m, TONG_TIEN_THUE = 1000m, TONG_THANH_TOAN = 11000m },
                new { TRANG_THAI_DIEU_CHINH = 5, MAU_SO_GOC = "01GTKT0/001", KY_HIEU_GOC = "AA/20E", SO_HOA_DON_GOC = soGoc, NGAY_HOA_DON_GOC = new DateTime(2021, 3, 4) },
                Hang(1, 10000, 10, 1));

            XElement lq = Khoi(Xml(job, id), "TTHDLQuan");

            Assert.Equal(loaiGoc, V(lq, "LHDCLQuan"));
            Assert.Equal("01GTKT0/001 AA/20E " + soGoc, V(lq, "KHMSHDCLQuan") + " " + V(lq, "KHHDCLQuan") + " " + V(lq, "SHDCLQuan"));
        }

        // THONG_BAO_BANG_KE 1 in list mode: one line named from DHOADON_HANG_CHUNG, worth the goods
        // total less discount, with a TSuat only when all lines share one rate; SBKe is the order number.
        [Theory]
        [InlineData("LR", 10, "10%")]
        [InlineData("LR", 5, null)]
        [InlineData("CK", 5, null)]
        [InlineData("TT68", 10, "10%")]
        public void BangKe_MotDongTongHop(string job, double vat2, string tsuat)
        {
            // LR 10 gives 610, LR 5 gives 605, CK 5 gives 665 and TT68 10 gives 730.
            decimal id = 600 + So(job) * 20 + (decimal)vat2;
            // Goods 300000 less a 30000 discount gives the 270000 asserted for the single summary
            // line.
            HoaDon(id, new { TONG_TIEN_HANG = 300000m, TONG_CHIET_KHAU = 30000m, TONG_TIEN_THUE = 27000m, TONG_THANH_TOAN = 297000m, THONG_BAO_BANG_KE = 1, SO_DON_HANG = "BK-" + id }, null,
                Hang(1, 100000, 10), Hang(2, 100000, vat2));
            // The name of the single summary line written in list mode.
            db.Insert("DHOADON_HANG_CHUNG", new { DHOADONID = id, TEN_HANG = "Hàng theo bảng kê" });

            XDocument x = Xml(job, id, true);

            XElement hang = x.Descendants("HHDVu").Single();
            Assert.Equal("Hàng theo bảng kê 270000", V(hang, "THHDVu") + " " + V(hang, "ThTien"));
            // With vat2 10 both lines share 10%, so TSuat is present; with 5 the rates differ and
            // the element is absent, which the ?. turns into null.
            Assert.Equal(tsuat, hang.Element("TSuat")?.Value);
            Assert.Equal("BK-" + id, V(x, "SBKe"));
        }

        // Free text with "&" (a payment method typed on the invoice, the summary goods name, a
        // lookup URL with a query string) is written escaped, in list mode as in the others.
        [Theory]
        [InlineData("LR")]
        [InlineData("CK")]
        [InlineData("TT68")]
        public void KyTuDacBiet_HinhThucTTTenHangChungVaUrl(string job)
        {
            decimal id = 640 + So(job);
            // Each job gets its own seller code, so the lookup parameter inserted for that code is
            // the only one for it.
            string maDv = "010000001" + So(job), url = "https://tracuu.congtyd.vn/?mst=" + maDv + "&ma=TC" + id;
            db.Insert("SYSPARA", new { MA_DV = maDv, CODE = "URL_WEB_TRA_CUU", ECUSSTRING = url });
            // MA_HINHTHUCTT is null, so no lookup row applies and the payment method comes from
            // the free text in HINH_THUC_TT.
            HoaDon(id, new { BEN_BAN_MA_DV = maDv, MA_HINHTHUCTT = (string)null, HINH_THUC_TT = "TM & CK", TONG_TIEN_HANG = 100000m, TONG_TIEN_THUE = 10000m, TONG_THANH_TOAN = 110000m,
                THONG_BAO_BANG_KE = 1 }, null, Hang(1, 100000, 10));
            db.Insert("DHOADON_HANG_CHUNG", new { DHOADONID = id, TEN_HANG = "Hàng & dịch vụ <kèm theo>" });

            XDocument x = Xml(job, id, true);

            // An unescaped "&" would have failed parsing in HopLe, and Value returns the unescaped
            // text, so equality shows the text was escaped and kept intact.
            Assert.Equal("TM & CK", V(x, "HTTToan"));
            Assert.Equal(url, TTin(Khoi(x, "TTChung"))["DCTC"]);
            Assert.Equal("Hàng & dịch vụ <kèm theo>", V(x, "THHDVu"));
        }

        // Reduced lines (IS_GIAM_TRU_30) beside other lines: the reduced 5% group takes its own
        // lines, not the 10% totals; in status 9 the unreduced 5% group from stored negative
        // totals comes out negative like every other group.
        [Theory]
        [InlineData(1, "0% 50000 0|KHAC:04.00% 100000 4000|8% 200000 16000")]
        [InlineData(9, "5% -100000 -5000|8% -200000 -16000")]
        public void TT68_ThueSuatGiam_NhomConLai(int trangThai, string nhom)
        {
            // Ids 661 and 669.
            decimal id = 660 + trangThai;
            // A 10% line cut to 8%: 200000 with 16000 tax.
            var giam10 = Hang(1, 200000, 10, 0, new { VAT_TIEN = 16000m, IS_GIAM_TRU_30 = 20 });
            // Status 1: a reduced 5% line with 4000 tax, the reduced 10% line and a 0% line, with
            // stored 10% totals that must not reach the reduced group.
            if (trangThai == 1)
                HoaDon(id, new { TONG_TIEN_HANG = 350000m, TONG_TIEN_HANG10 = 200000m, TONG_VAT = 16000m, TONG_TIEN_THUE = 20000m, TONG_THANH_TOAN = 370000m }, null,
                    Hang(1, 100000, 5, 0, new { VAT_TIEN = 4000m, IS_GIAM_TRU_30 = 20 }), giam10, Hang(1, 50000, 0));
            else
                HoaDon(id, new { TONG_TIEN_HANG = -300000m, TONG_TIEN_HANG5 = -100000m, TONG_VAT5 = -5000m, TONG_TIEN_THUE = -21000m, TONG_THANH_TOAN = -321000m },
                    new { TRANG_THAI_DIEU_CHINH = 9 }, Hang(1, 100000, 5), giam10);

            // Groups are compared in order, including the reduced-group label the builder writes.
            Assert.Equal(nhom.Split('|'), Nhom(Xml("TT68", id)));
        }

        // --- job 2 ---

        // Status 9, called directly or reached through LR: lines and totals negative, the related
        // list number as SBKe.
        [Fact]
        public void ChietKhauThuongMai_TrucTiepVaQuaLorneRen()
        {
            // Status 9 with a related list number, which comes out as SBKe.
            HoaDon(70, new { TONG_TIEN_HANG = 100000m, TONG_TIEN_THUE = 10000m, TONG_THANH_TOAN = 110000m, SO_BANG_KE_LIEN_QUAN = "CK01" }, new { TRANG_THAI_DIEU_CHINH = 9 },
                Hang(2, 50000, 10));

            XDocument x = Xml("CK", 70);

            // The whole LR document must match the CK one for a status 9 invoice.
            Assert.Equal(x.ToString(), Xml("LR", 70).ToString());
            Assert.Equal("CK01", V(x, "SBKe"));
            // Quantity, price and amount are all negated: 2 x 50000 becomes -2, -50000 and
            // -100000.
            Assert.Equal("-2 -50000 -100000", V(x, "SLuong") + " " + V(x, "DGia") + " " + V(x.Descendants("HHDVu").Single(), "ThTien"));
            Assert.Equal(new[] { "10% -100000 -10000" }, Nhom(x));
            Assert.Equal("-110000", V(x, "TgTTTBSo"));
        }

        // --- jobs 1-3: an invoice that is not there ---

        [Theory]
        [InlineData("LR")]
        [InlineData("CK")]
        [InlineData("TT68")]
        public void HoaDonKhongCo_TraVeRongVaLoi(string job)
        {
            var e = new MsgError();
            using (var cn = new SqlConnection(db.ConnectionString))
                Assert.Equal("", Goi(job, 999, ref e, cn));
            Assert.False(string.IsNullOrEmpty(e.Description));
        }

        // --- job 3 ---

        // The seller's extra fields go into the block their VI_TRI names, valued from the invoice
        // column TEN_COT or from the invoice's extension row; rows for another invoice type,
        // another status or branches are left out. Line fields come from the line's extension rows.
        [Fact]
        public void TT68_TruongMoRongCuaNguoiBan()
        {
            // A seller of its own, so these configuration rows only reach invoice 80.
            db.Insert("SDONVI", new { MA_DV = MaDvMoRong, EMAIL = "ban@congtyc.vn" });
            // VI_TRI 1, 3, 4 and 5 land in TTChung, NMua, TToan and DLHDon per the assertions
            // below; X2 (type 02 only), X5 (status 5 only) and XC (branches) must be left out of
            // this type 01, status 1 invoice.
            foreach (var c in new[]
            {
                new { MA_TIEU_CHI = "HD", TEN_TIEU_CHI = "Số hợp đồng", KIEU_DU_LIEU = 1, VI_TRI = 1, TEN_COT = (string)null, MA_LOAI_HOA_DON = "01", TRANG_THAI_DIEU_CHINH = 0, IS_CHI_NHANH = 0 },
                new { MA_TIEU_CHI = "MK", TEN_TIEU_CHI = "Mã khách", KIEU_DU_LIEU = 1, VI_TRI = 3, TEN_COT = "BEN_MUA_MA", MA_LOAI_HOA_DON = "", TRANG_THAI_DIEU_CHINH = 0, IS_CHI_NHANH = 0 },
                new { MA_TIEU_CHI = "PT", TEN_TIEU_CHI = "Phí vận chuyển", KIEU_DU_LIEU = 5, VI_TRI = 4, TEN_COT = (string)null, MA_LOAI_HOA_DON = "", TRANG_THAI_DIEU_CHINH = 0, IS_CHI_NHANH = 0 },
                new { MA_TIEU_CHI = "NG", TEN_TIEU_CHI = "Ngày giao", KIEU_DU_LIEU = 3, VI_TRI = 5, TEN_COT = (string)null, MA_LOAI_HOA_DON = "", TRANG_THAI_DIEU_CHINH = 0, IS_CHI_NHANH = 0 },
                new { MA_TIEU_CHI = "X2", TEN_TIEU_CHI = "Chỉ loại 02", KIEU_DU_LIEU = 1, VI_TRI = 1, TEN_COT = "BEN_MUA_MA", MA_LOAI_HOA_DON = "02", TRANG_THAI_DIEU_CHINH = 0, IS_CHI_NHANH = 0 },
                new { MA_TIEU_CHI = "X5", TEN_TIEU_CHI = "Chỉ điều chỉnh", KIEU_DU_LIEU = 1, VI_TRI = 1, TEN_COT = "BEN_MUA_MA", MA_LOAI_HOA_DON = "", TRANG_THAI_DIEU_CHINH = 5, IS_CHI_NHANH = 0 },
                new { MA_TIEU_CHI = "XC", TEN_TIEU_CHI = "Chi nhánh", KIEU_DU_LIEU = 1, VI_TRI = 1, TEN_COT = "BEN_MUA_MA", MA_LOAI_HOA_DON = "", TRANG_THAI_DIEU_CHINH = 0, IS_CHI_NHANH = 1 },
            })
                db.Insert("DHOADON_EXTENSION_CAUHINH", Gop(c, new { MA_DV = MaDvMoRong }));
            // Configuration for the line-level extension field.
            db.Insert("DHOADON_HANG_EXTENSION_CAUHINH", new { MA_DV = MaDvMoRong, MA_TIEU_CHI = "LO", TEN_TIEU_CHI = "Số lô", KIEU_DU_LIEU = 1 });
            HoaDon(80, new { BEN_BAN_MA_DV = MaDvMoRong, BEN_MUA_MA = "KH01", TONG_TIEN_HANG = 200000m, TONG_TIEN_THUE = 20000m, TONG_THANH_TOAN = 220000m }, null,
                Hang(1, 100000, 10), Hang(1, 100000, 10));
            // Values for HD, PT and NG; MK takes no row here because it reads the invoice column
            // BEN_MUA_MA.
            foreach (var v in new[] { new { MA_TIEU_CHI = "HD", GIA_TRI = "HĐ 01/2025" }, new { MA_TIEU_CHI = "PT", GIA_TRI = "15000.50" }, new { MA_TIEU_CHI = "NG", GIA_TRI = "2025-06-15" } })
                db.Insert("DHOADON_EXTENSION", Gop(v, new { DHOADONID = 80m }));
            // Only the second line gets the lot value.
            db.Insert("DHOADON_HANG_EXTENSION", new { DHOADONID = 80m, STT = 2, MA_TIEU_CHI = "LO", GIA_TRI = "L-7" });

            XDocument x = Xml("TT68", 80);

            Assert.Equal("HĐ 01/2025", TTin(Khoi(x, "TTChung"))["Số hợp đồng"]);
            // Only "Mã khách" is in NMua, which shows that the X2, X5 and XC rows were not placed
            // there.
            Assert.Equal(new[] { "Mã khách" }, TTin(Khoi(x, "NMua")).Keys);
            // The stored "15000.50" of the KIEU_DU_LIEU 5 field comes out as "15000.5".
            Assert.Equal("15000.5", TTin(Khoi(x, "TToan"))["Phí vận chuyển"]);
            Assert.Equal("2025-06-15", TTin(x.Root.Element("DLHDon"))["Ngày giao"]);
            // The KIEU_DU_LIEU 3 field is the last TTin of DLHDon and is typed "date".
            Assert.Equal("date", x.Root.Element("DLHDon").Element("TTKhac").Elements("TTin").Last().Element("KDLieu").Value);
            // The lot field appears only on the line that has an extension row.
            Assert.Equal(new[] { false, true }, x.Descendants("HHDVu").Select(h => TTin(h).ContainsKey("Số lô")));
            Assert.Equal("L-7", TTin(x.Descendants("HHDVu").Last())["Số lô"]);
            // Names starting with "Chỉ" cover X2 and X5, and "Chi nhánh" covers XC.
            Assert.DoesNotContain(x.Descendants("TTruong"), t => t.Value.StartsWith("Chỉ") || t.Value == "Chi nhánh");
        }

        // A caller's subclass of clsHoaDonBusinessXMLOverridable gives the list number (IsBangKe),
        // the goods list and extra TToan/closing fields; an error it reports reaches the caller
        // with the document.
        [Fact]
        public void TT68_LopTuyBienCuaNguoiGoi()
        {
            HoaDon(90, new { TONG_TIEN_HANG = 100000m, TONG_TIEN_THUE = 10000m, TONG_THANH_TOAN = 110000m }, null, Hang(1, 100000, 10));
            var e = new MsgError();
            string xml;
            // The hook is a static property shared by every later builder call, so the previous
            // one is kept and put back in finally even if the call throws.
            clsHoaDonBusinessXMLOverridable cu = XmlHoaDonDienTu_TT68.HoaDonBusinessXMLOverridable;
            XmlHoaDonDienTu_TT68.HoaDonBusinessXMLOverridable = new TuyBien();
            try
            {
                using (var cn = new SqlConnection(db.ConnectionString))
                    xml = XmlHoaDonDienTu_TT68.CreateHDDTXML_TT123_ChietKhauThuongMai(90, ref e, cn, "", false, null, 0, 0, true);
            }
            finally
            {
                XmlHoaDonDienTu_TT68.HoaDonBusinessXMLOverridable = cu;
            }
            // TuyBien fails every region other than 4, and the builder still returns a document
            // with its description set.
            Assert.Equal("lỗi vùng 5", e.Description);
            // No error holder is passed here because an error is expected.
            XDocument x = HopLe(xml);

            // Both list elements come from TuyBien's fragment, with the list number built from the
            // invoice id.
            Assert.Equal("BK-90 2025-06-02", V(x, "SBKe") + " " + V(x, "NBKe"));
            Assert.Equal("Dịch vụ trọn gói", V(x, "THHDVu"));
            // The TToan field written for region 4 carries the invoice id.
            Assert.Equal("90", TTin(Khoi(x, "TToan"))["Mã GBH"]);
        }

        /// <summary>
        /// Replaces three builder hooks: one returns a fixed list fragment, one returns a one-line
        /// goods block priced from the first line's THANH_TIEN, and one adds a TToan field for
        /// region 4 while reporting an error for every other region.
        /// </summary>
        class TuyBien : clsHoaDonBusinessXMLOverridable
        {
            public override string InvoiceMasterCustomize_ShowBangKe(decimal dHoadonId, DataSet dsHoaDon, DataSet dsHang, SqlConnection connection, ref string sError, SqlTransaction sTransaction = null, int isSuDungTran = 0, bool IsBangKe = false) =>
                "<SBKe>BK-" + dHoadonId + "</SBKe><NBKe>2025-06-02</NBKe>";

            public override string InvoiceGoodsAddXMLCustomize_TT123(decimal dHoadonId, DataSet dsHoaDon, DataSet dsHang, ref bool isCohang, ref string sError, SqlConnection connection, SqlTransaction sTransaction = null, int isSuDungTran = 0, bool IsBangKe = false) =>
                "<DSHHDVu><HHDVu><TChat>1</TChat><STT>1</STT><THHDVu>Dịch vụ trọn gói</THHDVu><ThTien>" + dsHang.Tables[0].Rows[0]["THANH_TIEN"] + "</ThTien><TSuat>10%</TSuat></HHDVu></DSHHDVu>";

            public override string InvoiceMasterAddXMLCustomize_TT68(decimal dHoadonId, DataSet dsHoaDon, DataSet dsHang, SqlConnection connection, int iSTTVung, ref string sError, SqlTransaction sTransaction = null, int isSuDungTran = 0)
            {
                // Region 4 is the one asserted as TToan; any other region sets sError and returns
                // an empty string.
                if (iSTTVung == 4)
                    return "<TTin><TTruong>Mã GBH</TTruong><KDLieu>string</KDLieu><DLieu>" + dsHoaDon.Tables[0].Rows[0]["DHOADONID"] + "</DLieu></TTin>";
                sError = "lỗi vùng " + iSTTVung;
                return "";
            }
        }

        // A delivery slip (type 05, form 6, 'N' in the symbol) from each builder: the seller's
        // contact details go into BanMR as text, and the slip passes PXKKVCNB.xsd.
        [Theory]
        [InlineData("LR")]
        [InlineData("CK")]
        [InlineData("TT68")]
        public void PhieuXuatKho_BanMRLaVanBan(string job)
        {
            // Ids 60, 63 and 66.
            decimal id = 60 + So(job);
            // Type 05 with form 6 and an "N" in the symbol; the single line uses rate -2.
            HoaDon(id, new { MA_LOAI_HOA_DON = "05", MAU_SO = "6", KY_HIEU = "C25NAA", BEN_BAN_DIEN_THOAI = "024 1234", LENH_DIEU_DONG_SO = "LDD-1", MA_KHO_XUAT = "Kho A",
                HO_TEN_NGUOI_VAN_CHUYEN = "Nguyễn Văn C", MA_PHUONG_TIEN_VAN_CHUYEN = "Xe tải", BEN_MUA_DIA_CHI = "Kho B", TONG_TIEN_HANG = 100000m, TONG_THANH_TOAN = 100000m }, null,
                Hang(1, 100000, -2));

            XDocument x = Xml(job, id);

            Assert.Equal("6", V(x, "KHMSHDon"));
            // Value is the unescaped text of DLieu, so markup-looking content here shows the
            // seller details were written as text, not as child elements.
            string banMR = Khoi(x, "NDHDon").Descendants("TTin").First(t => V(t, "TTruong") == "BanMR").Element("DLieu").Value;
            // StartsWith, because more of the seller's details follow.
            Assert.StartsWith("<DC>Hà Nội</DC><DT>024 1234</DT>", banMR);
        }

        // --- job 4 ---

        // The list XML itemises the lines under the list number, and the caller's connection stays
        // open, also when the invoice is not there.
        [Fact]
        public void BangKe_XmlVaKetNoiVanMo()
        {
            HoaDon(95, new { TONG_TIEN_HANG = 300000m, TONG_TIEN_THUE = 30000m, TONG_THANH_TOAN = 330000m, THONG_BAO_BANG_KE = 1 }, null,
                Hang(1, 100000, 10), Hang(2, 100000, 10));
            var e = new MsgError();
            using (var cn = new SqlConnection(db.ConnectionString))
            {
                // The list builder takes the connection, a 0 and an empty string, and no
                // transaction.
                XDocument x = HopLe(XmlHoaDonDienTu.CreateHDDTXMLBangKe(95, ref e, cn, 0, ""), e);
                Assert.Equal(ConnectionState.Open, cn.State);
                // Here the list number is the invoice id.
                Assert.Equal("95", V(x, "SBKe"));
                // Both lines are itemised rather than summed into one.
                Assert.Equal(2, x.Descendants("HHDVu").Count());

                // e is reused, but HopLe already asserted its description empty, so a non-empty
                // one afterwards comes from this call.
                Assert.Equal("", XmlHoaDonDienTu.CreateHDDTXMLBangKe(999, ref e, cn, 0, ""));
                Assert.False(string.IsNullOrEmpty(e.Description));
                Assert.Equal(ConnectionState.Open, cn.State);
            }
        }
    }
}
