namespace HoaDonBangKeToXML.ND_CP_2025_70
{
    // Enum cho hình thức đăng ký CTS
    public enum HinhThucCTS
    {
        /// <summary>
        /// Numbering starts at 1, leaving zero unassigned.
        /// </summary>
        ThemMoi = 1,
        GiaHan = 2,
        NgungSuDung = 3
    }

    // Enum cho hình thức đăng ký/thay đổi thông tin
    public enum HinhThuc
    {
        /// <summary>
        /// Numbered separately from HinhThucCTS, so equal numbers differ in meaning.
        /// </summary>
        DangKyMoi = 1,
        ThayDoiThongTin = 2
    }
}
