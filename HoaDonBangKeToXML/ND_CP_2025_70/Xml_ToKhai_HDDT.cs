using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml;
using System.Xml.Serialization;

namespace HoaDonBangKeToXML.ND_CP_2025_70
{
    /// <summary>
    /// Serialization model for the HDDT form. It follows the same conventions as Xml_ToKhai_CTDT:
    /// member names and order become element names and order, and DataAnnotations limits are not
    /// checked while serializing.
    /// </summary>
    public class Xml_ToKhai_HDDT
    {
        #region TO KHAI XML
        [Serializable]
        public class TKhai
        {
            /// <summary>
            /// These two have no initializers, so the constructor is the only place they are
            /// created.
            /// </summary>
            public clsDLTKhai DLTKhai { get; set; }
            public DSCKS DSCKS { get; set; }
            public TKhai()
            {
                DLTKhai = new clsDLTKhai();
                this.DSCKS = new DSCKS();
            }
        }

        /// <summary>
        /// The class and the TKhai property share the name DSCKS. Null members are omitted, and a
        /// non-null value must be a type the serializer can write.
        /// </summary>
        public class DSCKS
        {
            public object NNT { get; set; }
            public object CCKSKhac { get; set; }
        }

        public class clsDLTKhai
        {
            /// <summary>
            /// Written as the Id attribute of DLTKhai, "data123" unless set.
            /// </summary>
            [XmlAttribute(AttributeName = "Id")]
            public string Id = "data123";
            public clsTTChung TTChung { get; set; } = new clsTTChung();
            public clsNDTKhai NDTKhai { get; set; } = new clsNDTKhai();
        }
        #endregion

        //Thông tin chung
        #region Thông tin chung
        public class clsTTChung
        {
            /// <summary>
            /// PBan is replaced by CheckAndSetNewVersion before serialization.
            /// </summary>
            [Required]
            [StringLength(6)]
            public string PBan { get; set; } = "2.1.0";

            /// <summary>
            /// Strings left null, such as CCCDan, SHChieu, QTich, NLHe and DTLHe, are omitted from
            /// the XML. Those initialized to "" are always written, as empty elements when unset.
            /// </summary>
            [Required]
            [StringLength(15)]
            public string MSo { get; set; } = "";

            [Required]
            [StringLength(100)]
            public string Ten { get; set; } = "";

            // Hình thức đăng ký
            public int HThuc { get; set; } = (int)HinhThuc.DangKyMoi;

            // Số căn cước công dân, số chứng minh nhân dân
            [StringLength(12)]
            public string CCCDan { get; set; }

            // Số chứng minh thư hoặc hộ chiếu hoặc giấy thông hành
            [StringLength(20)]
            public string SHChieu { get; set; }

            // Quốc tịch
            [StringLength(50)]
            public string QTich { get; set; }

            // Ngày sinh của người đại diện pháp luật
            [Required]
            [XmlIgnore]
            public DateTime NSDDPLuat { get; set; }
            /// <summary>
            /// The DateTime is hidden by XmlIgnore. This string takes its element name so that only
            /// the date is written: 7 May 1980 becomes "1980-05-07", and an unset value gives
            /// "0001-01-01".
            /// </summary>
            [XmlElement(ElementName = "NSDDPLuat")]
            public string NSDDPLuat_
            {
                get { return NSDDPLuat.ToString("yyyy-MM-dd"); }
                set { this._NSDDPLuat = value; }
            }
            private string _NSDDPLuat;

            // Tên Người nộp Thuế
            [Required]
            [StringLength(400)]
            public string TNNT { get; set; } = "";

            // Mã số Thuế
            [Required]
            [StringLength(14)]
            public string MST { get; set; } = "";

            // Cơ quan thuế quản lý
            [Required]
            [StringLength(100)]
            public string CQTQLy { get; set; } = "";

            // Mã Cơ quan thuế quản lý
            [Required]
            [StringLength(5)]
            public string MCQTQLy { get; set; } = "";

            // Tên Người đại diện theo pháp luật của người nộp thuế
            [Required]
            [StringLength(50)]
            public string TNDDPLuat { get; set; } = "";

            // Điện thoại của người đại diện theo pháp luật
            [Required]
            [StringLength(20)]
            public string DTDDPLuat { get; set; } = "";

            // Giới tính của người đại diện theo pháp luật
            [Required]
            public int GTinh { get; set; } = 0;

            // Người liên hệ
            [StringLength(50)]
            public string NLHe { get; set; }

            // Địa chỉ liên hệ
            [Required]
            [StringLength(400)]
            public string DCLHe { get; set; } = "";

            // Địa chỉ thư điện tử
            [Required]
            [StringLength(50)]
            public string DCTDTu { get; set; } = "";

            // Điện thoại liên hệ
            [StringLength(20)]
            public string DTLHe { get; set; }

            // Địa điểm nộp
            [Required]
            [StringLength(50)]
            public string DDanh { get; set; } = "";

            // Ngày lập
            [Required]
            [XmlElement(DataType = "date")]
            public DateTime NLap { get; set; } = DateTime.Now;
        }
        #endregion

        // Nội dung tờ khai
        #region Nội dung tờ khai
        public class clsNDTKhai
        {
            /// <summary>
            /// Every list here defaults to empty and is written as an empty wrapper element when no
            /// items are added.
            /// </summary>
            public clsHTHDon HTHDon { get; set; } = new clsHTHDon();

