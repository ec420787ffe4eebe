/*
 * Exercises the invoice validator through its static entry points, using invoice DataSets built in
 * memory. HoaDon builds a baseline invoice that passes every check, and each test then changes one
 * or more cells so it can assert on the error code and messages that come back. The validation
 * mode is a separate static SetType call that returns nothing, so each test that validates sets
 * the mode itself before calling ValidHoaDon or ValidHoaDonHang. Header errors are checked with
 * the invoice-id prefix, line errors without it, and the import mode is shown to let invalid data
 * through.
 */
using System;
using System.Data;
using EINVOICE.VALIDATION;
using EINVOICE.VALIDATION.Entities;
using Xunit;

namespace Tests
{
    // EINVOICE.VALIDATION through ExecuteValidation, with the invoice DataSet a caller builds: a DHOADON
    // header table and DHOADON_HANG lines, typed as the database returns them.
    public class ValidationTests
    {
        /// <summary>
        /// The header row and both line rows carry the same id, and the id appears in header error
        /// messages, so tests can pass different ids to tell two invoices apart.
        /// </summary>
        private static DataSet HoaDon(decimal id)
        {
            DataSet ds = new DataSet();
            DataTable hd = ds.Tables.Add("DHOADON");
            // Each entry pairs a column name with its value, and the column's type is taken from
            // the value's runtime type. So NGAY_HOA_DON becomes a DateTime column, the amounts
            // decimal, TRANG_THAI_DIEU_CHINH int, and the rest string. The totals agree: 100000
            // plus 10000 tax gives 110000.
            object[][] cot =
            {
                new object[] { "DHOADONID", id },
                new object[] { "MA_LOAI_HOA_DON", "01" },
                new object[] { "MAU_SO", "1" },
                new object[] { "KY_HIEU", "C25TAA" },
                new object[] { "NGAY_HOA_DON", new DateTime(2025, 3, 15) },
                new object[] { "SO_HOA_DON", "0000123" },
                new object[] { "BEN_BAN_MA_DV", "0101234567" },
                new object[] { "BEN_BAN_TEN_DV", "Công ty TNHH An Phát" },
                new object[] { "BEN_MUA_MA_DV", "0109876543-001" },
                new object[] { "BEN_MUA_TEN_DV", "Công ty CP Bình Minh" },
                new object[] { "BEN_MUA_DIA_CHI", "12 Láng Hạ, Hà Nội" },
                new object[] { "TONG_TIEN_HANG", 100000m },
                new object[] { "TONG_TIEN_THUE", 10000m },
                new object[] { "TONG_THANH_TOAN", 110000m },
                new object[] { "TONG_THANH_TOAN_BANG_CHU", "Một trăm mười nghìn đồng" },
                new object[] { "MA_NT", "VND" },
                new object[] { "MA_HINHTHUCTT", "TM/CK" },
                new object[] { "TY_GIA", 1m },
                new object[] { "TRANG_THAI_DIEU_CHINH", 1 },
            };
            DataRow row = hd.NewRow();
            foreach (object[] c in cot)
            {
                // The column and the row's cell are set in the same pass, so every column added
                // here receives a value.
                hd.Columns.Add((string)c[0], c[1].GetType());
                row[(string)c[0]] = c[1];
            }
            hd.Rows.Add(row);

            DataTable hang = ds.Tables.Add("DHOADON_HANG");
            hang.Columns.Add("DHOADONID", typeof(decimal));
            hang.Columns.Add("MA_HANG", typeof(string));
            hang.Columns.Add("TEN_HANG", typeof(string));
            hang.Columns.Add("MA_DVT", typeof(string));
            hang.Columns.Add("SO_LUONG", typeof(decimal));
            hang.Columns.Add("DON_GIA", typeof(decimal));
            hang.Columns.Add("THANH_TIEN", typeof(decimal));
            hang.Columns.Add("IS_DIEU_CHINH", typeof(int));
            // The line amounts add up to the header: 10 × 5000 = 50000 and 5 × 10000 = 50000,
            // giving TONG_TIEN_HANG 100000. IS_DIEU_CHINH is DBNull on the first line and 1 on the
            // second, so the baseline passes with both.
            hang.Rows.Add(id, "SP01", "Bút bi", "CAI", 10m, 5000m, 50000m, DBNull.Value);
            hang.Rows.Add(id, "SP02", "Vở kẻ ngang", "QUYEN", 5m, 10000m, 50000m, 1);
            return ds;
        }

        /// <summary>
        /// Turns the enum value into the three-digit string used in ErrorMessage.CODE, so a value
        /// of 7 becomes "007".
        /// </summary>
        private static string Code(ERROR_HOADON loi)
        {
            return ((int)loi).ToString("000");
        }

        [Fact]
        public void GoodInvoiceAndLinesPass()
        {
            ExecuteValidation.SetType(VALID_TYPE.LUU_HOA_DON);
            DataSet ds = HoaDon(101);

            Assert.Null(ExecuteValidation.ValidHoaDon(ds));
            Assert.Null(ExecuteValidation.ValidHoaDonHang(ds.Tables["DHOADON_HANG"].Rows));
        }

