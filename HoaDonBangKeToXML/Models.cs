using System.IO;
using System.Text;

namespace HoaDonBangKeToXML
{
    /// <summary>
    /// An error handed back to the caller through a ref parameter.
    /// </summary>
    public class MsgError
    {
        public string Description { get; set; }
    }

    public static class MsgLib
    {
        /// <summary>
        /// The invoice-export error. Every read gives a new object, because each caller fills in
        /// its own Description.
        /// </summary>
        public static MsgError LoiXuatHoaDon
        {
            get { return new MsgError { Description = "Lỗi xuất hóa đơn" }; }
        }
    }

    /// <summary>
    /// A StringWriter that reports UTF-8, so XmlSerializer writes encoding="utf-8" in the
    /// declaration.
    /// </summary>
    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }

    /// <summary>
    /// Parts of the TT78/ND123 invoice model.
    /// </summary>
    public class XmlThongTu78_NghiDinh123
    {
        /// <summary>
        /// The seller (người bán).
        /// </summary>
        public class NBan
        {
            public string Ten { get; set; }
            public string MST { get; set; }
            public string DChi { get; set; }
            public string SDThoai { get; set; }
        }
    }
}
