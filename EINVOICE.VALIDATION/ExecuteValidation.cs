/*
 * Validates e-invoice data taken from DataSet rows and turns the first failing rule into a
 * bilingual ErrorMessage. SetType first fills the shared ListError with the error codes that are
 * switched on for one kind of operation. Each check in ValidatatePropertiesHoaDon and
 * ValidatatePropertiesHangHoa runs only when IsCheckError finds its code in that list, and the
 * first enabled check that fails returns its ERROR_HOADON code, with 0 meaning every enabled check
 * passed. ValidHoaDon and ValidHoaDonHang map rows to entities through clsCommon, run those
 * checks, and pad a failing code to three digits to look it up with ReturnMessageError. Messages
 * come from an XML catalogue in ValidResource that LoadXMLFileError parses and keeps in
 * ListErrorStore. All state is static, so SetType must run before any validation, and its latest
 * call governs every caller in the process.
 */
using System;
using EINVOICE.VALIDATION.Entities;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Data;

namespace EINVOICE.VALIDATION
{
    /// <summary>
    /// Holds no instance data: the list of enabled checks and the message cache live for the whole
    /// process and are shared by every caller and thread.
    /// </summary>
    public static class ExecuteValidation
    {
       /// <summary>
       /// Error codes whose checks are switched on. SetType replaces the whole list and
       /// IsCheckError reads it. The list stays null until SetType first runs, so IsCheckError, and
       /// with it every validator, throws a NullReferenceException before that call.
       /// </summary>
       public  static List<ERROR_HOADON> ListError { get; set; }
        /// <summary>
        /// Backing field for ListErrorStore; it holds the parsed message catalogue once
        /// LoadXMLFileError has filled it.
        /// </summary>
        private static List<ErrorMessage> ListErrorStored;
        /// <summary>
        /// Cache of the catalogue that ReturnMessageError searches. Assigning here replaces that
        /// catalogue for everyone, and setting it to null or to an empty list makes the next lookup
        /// parse the XML resource again.
        /// </summary>
        public static List<ErrorMessage> ListErrorStore { get { return ListErrorStored; }set { ListErrorStored = value; } }
        #region set valid by type