        [Theory]
        [InlineData("KY_HIEU", null, ERROR_HOADON.KyHieu_KHONG_DUOC_RONG, "Ký hiệu không được rỗng.")]
        [InlineData("BEN_BAN_MA_DV", "01012345", ERROR_HOADON.BenBanMaSoThue_KHONG_DUNG_DINH_DANG, "Mã số thuế bên bán không đúng định dạng.")]
        [InlineData("KY_HIEU", "C25TAAX", ERROR_HOADON.KyHieu_DO_DAI_TOI_DA, "Ký hiệu vượt quá độ dài tối đa.")]
        [InlineData("NGAY_HOA_DON", "2200-01-01", ERROR_HOADON.NgayTaoHoaDon_NAM_KHONG_DUNG_PHAM_VI, "Ngày hóa đơn có năm không đúng phạm vi.")]
        [InlineData("SO_HOA_DON", "12A", ERROR_HOADON.SoHoaDon_KHONG_DUNG_DINH_DANG, "Số hóa đơn không đúng định dạng.")]
        public void BadHeaderGivesItsCodeAndMessage(string cot, string giaTri, ERROR_HOADON loi, string moTa)
        {
            ExecuteValidation.SetType(VALID_TYPE.LUU_HOA_DON);
            DataSet ds = HoaDon(101);
            DataRow row = ds.Tables["DHOADON"].Rows[0];
            // NGAY_HOA_DON has a DateTime column, so that case parses the string. Because ?? binds
            // tighter than ?:, a null value in any other case is stored as DBNull.Value.
            row[cot] = cot == "NGAY_HOA_DON" ? (object)DateTime.Parse(giaTri) : (object)giaTri ?? DBNull.Value;

            ErrorMessage message = ExecuteValidation.ValidHoaDon(ds);

            Assert.Equal(Code(loi), message.CODE);
            // Header messages begin with the failing invoice's id, here 101 from HoaDon(101).
            Assert.Equal("Lỗi hóa đơn DHOADONID = 101 : " + moTa, message.VN_DESCRIPTION);
        }

        [Theory]
        [InlineData("SO_LUONG", -1, ERROR_HOADON.SoLuong_KHONG_DUOC_AM, "Số lượng không được âm.")]
        [InlineData("IS_DIEU_CHINH", 2, ERROR_HOADON.TrangThaiDieuChinh_KHONG_DUNG_GIA_TRI, "Trạng thái điều chỉnh của hàng hóa không đúng giá trị.")]
        public void BadLineGivesItsCodeAndMessage(string cot, int giaTri, ERROR_HOADON loi, string moTa)
        {
            ExecuteValidation.SetType(VALID_TYPE.LUU_HOA_DON);
            DataSet ds = HoaDon(101);
            DataRowCollection rows = ds.Tables["DHOADON_HANG"].Rows;
            // Only the second line is changed, so the first line stays valid and the error has to
            // come from the edited one.
            rows[1][cot] = giaTri;

            ErrorMessage message = ExecuteValidation.ValidHoaDonHang(rows);

            Assert.Equal(Code(loi), message.CODE);
            // Line errors carry only the description, with no invoice-id prefix.
            Assert.Equal(moTa, message.VN_DESCRIPTION);
        }

        [Fact]
        public void UnknownCodeGivesNotFoundMessage()
        {
            // "999" is not a defined code, so the result is LOI_KHONG_TIM_THAY, with the requested
            // code appended to the description.
            ErrorMessage message = ExecuteValidation.ReturnMessageError("999");

            Assert.Equal("LOI_KHONG_TIM_THAY", message.CODE);
            Assert.Equal("Không tìm thấy mô tả lỗi. 999", message.EN_DESCRIPTION);
        }

        [Fact]
        public void ImportTypeLetsEveryInvoicePass()
        {
            // In IMPORT_HOADON mode, the same kinds of values that fail in LUU_HOA_DON mode (empty
            // symbol, "12A", negative quantity) all return null.
            ExecuteValidation.SetType(VALID_TYPE.IMPORT_HOADON);
            DataSet ds = HoaDon(101);
            ds.Tables["DHOADON"].Rows[0]["KY_HIEU"] = DBNull.Value;
            ds.Tables["DHOADON"].Rows[0]["SO_HOA_DON"] = "12A";
            ds.Tables["DHOADON_HANG"].Rows[0]["SO_LUONG"] = -1m;

            Assert.Null(ExecuteValidation.ValidHoaDon(ds));
            Assert.Null(ExecuteValidation.ValidHoaDonHang(ds.Tables["DHOADON_HANG"].Rows));
        }

        [Fact]
        public void TwoFailingInvoicesEachNameOnlyTheirOwnId()
        {
            ExecuteValidation.SetType(VALID_TYPE.LUU_HOA_DON);
            DataSet first = HoaDon(101);
            DataSet second = HoaDon(102);
            first.Tables["DHOADON"].Rows[0]["KY_HIEU"] = DBNull.Value;
            second.Tables["DHOADON"].Rows[0]["KY_HIEU"] = DBNull.Value;

            // Validating two invoices one after the other shows that each prefix is built from the
            // invoice passed in, not carried over from the earlier call, in both the Vietnamese
            // and English descriptions.
            ErrorMessage m1 = ExecuteValidation.ValidHoaDon(first);
            ErrorMessage m2 = ExecuteValidation.ValidHoaDon(second);

            Assert.Equal("Lỗi hóa đơn DHOADONID = 101 : Ký hiệu không được rỗng.", m1.VN_DESCRIPTION);
            Assert.Equal("Lỗi hóa đơn DHOADONID = 102 : Ký hiệu không được rỗng.", m2.VN_DESCRIPTION);
            Assert.Equal("Error DHOADONID = 101 : Invoice symbol must not be empty.", m1.EN_DESCRIPTION);
            Assert.Equal("Error DHOADONID = 102 : Invoice symbol must not be empty.", m2.EN_DESCRIPTION);
        }
    }
}
