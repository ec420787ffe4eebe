/*
 * Checks clsValidXML.ValidationXML, which returns a verdict for an XML string and hands back an
 * error message through its ref argument. The documents it checks are built here from string
 * templates. HDon builds invoices and slips whose totals and VAT fields depend on the form number,
 * and BTHDLieu builds data summary tables. Mau picks a valid sample for each document kind, and
 * KiemTra runs the validator, asserts the expected verdict and returns the message, which is empty
 * for a valid document.
 */
using EVTARO.ValidXML;
using Xunit;

namespace Tests
{
    // EVTARO.ValidXML through clsValidXML.ValidationXML, on documents in the tax authority's format. The
    // class keeps its results in static fields, so all its tests stay in this one class, which
    // xunit runs one test at a time.
    [Collection("Database")]
    public class ValidXmlTests
    {
        /// <summary>
        /// Seller block with name, tax code and address in the order the schema expects; tests
        /// append to it or cut from it.
        /// </summary>
        private const string NBan = "<Ten>Công ty A</Ten><MST>0100000002</MST><DChi>Hà Nội</DChi>";
        /// <summary>
        /// Signature list appended after the data element of every document built here.
        /// </summary>
        private const string DSCKS = "<DSCKS><NBan><Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignedInfo/></Signature></NBan></DSCKS>";

        // An invoice or slip: the totals follow the form (VAT rates for 1, none for 6).
        private static string HDon(string khms, string khhd, string shdon = "1", string nban = NBan, string goc = "HDon")
        {
            // Form 1 adds a VAT rate per line and a per-rate total, form 6 has no totals block at
            // all, and other forms get only the payable totals.
            string tsuat = khms == "1" ? "<TSuat>10%</TSuat>" : "";
            string ttoan = khms == "6" ? "" : "<TToan>"
                + (khms == "1" ? "<THTTLTSuat><LTSuat><TSuat>10%</TSuat><ThTien>100000</ThTien><TThue>10000</TThue></LTSuat></THTTLTSuat><TgTCThue>100000</TgTCThue><TgTThue>10000</TgTThue>" : "")
                + "<TgTTTBSo>110000</TgTTTBSo><TgTTTBChu>Một trăm mười nghìn đồng</TgTTTBChu></TToan>";
            // goc replaces the root name, so a test can give a root the validator does not know.
            return "<" + goc + "><DLHDon Id=\"d\"><TTChung><PBan>2.0.0</PBan><THDon>Hóa đơn</THDon><KHMSHDon>" + khms + "</KHMSHDon><KHHDon>" + khhd
                + "</KHHDon><SHDon>" + shdon + "</SHDon><NLap>2025-06-01</NLap><DVTTe>VND</DVTTe><TGia>1</TGia><MSTTCGP>0100000001</MSTTCGP></TTChung>"
                + "<NDHDon><NBan>" + nban + "</NBan><NMua><Ten>Công ty B</Ten></NMua><DSHHDVu><HHDVu><TChat>1</TChat><STT>1</STT><THHDVu>Hàng</THHDVu>"
                + "<SLuong>2</SLuong><DGia>50000</DGia><ThTien>100000</ThTien>" + tsuat + "</HHDVu></DSHHDVu>" + ttoan + "</NDHDon></DLHDon>" + DSCKS + "</" + goc + ">";
        }

        private static string BTHDLieu(string lDau, string bsLThu = "")
        {
            // lDau fills LDau and bsLThu is inserted right after it, so BTHDLIEUBS gets LDau 0
            // followed by BSLThu 1.
            return "<BTHDLieu><DLBTHop Id=\"d\"><TTChung><PBan>2.0.0</PBan><MSo>01/TH-HĐĐT</MSo><Ten>Bảng tổng hợp dữ liệu hóa đơn điện tử</Ten><SBTHDLieu>1</SBTHDLieu>"
                + "<LKDLieu>T</LKDLieu><KDLieu>06/2025</KDLieu><LDau>" + lDau + "</LDau>" + bsLThu + "<NLap>2025-07-01</NLap><TNNT>Công ty A</TNNT><MST>0100000002</MST>"
                + "<HDDIn>0</HDDIn><LHHoa>1</LHHoa></TTChung><NDBTHDLieu><DSDLieu><DLieu><STT>1</STT><KHMSHDon>1</KHMSHDon><KHHDon>C25TAA</KHHDon><SHDon>1</SHDon>"
                + "<NLap>2025-06-01</NLap><TSuat>10%</TSuat><TgTThue>10000</TgTThue><TgTTToan>110000</TgTTToan><TThai>0</TThai></DLieu></DSDLieu></NDBTHDLieu></DLBTHop>" + DSCKS + "</BTHDLieu>";
        }

