namespace HoaDonBangKeToXML.ND_CP_2025_70
{
    /// <summary>
    /// Serialization model for the account registration form (message 150), root element TKDNghi.
    /// Unlike the two forms, PBan sits directly under DLTKDNghi.
    /// </summary>
    public class Xml_DKy_TKhoan
    {
        public class TKDNghi
        {
            public clsDLTKDNghi DLTKDNghi { get; set; } = new clsDLTKDNghi();
        }

        public class clsDLTKDNghi
        {
            /// <summary>
            /// Replaced by CheckAndSetNewVersion before serialization.
            /// </summary>
            public string PBan { get; set; } = "2.1.0";
        }
    }

    // Items of the lists in Xml_ToKhai_HDDT.clsNDTKhai. Each names an organisation by its tax code
    // and name; STT is written only when it has a value.

    // Tổ chức được cấp phát ký hiệu
    public class TCGP
    {
        public int? STT { get; set; }
        public string MST { get; set; }
        public string TTChuc { get; set; }
        public bool ShouldSerializeSTT()
        {
            return STT.HasValue;
        }
    }

    // Tổ chức trung gian
    public class TCTN
    {
        public int? STT { get; set; }
        public string MST { get; set; }
        public string TTChuc { get; set; }
        public bool ShouldSerializeSTT()
        {
            return STT.HasValue;
        }
    }

    // Tổ chức cung cấp dịch vụ hóa đơn điện tử
    public class DVHTPT
    {
        public int? STT { get; set; }
        public string MST { get; set; }
        public string TTChuc { get; set; }
        public bool ShouldSerializeSTT()
        {
            return STT.HasValue;
        }
    }

    // Tổ chức nhận sử dụng hóa đơn của người nộp thuế
    public class TNSDung
    {
        public int? STT { get; set; }
        public string MST { get; set; }
        public string TTChuc { get; set; }
        public bool ShouldSerializeSTT()
        {
            return STT.HasValue;
        }
    }

    // Đơn vị Hóa đơn Trust Hub
    public class DKTH
    {
        public int? STT { get; set; }
        public string MST { get; set; }
        public string TTChuc { get; set; }
        public bool ShouldSerializeSTT()
        {
            return STT.HasValue;
        }
    }
}