        /// <summary>
        /// Builds a fresh list on each call, so codes enabled for an earlier type never carry over.
        /// Only VALID_TYPE.LUU_HOA_DON adds codes. For the other listed types, and for any value
        /// not listed, the list stays empty: IsCheckError is then false for every code and both
        /// property validators return 0.
        /// </summary>
        public static void SetType(VALID_TYPE valid)
        {           
            ListError = new List<ERROR_HOADON>();
            switch (valid)
            {
                case VALID_TYPE.IMPORT_HOADON:
                    #region valid import hoàn

                    #endregion
                    break;
                case VALID_TYPE.LUU_HOA_DON:
                    #region valid luu hoa don
                    // Each code added here switches on the matching if-block in the validators. A
                    // check whose code is missing from this list is skipped, and a code added here
                    // has an effect only if a validator tests for it.
                    ListError.Add(ERROR_HOADON.MaLoaiHoaDon_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.MaLoaiHoaDon_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.MaLoaiHoaDon_KHONG_CO_TRONG_DM);
                    ListError.Add(ERROR_HOADON.MauSo_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.MauSo_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.MauSo_KHONG_CO_TRONG_DM);
                    ListError.Add(ERROR_HOADON.KyHieu_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.KyHieu_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.KyHieu_KHONG_CO_TRONG_DM);
                    ListError.Add(ERROR_HOADON.NgayTaoHoaDon_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.NgayTaoHoaDon_KHONG_DUNG_DINH_DANG);
                    ListError.Add(ERROR_HOADON.NgayTaoHoaDon_NAM_KHONG_DUNG_PHAM_VI);
                    ListError.Add(ERROR_HOADON.SoHoaDon_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.SoHoaDon_KHONG_DUNG_DINH_DANG);
                    ListError.Add(ERROR_HOADON.BenBanMaDonVi_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.BenBanMaDonVi_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenBanMaDonVi_KHONG_CO_TRONG_DM);
                    ListError.Add(ERROR_HOADON.BenBanMaSoThue_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.BenBanMaSoThue_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenBanMaSoThue_KHONG_CO_TRONG_DM);
                    ListError.Add(ERROR_HOADON.BenBanMaSoThue_KHONG_DUNG_DINH_DANG);
                    ListError.Add(ERROR_HOADON.BenBanMaSoThue_KHONG_HOP_LE);
                    ListError.Add(ERROR_HOADON.BenBanTenDonVi_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.BenBanTenDonVi_DO_DAI_TOI);
                    ListError.Add(ERROR_HOADON.BenBanDienThoai_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenBanFax_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenBanTaiKhoanNganHang_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenBanTenNganHang_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenMuaMaDonVi_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenMuaMaSoThue_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenMuaMaSoThue_KHONG_DUNG_DINH_DANG);
                    ListError.Add(ERROR_HOADON.BenMuaTenDonVi_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenMuaHoTen_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenMuaDiaChi_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenMuaDiaChi_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.BenMuaEmail_KHONG_DUNG_DINH_DANG);
                    ListError.Add(ERROR_HOADON.BenMuaEmail_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenMuaDienThoai_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenMuaFax_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenMuaTaiKhoanNganHang_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.BenMuaTenNganHang_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.TienThueVat_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.TongTienHang_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.TongTienHang_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.TongTienThanhToan_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.TongTienThanhToan_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.TongTienThanhToanBangChu_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.TongTienThanhToanBangChu_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.DongTienThanhToan_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.DongTienThanhToan_KHONG_CO_TRONG_DM);
                    ListError.Add(ERROR_HOADON.DongTienThanhToan_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.HinhThucThanhToan_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.HinhThucThanhToan_KHONG_CO_TRONG_DANH_MUC);
                    ListError.Add(ERROR_HOADON.HinhThucThanhToan_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.TyGia_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.TyGia_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.TyGia_KHONG_DUNG_PHAM_VI);
                    ListError.Add(ERROR_HOADON.TrangThaiDieuChinh_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.TrangThaiDieuChinh_KHONG_CO_TRONG_DM);
                    ListError.Add(ERROR_HOADON.MaHang_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.TenHang_KHONG_DUOC_RONG);
                    ListError.Add(ERROR_HOADON.TenHang_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.SoLuong_KHONG_DUOC_AM);
                    ListError.Add(ERROR_HOADON.SoLuong_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.DonViTinh_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.DonViTinh_KHONG_CO_TRONG_DM);
                    ListError.Add(ERROR_HOADON.DonGia_KHONG_DUOC_AM);
                    ListError.Add(ERROR_HOADON.DonGia_DO_DAI_TOI_DA);
                    ListError.Add(ERROR_HOADON.ThanhTien_KHONG_DUOC_AM);
                    ListError.Add(ERROR_HOADON.ThanhTien_DO_DAI_TOI_DA);
                    // This item-level code is tested by ValidatatePropertiesHangHoa against
                    // DieuChinh. It is separate from TrangThaiDieuChinh_KHONG_CO_TRONG_DM, which
                    // governs the 1 to 9 range of the invoice-level status.
                    ListError.Add(ERROR_HOADON.TrangThaiDieuChinh_KHONG_DUNG_GIA_TRI);
                    #endregion
                    break;
                case VALID_TYPE.CAP_SO_HOA_DON:
                    #region valid
                    #endregion
                    break;
                case VALID_TYPE.KY_SO_HOA_DON:
                    #region valid
                    #endregion
                    break;
                case VALID_TYPE.XAC_THUC_HOA_DON:
                    #region valid
                    #endregion
                    break;
            }

        }

