using System;
using System.Xml.Serialization;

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

    // Items of the lists in Xml_ToKhai_HDDT.clsNDTKhai, with the elements the tax authority's
    // format gives them (NĐ 70/2025). STT, an optional DNgay and null strings are left out.

    // Tổ chức được cấp phát ký hiệu
    public class TCGP
    {
        public int? STT { get; set; }
        public string TTCGP { get; set; }
        public string MSTTCGP { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime TNgay { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime? DNgay { get; set; }
        public string GChu { get; set; }
        public bool ShouldSerializeSTT()
        {
            return STT.HasValue;
        }
        public bool ShouldSerializeDNgay()
        {
            return DNgay.HasValue;
        }
    }

    // Tổ chức trung gian
    public class TCTN
    {
        public int? STT { get; set; }
        public string TTCTN { get; set; }
        public string MSTTCTN { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime TNgay { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime? DNgay { get; set; }
        public string GChu { get; set; }
        public bool ShouldSerializeSTT()
        {
            return STT.HasValue;
        }
        public bool ShouldSerializeDNgay()
        {
            return DNgay.HasValue;
        }
    }

    // Tổ chức cung cấp dịch vụ hóa đơn điện tử
    public class DVHTPT
    {
        public int? STT { get; set; }
        public string TDVHTPT { get; set; }
        public string MSTDVHTPT { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime TNgay { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime? DNgay { get; set; }
        public string GChu { get; set; }
        public bool ShouldSerializeSTT()
        {
            return STT.HasValue;
        }
        public bool ShouldSerializeDNgay()
        {
            return DNgay.HasValue;
        }
    }

    // Tổ chức nhận sử dụng hóa đơn của người nộp thuế
    public class TNSDung
    {
        public int? STT { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime TNgay { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime DNgay { get; set; }
        public string TTCGP { get; set; }
        public string MSTTCGP { get; set; }
        public string Seri { get; set; }
        public string GChu { get; set; }
        public bool ShouldSerializeSTT()
        {
            return STT.HasValue;
        }
    }

    // Đơn vị Hóa đơn Trust Hub
    public class DKTH
    {
        public int? STT { get; set; }
        public string TLHDon { get; set; }
        public int KHMSHDon { get; set; }
        public string KHHDon { get; set; }
        public string Ten { get; set; }
        public string MST { get; set; }
        public string MDich { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime TNgay { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime DNgay { get; set; }
        public string GChu { get; set; }
        public bool ShouldSerializeSTT()
        {
            return STT.HasValue;
        }
    }
}
