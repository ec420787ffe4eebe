/*
 * Declares two int-backed enums: invoice adjustment states numbered 1 to 9, and a response status
 * where failure is 0.
 */
namespace HoaDonBangKeToXML
{
    /// <summary>
    /// No member equals 0, so a default value names no adjustment state.
    /// </summary>
    public enum TRANG_THAI_DIEU_CHINH_HOA_DON : int
    {
        // Trạng thái điều chỉnh hóa đơn
        HOA_DON_GOC = 1,
        HOA_DON_BI_THAY_THE = 2,
        HOA_DON_THAY_THE = 3,
        HOA_DON_BI_DIEU_CHINH = 4,
        HOA_DON_DIEU_CHINH = 5,
        HOA_DON_BI_XOA_BO = 6,
        HOA_DON_XOA_BO = 7,
        HOA_DON_HUY = 8,
        HOA_DON_DC_CHIET_KHAU = 9

    }
    public enum TRANG_THAI_RESPONSE : int
    {
        ERROR = 0,
        SUCCESS = 1
    }
}