        private static string Mau(string loai)
        {
            // The slip kinds use series letters N and B and each add one seller element, LDDNBo or
            // HDKTSo; any kind not listed, XMLTOKHAI among them, returns a registration
            // declaration.
            switch (loai)
            {
                case "HDGTGT": return HDon("1", "C25TAA");
                case "HDBH": return HDon("2", "C25TAA");
                case "PXKKVCNB": return HDon("6", "C25NAA", nban: "<Ten>Công ty A</Ten><MST>0100000002</MST><LDDNBo>01/LĐĐ</LDDNBo><DChi>Kho 1</DChi>");
                case "PXKKHGDL": return HDon("6", "C25BAA", nban: "<Ten>Công ty A</Ten><MST>0100000002</MST><HDKTSo>01/HĐKT</HDKTSo><DChi>Kho 1</DChi>");
                case "BTHDLIEULD": return BTHDLieu("1");
                case "BTHDLIEUBS": return BTHDLieu("0", "<BSLThu>1</BSLThu>");
                case "TBHDDTCSS":
                    return "<TBao><DLTBao Id=\"d\"><PBan>2.0.0</PBan><MSo>04/SS-HĐĐT</MSo><Ten>Thông báo hóa đơn điện tử có sai sót</Ten><Loai>1</Loai><MCQT>10100</MCQT>"
                        + "<TCQT>Thuế cơ sở 1</TCQT><TNNT>Công ty A</TNNT><MST>0100000002</MST><DDanh>Hà Nội</DDanh><NTBao>2025-06-02</NTBao><DSHDon><HDon><STT>1</STT>"
                        + "<KHMSHDon>1</KHMSHDon><KHHDon>C25TAA</KHHDon><SHDon>1</SHDon><Ngay>2025-06-01</Ngay><LADHDDT>1</LADHDDT><TCTBao>1</TCTBao><LDo>Sai tên người mua</LDo>"
                        + "</HDon></DSHDon></DLTBao>" + DSCKS + "</TBao>";
                default:
                    return "<TKhai><DLTKhai Id=\"d\"><TTChung><PBan>2.1.0</PBan><MSo>01/ĐKTĐ-HĐĐT</MSo><Ten>Tờ khai đăng ký/thay đổi thông tin sử dụng hóa đơn điện tử</Ten>"
                        + "<HThuc>1</HThuc><NSDDPLuat>1980-05-07</NSDDPLuat><TNNT>Công ty A</TNNT><MST>0100000002</MST><CQTQLy>Thuế cơ sở 1</CQTQLy><MCQTQLy>10100</MCQTQLy>"
                        + "<TNDDPLuat>Nguyễn Văn An</TNDDPLuat><DTDDPLuat>0900000000</DTDDPLuat><GTinh>1</GTinh><DCLHe>Hà Nội</DCLHe><DCTDTu>a@congtya.vn</DCTDTu>"
                        + "<DDanh>Hà Nội</DDanh><NLap>2025-06-01</NLap></TTChung><NDTKhai><HTHDon><CMa>1</CMa><CMTMTTien>0</CMTMTTien><KCMa>0</KCMa></HTHDon>"
                        + "<HTGDLHDDT><NNTDBKKhan>0</NNTDBKKhan><NNTKTDNUBND>0</NNTKTDNUBND><CQXLTSCong>0</CQXLTSCong><CDLTTDCQT>0</CDLTTDCQT><CDLQTCTN>0</CDLQTCTN></HTGDLHDDT>"
                        + "<PThuc><CDDu>1</CDDu><CBTHop>0</CBTHop></PThuc><LHDSDung><HDGTGT>1</HDGTGT><HDGTGTTHBLai>0</HDGTGTTHBLai><HDBHang>0</HDBHang><HDBHTHBLai>0</HDBHTHBLai>"
                        + "<HDTMai>0</HDTMai><HDBTSCong>0</HDBTSCong><HDBHDTQGia>0</HDBHDTQGia><HDKhac>0</HDKhac><CTu>0</CTu></LHDSDung><DSCTSSDung><CTS><STT>1</STT>"
                        + "<TTChuc>Tổ chức chứng thực</TTChuc><Seri>5400ABCD</Seri><TNgay>2025-01-01T00:00:00</TNgay><DNgay>2027-01-01T00:00:00</DNgay><HThuc>1</HThuc></CTS>"
                        + "</DSCTSSDung></NDTKhai></DLTKhai><DSCKS/></TKhai>";
            }
        }

        private static string KiemTra(string xml, bool hopLe)
        {
            string loi = "";
            // The verdict is asserted first; the message comes back through ref for the caller to
            // check.
            Assert.Equal(hopLe, clsValidXML.ValidationXML(xml, ref loi));
            return loi;
        }

