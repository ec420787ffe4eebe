/*
 * Declares five data type codes numbered 1 to 5, leaving 0 unnamed.
 */
namespace HoaDonBangKeToXML
{
    public enum KieuDuLieu : int
    {
        KIEU_TEXT = 1,
        KIEU_INT = 2,
        KIEU_DATE = 3,
        KIEU_NVARCHAR = 4,
        KIEU_DECIMAL = 5
    }
}
