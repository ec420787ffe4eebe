namespace EINVOICE.VALIDATION.Entities
{
    /// <summary>
    /// One invoice line as the checks read it. Every value is text, as it came from the row.
    /// </summary>
    public class HangHoaEntity
    {
        public string MaHang { get; set; }
        public string TenHang { get; set; }
        public string SoLuong { get; set; }
        public string DonViTinh { get; set; }
        public string DonGia { get; set; }
        public string ThanhTien { get; set; }
        public string DieuChinh { get; set; }
    }
}