        // Each document picks its own schema: the slips, the LD/BS tables and the sales invoice
        // each carry an element the schema of a neighbouring type does not accept.
        [Theory]
        [InlineData("HDGTGT")]
        [InlineData("HDBH")]
        [InlineData("PXKKVCNB")]
        [InlineData("PXKKHGDL")]
        [InlineData("XMLTOKHAI")]
        [InlineData("TBHDDTCSS")]
        [InlineData("BTHDLIEULD")]
        [InlineData("BTHDLIEUBS")]
        public void MoiLoaiHopLeVoiSchemaCuaNo(string loai)
        {
            // A valid document leaves the message empty.
            Assert.Equal("", KiemTra(Mau(loai), true));
        }

        // A leading XML declaration, in whatever quotes and encoding name, does not hide the root.
        [Fact]
        public void KhaiBaoXmlNgoacKepDuocBoQua()
        {
            // The declaration is followed by CRLF before the root.
            Assert.Equal("", KiemTra("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + Mau("HDGTGT"), true));
        }

        // The count covers the whole inner text of TTKhac, TTin tags included (74 characters
        // here), less line breaks and tabs: exactly 500 passes. The element named is the one
        // after </TTKhac>.
        [Theory]
        [InlineData("", 438, "<NBan>: Độ dài thẻ <TTKhac> vượt quá 500 ký tự ( Số ký tự vượt quá: 12 )")]
        [InlineData("\r\n\t\t", 426, "")]
        public void TTKhacQua500KyTuBiTuChoi(string thut, int soKyTu, string loiMongDoi)
        {
            // The counted text is 74 characters of TTin markup plus soKyTu letters: 438 + 74 =
            // 512, which is 12 over 500. With four indent characters, 426 + 74 = 500 passes
            // because the line breaks and tabs are not counted.
            string ttKhac = "<TTKhac>" + thut + "<TTin><TTruong>GChu</TTruong><KDLieu>string</KDLieu><DLieu>" + new string('a', soKyTu) + "</DLieu></TTin>" + thut + "</TTKhac>";
            // The expected verdict follows from the message: an empty message means valid.
            Assert.Equal(loiMongDoi, KiemTra(HDon("1", "C25TAA", nban: NBan + ttKhac), loiMongDoi == ""));
        }

        [Theory]
        [InlineData("HoaDon", "1", "C25TAA", "File XML không đúng định dạng")]
        [InlineData("HDon", "5", "C25TAA", "File XML không đúng định dạng")]
        [InlineData("HDon", "6", "C25NAAA", "File XML không đúng định dạng")]
        [InlineData("HDon", "6", "C25TAA", "Ký hiệu hóa đơn sai")]
        public void GocHoacKyHieuLaBiTuChoi(string goc, string khms, string khhd, string loiMongDoi)
        {
            // An unknown root, form 5 and a seven-letter series all give the format message, while
            // a T series on form 6, whose valid samples use N or B, gets the series message.
            Assert.Equal(loiMongDoi, KiemTra(HDon(khms, khhd, goc: goc), false));
        }

        [Fact]
        public void BTHDLieuLDauKhac0Va1BiTuChoi()
        {
            // The samples pass with LDau 1 and 0; a value of 2 yields the generic data message.
            Assert.Equal("Lỗi dữ liệu xml", KiemTra(BTHDLieu("2"), false));
        }

        // The validator's English messages come back through GetError in Vietnamese.
        [Theory]
        [InlineData("C25TAA", "1", "<Ten>Công ty A</Ten><MST>0100000002</MST>", "ERROR:Thẻ 'NBan' có nội dung chưa hoàn chỉnh. ", "")]
        [InlineData("C25TAA", "1", "<Ten>Công ty A</Ten><DChi>Hà Nội</DChi>",
            "ERROR:Thẻ 'NBan' có phần tử con không hợp lệ: thiếu thẻ, thừa thẻ hoặc sai thứ tự hiển thị thẻ tại vị trí thẻ 'DChi'. ", "")]
        [InlineData("C25TAAA", "1", NBan, "ERROR:Thẻ 'KHHDon' không hợp lệ  - Giá trị  'C25TAAA' không hợp lệ theo kiểu dữ liệu ",
            " - Độ dài giá trị của thẻ vượt quá số lượng ký tự cho phép.")]
        [InlineData("C25TAA", "abc", NBan, "ERROR:Thẻ 'SHDon' không hợp lệ  - Giá trị  'abc' không hợp lệ theo kiểu dữ liệu ",
            " - Chuỗi 'abc' không phải là giá trị kiểu số.")]
        public void LoiSchemaBaoBangTiengViet(string khhd, string shdon, string nban, string dau, string cuoi)
        {
            // Row by row: a seller without DChi is incomplete, one without MST finds DChi out of
            // place, a seven-character series is too long and a non-numeric SHDon fails the number
            // type; dau and cuoi check only the message's start and end.
            string loi = KiemTra(HDon("1", khhd, shdon, nban), false);
            Assert.StartsWith(dau, loi);
            Assert.EndsWith(cuoi, loi);
        }
    }
}