        /// <summary>
        /// A linear List.Contains lookup against the codes chosen by the latest SetType call; a
        /// code listed twice gives the same answer as once.
        /// </summary>
        public static bool IsCheckError(ERROR_HOADON errorCode)
        {
            return ListError.Contains(errorCode);
        }
        #endregion
        /// <summary>
        /// description for code error hệ thống
        /// </summary>
        #region get description error
        public static List<ErrorMessage> LoadXMLFileError()
        {
            // Returns the cached catalogue only when it is non-null and non-empty. A resource that
            // yields no usable entries leaves an empty list behind, so that resource is parsed
            // again on every call.
            if(ListErrorStore!=null)
            {
                if(ListErrorStore.Count>0)
                {
                    return ListErrorStore;
                }
            }
            List<ErrorMessage> list = new List<ErrorMessage>();
            XmlDocument document = new XmlDocument();
            // The catalogue text comes from the ValidResource string and is parsed with LoadXml,
            // not loaded from a path; text that is not well-formed XML makes LoadXml throw an
            // XmlException.
            document.LoadXml(ValidResource.CofigErrorsMessage);
            // The XPath is relative to the document node, so only ERROR elements directly under a
            // root element named ERRORS are read, in document order.
            XmlNodeList listNode = document.SelectNodes("ERRORS/ERROR");
            ErrorMessage erroMsg;
            foreach (XmlNode nodeError in listNode)
            {
                erroMsg = new ErrorMessage();
                // Entries without a CODE child are skipped. Only CODE is tested for presence; the
                // two description children are read without a null check.
                if (nodeError.SelectSingleNode("CODE")!=null)
                {
                    erroMsg.CODE = nodeError.SelectSingleNode("CODE").InnerText;
                    erroMsg.EN_DESCRIPTION = nodeError.SelectSingleNode("EN_DESCRIPTION").InnerText;
                    erroMsg.VN_DESCRIPTION = nodeError.SelectSingleNode("VN_DESCRIPTION").InnerText;
                    list.Add(erroMsg);
                }
            }
            // Stored before returning, so later ReturnMessageError calls reuse this list instead
            // of parsing again.
            ListErrorStore = list;
            return list;
        }
        /// <summary>
        /// Validates only the first row of the first table as the invoice header, plus any line
        /// items the mapping places in listHangHoa, and returns null when every enabled check
        /// passes. The DataSet needs at least one table with at least one row, since
        /// Tables[0].Rows[0] is indexed without a check.
        /// </summary>
        public static ErrorMessage ValidHoaDon(DataSet dsHoaDon)
        {
            HoaDonEntity hoadon = clsCommon.MappingHoaDonProperties(dsHoaDon.Tables[0].Rows[0], null, null);
            // Header fields are checked first and then each item in listHangHoa; only the first
            // failing enabled code comes back.
            ERROR_HOADON codeError = ValidatatePropertiesHoaDon(hoadon);
            // The validators signal success with 0, so this test relies on every ERROR_HOADON
            // member used for a failure having a positive value.
            if (codeError > 0)
            {
            // Catalogue codes are at least three characters long. A code with value 7 becomes
            // "007" and 45 becomes "045", while 1234 stays "1234", because PadLeft only adds
            // characters and never trims.
            string code = ((int)codeError).ToString().PadLeft(3,'0');
                // If no catalogue entry matches, this is the fallback message, whose
                // VN_DESCRIPTION is null. The concatenation below then treats that null as an
                // empty string and yields the prefix followed by nothing.
                ErrorMessage message = ReturnMessageError(code);
                // The invoice id is prefixed to the message only when it is present. The prefix
                // goes into a copy, so the cached catalogue entry stays as it is.
                if (!string.IsNullOrEmpty(hoadon.DHOADONID))
                {
                    message = new ErrorMessage() { CODE = message.CODE, EN_DESCRIPTION = message.EN_DESCRIPTION, VN_DESCRIPTION = message.VN_DESCRIPTION };
                    message.VN_DESCRIPTION = "Lỗi hóa đơn DHOADONID = " + hoadon.DHOADONID + " : " + message.VN_DESCRIPTION;
                   message.EN_DESCRIPTION = "Error DHOADONID = " + hoadon.DHOADONID + " : " + message.EN_DESCRIPTION;
                }
                return message;
            }
            return null;
        }
        /// <summary>
        /// Valid hóa đơn hàng
        /// </summary>
        /// <param name="rows"></param>
        /// <returns></returns>
        public static ErrorMessage ValidHoaDonHang(DataRowCollection rows)
        {
            // Maps every row to a HangHoaEntity. The loop stops at the first item that fails an
            // enabled check, so later items are not examined; an empty collection returns null.
            List<HangHoaEntity> listHangHoa = clsCommon.MappingHangHoaPropertties(rows);
            foreach (HangHoaEntity item in listHangHoa)
            {
                ERROR_HOADON errorCode = ValidatatePropertiesHangHoa(item);
                if (errorCode > 0)
                {
                    string code = ((int)errorCode).ToString().PadLeft(3, '0');
                    // Unlike ValidHoaDon, this adds no identifier prefix and returns the cached
                    // catalogue entry itself. A caller that edits the returned object changes the
                    // message that every later lookup of that code returns.
                    return ReturnMessageError(code);
                }
            }
            return null;
        }
        /// <summary>
        /// Runs the item checks in a fixed order and returns the first enabled one that fails, or 0
        /// when none do. The order decides which code is reported when an item breaks several
        /// rules: an empty TenHang reports TenHang_KHONG_DUOC_RONG before its length is looked at.
        /// </summary>
        public static ERROR_HOADON ValidatatePropertiesHangHoa(HangHoaEntity hanghoa)
        {
            if (IsCheckError(ERROR_HOADON.MaHang_DO_DAI_TOI_DA))
            {
                // The bounds 0 and 50 are handed to clsCommon.checkLengthOfString. No empty check
                // guards this call, so whether a null MaHang passes is decided there.
                if (!clsCommon.checkLengthOfString(hanghoa.MaHang, 0, 50))
                {
                    return ERROR_HOADON.MaHang_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.TenHang_KHONG_DUOC_RONG))
            {
                // When this check is enabled, the length check below only ever sees a non-empty
                // name.
                if (String.IsNullOrEmpty(hanghoa.TenHang))
                {
                    return ERROR_HOADON.TenHang_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.TenHang_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hanghoa.TenHang, 0, 250))
                {
                    return ERROR_HOADON.TenHang_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.SoLuong_KHONG_DUOC_AM))
            {
                // Fails the item when checkValueDouble reports the quantity inside Double.MinValue
                // to -0.000001, that is, negative. The call is not negated, unlike the range
                // checks around it.
                if (clsCommon.checkValueDouble(hanghoa.SoLuong, Double.MinValue, -0.000001))
                {
                    return ERROR_HOADON.SoLuong_KHONG_DUOC_AM;
                }
            }
            if (IsCheckError(ERROR_HOADON.SoLuong_DO_DAI_TOI_DA))
            {
                // Pairs with the negative check above. That one reports negatives; this one
                // reports any quantity that checkValueDecimal does not accept between 0 and
                // Decimal.MaxValue.
                if (!clsCommon.checkValueDecimal(hanghoa.SoLuong, 0, Decimal.MaxValue))
                {
                    return ERROR_HOADON.SoLuong_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.DonViTinh_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hanghoa.DonViTinh, 0, 50))
                {
                    return ERROR_HOADON.DonViTinh_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.DonViTinh_KHONG_CO_TRONG_DM))
            {
                if (!clsCommon.checkInCategory(hanghoa.DonViTinh, "", ""))
                {
                    return ERROR_HOADON.DonViTinh_KHONG_CO_TRONG_DM;
                }
            }
            // The unit price gets the same pair of tests as SoLuong: first the negative test, then
            // the 0 to Decimal.MaxValue test. ThanhTien below follows the identical pair.
            if (IsCheckError(ERROR_HOADON.DonGia_KHONG_DUOC_AM))
            {
                if (clsCommon.checkValueDouble(hanghoa.DonGia, Double.MinValue, -0.000001))
                {
                    return ERROR_HOADON.DonGia_KHONG_DUOC_AM;
                }
            }
            if (IsCheckError(ERROR_HOADON.DonGia_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkValueDecimal(hanghoa.DonGia, 0, Decimal.MaxValue))
                {
                    return ERROR_HOADON.DonGia_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.ThanhTien_KHONG_DUOC_AM))
            {
                if (clsCommon.checkValueDouble(hanghoa.ThanhTien, Double.MinValue, -0.000001))
                {
                    return ERROR_HOADON.ThanhTien_KHONG_DUOC_AM;
                }
            }
            if (IsCheckError(ERROR_HOADON.ThanhTien_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkValueDecimal(hanghoa.ThanhTien, 0, Decimal.MaxValue))
                {
                    return ERROR_HOADON.ThanhTien_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.TrangThaiDieuChinh_KHONG_DUNG_GIA_TRI))
            {
                // Accepts 1, -1, or a null or empty value, and any other text fails. For example,
                // "2" or "0" fails both exact-match calls and is non-empty, so it is reported. An
                // empty string matches neither number but passes through the last condition.
                if (!clsCommon.checkValueInteger(hanghoa.DieuChinh, 1, 1) && !clsCommon.checkValueInteger(hanghoa.DieuChinh, -1, -1)
                    && !String.IsNullOrEmpty(hanghoa.DieuChinh)
                    )
                {
                    return ERROR_HOADON.TrangThaiDieuChinh_KHONG_DUNG_GIA_TRI;
                }
            }
            // The literal 0 converts implicitly to the enum and marks success for the callers' > 0
            // tests.
            return 0;
        }

        #endregion
        /// <summary>
        /// Looks up the message by exact, case-sensitive string match on CODE, loading the
        /// catalogue on first use. If the XML repeats a code, the first matching entry wins. A
        /// match is the shared cached instance, not a copy.
        /// </summary>
        public static ErrorMessage ReturnMessageError(string code)
        {
            List<ErrorMessage> listError = LoadXMLFileError();

            var message = listError.Where(x => x.CODE==code).FirstOrDefault();
            if (message != null)
            {
                return message;
            }
            // ToString on the ERROR_HETHONG member yields its name, not its number, so this CODE
            // has a different shape from the padded numeric codes. Only EN_DESCRIPTION is set,
            // with the looked-up code appended; VN_DESCRIPTION stays null.
            return new ErrorMessage() { CODE = ERROR_HETHONG.LOI_KHONG_TIM_THAY.ToString(), EN_DESCRIPTION = "Không tìm thấy mô tả lỗi. " + code };
        }
        #region validate hóa đơn
        /// <summary>
        /// Checks the invoice header in a fixed order and returns the first enabled code that
        /// fails, then checks each line item through ValidatatePropertiesHangHoa; 0 means all
        /// enabled checks passed. Earlier checks shadow later ones, so an empty MaLoaiHoaDon is
        /// reported as empty and never as missing from the category.
        /// </summary>
        public static ERROR_HOADON ValidatatePropertiesHoaDon(HoaDonEntity hoadon)
        {
            if (IsCheckError(ERROR_HOADON.MaLoaiHoaDon_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.MaLoaiHoaDon))
                {
                    return ERROR_HOADON.MaLoaiHoaDon_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.MaLoaiHoaDon_DO_DAI_TOI_DA))
            {
                // checkLengthOfString is given the range 0 to 2 for the type code; MauSo gets up
                // to 11 and KyHieu up to 6 further down.
                if (!clsCommon.checkLengthOfString(hoadon.MaLoaiHoaDon, 0, 2))
                {
                    return ERROR_HOADON.MaLoaiHoaDon_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.MaLoaiHoaDon_KHONG_CO_TRONG_DM))
            {
                if (!clsCommon.checkInCategory(hoadon.MaLoaiHoaDon, "", ""))
                {
                    return ERROR_HOADON.MaLoaiHoaDon_KHONG_CO_TRONG_DM;
                }
            }
            if (IsCheckError(ERROR_HOADON.MauSo_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.MauSo))
                {
                    return ERROR_HOADON.MauSo_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.MauSo_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.MauSo, 0, 11))
                {
                    return ERROR_HOADON.MauSo_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.MauSo_KHONG_CO_TRONG_DM))
            {
                if (!clsCommon.checkInCategory(hoadon.MauSo, "", ""))
                {
                    return ERROR_HOADON.MauSo_KHONG_CO_TRONG_DM;
                }
            }
            if (IsCheckError(ERROR_HOADON.KyHieu_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.KyHieu))
                {
                    return ERROR_HOADON.KyHieu_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.KyHieu_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.KyHieu, 0, 6))
                {
                    return ERROR_HOADON.KyHieu_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.KyHieu_KHONG_CO_TRONG_DM))
            {
                if (!clsCommon.checkInCategory(hoadon.KyHieu, "", ""))
                {
                    return ERROR_HOADON.KyHieu_KHONG_CO_TRONG_DM;
                }
            }
            if (IsCheckError(ERROR_HOADON.NgayTaoHoaDon_KHONG_DUOC_RONG))
            {
                // The date may be empty only when SoHoaDon is exactly the seven-character string
                // "0000000". A number written as "0" or "000" does not match, so it still needs a
                // date.
                if (String.IsNullOrEmpty(hoadon.NgayTaoHoaDon) && hoadon.SoHoaDon != "0000000")
                {
                    return ERROR_HOADON.NgayTaoHoaDon_KHONG_DUOC_RONG;
                }
            }
            // Parsed once with the exact pattern yyyy-MM-dd and reused by both date checks below.
            // The parse runs even when neither of those checks is enabled.
            var ngayTHD = clsCommon.checkFormatDatetime(hoadon.NgayTaoHoaDon, "yyyy-MM-dd");
            if (IsCheckError(ERROR_HOADON.NgayTaoHoaDon_KHONG_DUNG_DINH_DANG))
            {
                // Applies the same "0000000" exemption as the empty check. An invoice with that
                // number therefore passes both the empty and the format check, whatever its date
                // text is.
                if (!ngayTHD.HasValue && hoadon.SoHoaDon != "0000000")
                {
                    return ERROR_HOADON.NgayTaoHoaDon_KHONG_DUNG_DINH_DANG;
                }
            }
            if (IsCheckError(ERROR_HOADON.NgayTaoHoaDon_NAM_KHONG_DUNG_PHAM_VI))
            {
                if (ngayTHD.HasValue)
                {
                    // Only a successfully parsed date is range-checked. The year goes through
                    // checkValueInteger as text with bounds 1900 and 2100, so a parsed year of
                    // 1850 fails.
                    if (!clsCommon.checkValueInteger(ngayTHD.Value.Year.ToString(), 1900, 2100))
                    {
                        return ERROR_HOADON.NgayTaoHoaDon_NAM_KHONG_DUNG_PHAM_VI;
                    }
                }
            }
            // SoHoaDon is checked for emptiness only after the date checks that already compared
            // it with "0000000". A null SoHoaDon is simply not equal to that string, so for it the
            // date is required.
            if (IsCheckError(ERROR_HOADON.SoHoaDon_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.SoHoaDon))
                {
                    return ERROR_HOADON.SoHoaDon_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.SoHoaDon_KHONG_DUNG_DINH_DANG))
            {
                // Accepts numbers that checkValueInteger places between 0 and 9999999, the largest
                // seven-digit value; 10000000 or more fails.
                if (!clsCommon.checkValueInteger(hoadon.SoHoaDon, 0, 9999999))
                {
                    return ERROR_HOADON.SoHoaDon_KHONG_DUNG_DINH_DANG;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenBanMaDonVi_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.BenBanMaDonVi))
                {
                    return ERROR_HOADON.BenBanMaDonVi_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenBanMaDonVi_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenBanMaDonVi, 0, 20))
                {
                    return ERROR_HOADON.BenBanMaDonVi_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenBanMaDonVi_KHONG_CO_TRONG_DM))
            {
                if (!clsCommon.checkInCategory(hoadon.BenBanMaDonVi, "", ""))
                {
                    return ERROR_HOADON.BenBanMaDonVi_KHONG_CO_TRONG_DM;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenBanMaSoThue_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.BenBanMaSoThue))
                {
                    return ERROR_HOADON.BenBanMaSoThue_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenBanMaSoThue_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenBanMaSoThue, 0, 14))
                {
                    return ERROR_HOADON.BenBanMaSoThue_DO_DAI_TOI_DA;
                }
            }
            // The seller tax code's format goes through clsCommon.checkTaxCode. The seller's code
            // is required, so, unlike the buyer's check further down, this test has no empty
            // guard.
            if (IsCheckError(ERROR_HOADON.BenBanMaSoThue_KHONG_DUNG_DINH_DANG))
            {
                if (!clsCommon.checkTaxCode(hoadon.BenBanMaSoThue))
                {
                    return ERROR_HOADON.BenBanMaSoThue_KHONG_DUNG_DINH_DANG;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenBanMaSoThue_KHONG_CO_TRONG_DM))
            {
                if (!clsCommon.checkInCategory(hoadon.BenBanMaSoThue, "", ""))
                {
                    return ERROR_HOADON.BenBanMaSoThue_KHONG_CO_TRONG_DM;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenBanTenDonVi_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.BenBanTenDonVi))
                {
                    return ERROR_HOADON.BenBanTenDonVi_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenBanTenDonVi_DO_DAI_TOI))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenBanTenDonVi, 0, 250))
                {
                    return ERROR_HOADON.BenBanTenDonVi_DO_DAI_TOI;
                }
            }

            if (IsCheckError(ERROR_HOADON.BenBanDienThoai_DO_DAI_TOI_DA))
            {
                // Seller phone, fax, bank account and bank name are optional. The &&
                // !IsNullOrEmpty guard means a null or empty value never fails, whatever
                // checkLengthOfString returns for it; only a non-empty value over the limit is
                // reported.
                if (!clsCommon.checkLengthOfString(hoadon.BenBanDienThoai, 0, 50) && !String.IsNullOrEmpty(hoadon.BenBanDienThoai))
                {
                    return ERROR_HOADON.BenBanDienThoai_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenBanFax_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenBanFax, 0, 50) && !String.IsNullOrEmpty(hoadon.BenBanFax))
                {
                    return ERROR_HOADON.BenBanFax_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenBanTaiKhoanNganHang_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenBanTaiKhoanNganHang, 0, 50) && !String.IsNullOrEmpty(hoadon.BenBanTaiKhoanNganHang))
                {
                    return ERROR_HOADON.BenBanTaiKhoanNganHang_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenBanTenNganHang_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenBanTenNganHang, 0, 250) && !String.IsNullOrEmpty(hoadon.BenBanTenNganHang))
                {
                    return ERROR_HOADON.BenBanTenNganHang_DO_DAI_TOI_DA;
                }
            }
            // The first buyer identity fields follow the same pattern: they are optional, and only
            // non-empty values are length-checked.
            if (IsCheckError(ERROR_HOADON.BenMuaMaDonVi_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenMuaMaDonVi, 0, 50) && !String.IsNullOrEmpty(hoadon.BenMuaMaDonVi))
                {
                    return ERROR_HOADON.BenMuaMaDonVi_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenMuaMaSoThue_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenMuaMaSoThue, 0, 14) && !String.IsNullOrEmpty(hoadon.BenMuaMaSoThue))
                {
                    return ERROR_HOADON.BenMuaMaSoThue_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenMuaMaSoThue_KHONG_DUNG_DINH_DANG))
            {
                // The buyer tax code is optional; when present it must satisfy the same
                // checkTaxCode test as the seller's.
                if (!clsCommon.checkTaxCode(hoadon.BenMuaMaSoThue) && !String.IsNullOrEmpty(hoadon.BenMuaMaSoThue))
                {
                    return ERROR_HOADON.BenMuaMaSoThue_KHONG_DUNG_DINH_DANG;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenMuaTenDonVi_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenMuaTenDonVi, 0, 250) && !String.IsNullOrEmpty(hoadon.BenMuaTenDonVi))
                {
                    return ERROR_HOADON.BenMuaTenDonVi_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenMuaTenDonVi_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenMuaHoTen, 0, 250) && !String.IsNullOrEmpty(hoadon.BenMuaHoTen))
                {
                    return ERROR_HOADON.BenMuaHoTen_DO_DAI_TOI_DA;
                }
            }
            // The buyer address is the only buyer field checked for emptiness here, and its length
            // check that follows has no empty guard.
            if (IsCheckError(ERROR_HOADON.BenMuaDiaChi_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.BenMuaDiaChi))
                {
                    return ERROR_HOADON.BenMuaDiaChi_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenMuaDiaChi_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenMuaDiaChi, 0, 250))
                {
                    return ERROR_HOADON.BenMuaDiaChi_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenMuaEmail_KHONG_DUNG_DINH_DANG))
            {
                // The email format is tested only for a non-empty address. The length check after
                // it has no such guard, and neither do the buyer phone, fax and bank checks that
                // follow, so their handling of null rests on checkLengthOfString.
                if (!clsCommon.checkEMail(hoadon.BenMuaEmail) && !String.IsNullOrEmpty(hoadon.BenMuaEmail))
                {
                    return ERROR_HOADON.BenMuaEmail_KHONG_DUNG_DINH_DANG;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenMuaEmail_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenMuaEmail, 0, 250))
                {
                    return ERROR_HOADON.BenMuaEmail_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenMuaDienThoai_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenMuaDienThoai, 0, 50))
                {
                    return ERROR_HOADON.BenMuaDienThoai_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenMuaFax_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenMuaFax, 0, 50))
                {
                    return ERROR_HOADON.BenMuaFax_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenMuaTaiKhoanNganHang_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenMuaTaiKhoanNganHang, 0, 50))
                {
                    return ERROR_HOADON.BenMuaTaiKhoanNganHang_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.BenMuaTenNganHang_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.BenMuaTenNganHang, 0, 250))
                {
                    return ERROR_HOADON.BenMuaTenNganHang_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.TienThueVat_DO_DAI_TOI_DA))
            {
                // The full decimal range is passed, so this check and the other amount checks
                // using Decimal.MinValue and Decimal.MaxValue accept or reject only by how
                // checkValueDecimal treats the text, not by a bound. The tax amount has no
                // emptiness check, unlike the totals below.
                if (!clsCommon.checkValueDecimal(hoadon.TienThueVat, Decimal.MinValue, Decimal.MaxValue))
                {
                    return ERROR_HOADON.TienThueVat_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.TongTienHang_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.TongTienHang))
                {
                    return ERROR_HOADON.TongTienHang_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.TongTienHang_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkValueDecimal(hoadon.TongTienHang, Decimal.MinValue, Decimal.MaxValue))
                {
                    return ERROR_HOADON.TongTienHang_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.TongTienThanhToan_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.TongTienThanhToan))
                {
                    return ERROR_HOADON.TongTienThanhToan_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.TongTienThanhToan_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkValueDecimal(hoadon.TongTienThanhToan, Decimal.MinValue, Decimal.MaxValue))
                {
                    return ERROR_HOADON.TongTienThanhToan_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.TongTienThanhToanBangChu_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.TongTienThanhToanBangChu))
                {
                    return ERROR_HOADON.TongTienThanhToanBangChu_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.TongTienThanhToanBangChu_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.TongTienThanhToanBangChu, 0, 250))
                {
                    return ERROR_HOADON.TongTienThanhToanBangChu_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.DongTienThanhToan_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.DongTienThanhToan))
                {
                    return ERROR_HOADON.DongTienThanhToan_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.DongTienThanhToan_DO_DAI_TOI_DA))
            {
                // The currency code is limited to 0 to 3 characters by checkLengthOfString.
                if (!clsCommon.checkLengthOfString(hoadon.DongTienThanhToan, 0, 3))
                {
                    return ERROR_HOADON.DongTienThanhToan_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.HinhThucThanhToan_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.HinhThucThanhToan))
                {
                    return ERROR_HOADON.HinhThucThanhToan_KHONG_DUOC_RONG;
                }
            }
            // The category check runs before the length check, so a long payment method that is
            // not in the category is reported as not in the category rather than as too long.
            if (IsCheckError(ERROR_HOADON.HinhThucThanhToan_KHONG_CO_TRONG_DANH_MUC))
            {
                if (!clsCommon.checkInCategory(hoadon.HinhThucThanhToan, "", ""))
                {
                    return ERROR_HOADON.HinhThucThanhToan_KHONG_CO_TRONG_DANH_MUC;
                }
            }
            if (IsCheckError(ERROR_HOADON.HinhThucThanhToan_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkLengthOfString(hoadon.HinhThucThanhToan, 0, 50))
                {
                    return ERROR_HOADON.HinhThucThanhToan_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.TyGia_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.TyGia))
                {
                    return ERROR_HOADON.TyGia_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.TyGia_DO_DAI_TOI_DA))
            {
                if (!clsCommon.checkValueDecimal(hoadon.TyGia, Decimal.MinValue, Decimal.MaxValue))
                {
                    return ERROR_HOADON.TyGia_DO_DAI_TOI_DA;
                }
            }
            if (IsCheckError(ERROR_HOADON.TyGia_KHONG_DUNG_PHAM_VI))
            {
                // The exchange rate must lie between 0.00000001 and 100000000 as a double, so zero
                // or a negative rate fails here even when the decimal check above accepted it.
                if (!clsCommon.checkValueDouble(hoadon.TyGia, 0.00000001, 100000000))
                {
                    return ERROR_HOADON.TyGia_KHONG_DUNG_PHAM_VI;
                }
            }
            if (IsCheckError(ERROR_HOADON.TrangThaiDieuChinh_KHONG_DUOC_RONG))
            {
                if (String.IsNullOrEmpty(hoadon.TrangThaiDieuChinh))
                {
                    return ERROR_HOADON.TrangThaiDieuChinh_KHONG_DUOC_RONG;
                }
            }
            if (IsCheckError(ERROR_HOADON.TrangThaiDieuChinh_KHONG_CO_TRONG_DM))
            {
                // The adjustment status is read as an integer from 1 to 9, so "0" or "10" fails.
                if (!clsCommon.checkValueInteger(hoadon.TrangThaiDieuChinh, 1, 9))
                {
                    return ERROR_HOADON.TrangThaiDieuChinh_KHONG_CO_TRONG_DM;
                }
            }
            // Items are checked only after every header check passes, with the same enabled codes.
            // The first failing item's code is returned without saying which item it was.
            foreach (var item in hoadon.listHangHoa)
            {
                ERROR_HOADON errorCode = ValidatatePropertiesHangHoa(item);
                if (errorCode > 0)
                {
                    return errorCode;
                }
            }
            return 0;
        }
        #endregion
    }
}