            public clsHTGDLHDDT HTGDLHDDT { get; set; } = new clsHTGDLHDDT();

            public clsPThuc PThuc { get; set; } = new clsPThuc();

            // Loại hoá đơn, chứng từ sử dụng
            public clsLHDSDung LHDSDung { get; set; } = new clsLHDSDung();

            //Danh sách cá nhân được ủy quyền sử dụng chữ ký số của người nộp thuế
            public List<CTS> DSCTSSDung { get; set; } = new List<CTS>();

            // Thông tin tổ chức được cấp phát ký hiệu
            public List<TCGP> TTTCGP { get; set; } = new List<TCGP>();

            // Thông tin tổ chức trung gian
            public List<TCTN> TTTCTN { get; set; } = new List<TCTN>();

            // Thông tin DV hóa đơn điện tử cung cấp cho người nộp thuế
            public List<DVHTPT> TTDVHTPT { get; set; } = new List<DVHTPT>();

            // Thông tin tổ chức nhận sử dụng hóa đơn của người nộp thuế
            public List<TNSDung> TTTNSDung { get; set; } = new List<TNSDung>();

            // Danh sách đơn vị Hóa đơn Trust Hub
            public List<DKTH> TTDKTH { get; set; } = new List<DKTH>();
        }
        #endregion

        //Hình thức hóa đơn
        #region Hình thức hóa đơn
        public class clsHTHDon
        {
            /// <summary>
            /// Int flags are always written, as 0 unless set.
            /// </summary>
            [Required]
            public int CMa { get; set; } = 0;

            [Required]
            public int CMTMTTien { get; set; } = 0;

            [Required]
            public int KCMa { get; set; } = 0;
        }
        #endregion

        // HT gửi dữ liệu hóa đơn cho CQT
        #region HT gửi dữ liệu hóa đơn cho CQT
        public class clsHTGDLHDDT
        {
            // Người nộp thuế doanh nghiệp khu phi thuế quan.
            [Required]
            public int NNTDBKKhan { get; set; }

            // Người nộp thuế do UBND Tỉnh quyết định
            [Required]
            public int NNTKTDNUBND { get; set; }

            // Là Cơ quan xử lý tài sản công
            [Required]
            public int CQXLTSCong { get; set; }

            // cung cấp máy tính tiền điện tử có kết nối, truyền dữ liệu trực tiếp đến cơ quan thuế
            [Required]
            public int CDLTTDCQT { get; set; }

            // Truyền dữ liệu định kỳ
            [Required]
            public int CDLQTCTN { get; set; }

            // Người cung cấp hóa đơn, chứng từ của nước ngoài
            [Required]
            [XmlIgnore]
            public int NCCNN { get; set; } = 0;
        }
        #endregion

        //Phương thức gửi hóa đơn, chứng từ điện tử
        #region Phương thức gửi hóa đơn, chứng từ điện tử
        public class clsPThuc
        {           
            /// <summary>
            /// Both flags default to 0 and are always written.
            /// </summary>
            [Required]
            public int CDDu { get; set; } = 0;
            
            [Required]
            public int CBTHop { get; set; } = 0; 
        }
        #endregion

        //Loại hóa đơn, chứng từ sử dụng
        #region Loại hóa đơn, chứng từ sử dụng
        public class clsLHDSDung
        {
            [Required]
            public int HDGTGT { get; set; } = 0;

            [Required]
            public int HDGTGTTHBLai { get; set; } = 0;

            [Required]
            public int HDBHang { get; set; } = 0;

            [Required]
            public int HDBHTHBLai { get; set; } = 0;

            [Required]
            public int HDTMai { get; set; } = 0;

            /// <summary>
            /// XmlIgnore keeps HDNCCNN out of the XML whatever its value, despite [Required]. NCCNN
            /// in clsHTGDLHDDT is excluded the same way.
            /// </summary>
            [Required]
            [XmlIgnore]
            public int HDNCCNN { get; set; } = 0;

            [Required]
            public int HDBTSCong { get; set; } = 0;

            [Required]
            public int HDBHDTQGia { get; set; } = 0;

            [Required]
            public int HDKhac { get; set; } = 0;

            [Required]
            public int CTu { get; set; } = 0;
        }
        #endregion

        /// <summary>
        /// Unlike the CTDT counterpart, these strings carry no StringLength limits. HThuc defaults
        /// to 1 and is always written.
        /// </summary>
        public class CTS
        {
            public int? STT { get; set; }
            // Cá nhân được ủy quyền
            [Required]
            public string TTChuc { get; set; }

            // Serial
            [Required]
            public string Seri { get; set; }

            // Từ ngày
            [Required]
            public DateTime TNgay { get; set; }

            // Đến ngày
            [Required]
            public DateTime DNgay { get; set; }

            // Hình thức thay đổi
            [Required]
            public int HThuc { get; set; } = (int)HinhThucCTS.ThemMoi;

            /// <summary>
            /// STT appears only when it has a value; otherwise the element is dropped instead of
            /// written with xsi:nil.
            /// </summary>
            public bool ShouldSerializeSTT()
            {
                return STT.HasValue;
            }
        }
    }
}
