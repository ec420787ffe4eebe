/*
 * Defines the class tree that XmlSerializer writes for this declaration kind. TKhai is the root;
 * its DLTKhai carries the Id attribute, the common header TTChung and the content NDTKhai, and
 * DSCKS follows it. Element names are the property names. Xml_Helper writes TTChung.PBan from the
 * version list before serializing, and NLap is written as a date only, taken from the clock when
 * the object is created. The Required and StringLength attributes do not change the XML; they
 * matter only to code that validates with DataAnnotations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml;
using System.Xml.Serialization;

namespace HoaDonBangKeToXML.ND_CP_2025_70
{
    public class Xml_ToKhai_CTDT
    {
        #region TO KHAI XML
        [Serializable]
        public class TKhai
        {
            public clsDLTKhai DLTKhai { get; set; } = new clsDLTKhai();
            public clsDSCKS DSCKS { get; set; } = new clsDSCKS();
            /// <summary>
            /// XmlSerializer needs this public parameterless constructor. It replaces the children
            /// made by the initializers with new ones, so a new TKhai starts with an empty but
            /// complete tree.
            /// </summary>
            public TKhai()
            {
                DLTKhai = new clsDLTKhai();
                DSCKS = new clsDSCKS();
            }
        }

        public class clsDLTKhai
        {
            /// <summary>
            /// Public fields are serialized too, so this field becomes the Id attribute of DLTKhai,
            /// holding "data123" unless the caller sets another value.
            /// </summary>
            [XmlAttribute(AttributeName = "Id")]
            public string Id = "data123";
            public clsTTChung TTChung { get; set; } = new clsTTChung();
            public clsNDTKhai NDTKhai { get; set; } = new clsNDTKhai();
        }

        public class clsNDTKhai
        {
            public clsDTPHanh DTPHanh { get; set; } = new clsDTPHanh();

            public clsLHSDung LHSDung { get; set; } = new clsLHSDung();

            public clsHTGDLCTDT HTGDLCTDT { get; set; } = new clsHTGDLCTDT();

            /// <summary>
            /// Each list is written as an element named after the property, holding one child per
            /// item named after the item class; for example, DSCTSSDung wraps CTS elements. An
            /// empty list still produces the wrapper element.
            /// </summary>
            public List<CTS> DSCTSSDung { get; set; } = new List<CTS>();

            public List<DKUNhiem> DSDKUNhiem { get; set; } = new List<DKUNhiem>();
        }

        public class clsDSCKS
        {
            /// <summary>
            /// Typed as object, so any value can be placed here; when left null, the element is
            /// omitted.
            /// </summary>
            public object NNT { get; set; }

            public object CCKSKhac { get; set; }
        }
        #endregion


        //Thông tin chung
        #region Thông tin chung
        public class clsTTChung
        {
            /// <summary>
            /// Starts as "2.1.0" and is normally overwritten by Xml_Helper before serialization,
            /// either from the version row or with its own default.
            /// </summary>
            [Required]
            [StringLength(6)]
            public string PBan { get; set; } = "2.1.0";

            [Required]
            [StringLength(15)]
            public string MSo { get; set; } = "";

            [Required]
            [StringLength(100)]
            public string Ten { get; set; } = "";

            // Hình thức đăng ký
            [Required]
            public int HThuc { get; set; } = (int)HinhThuc.DangKyMoi;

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

            // Người liên hệ
            [Required]
            [StringLength(50)]
            public string NLHe { get; set; } = "";

            // Địa chỉ liên hệ
            [Required]
            [StringLength(400)]
            public string DCLHe { get; set; } = "";

            // Địa chỉ thư điện tử
            [Required]
            [StringLength(50)]
            public string DCTDTu { get; set; } = "";

            // Điện thoại liên hệ
            [Required]
            [StringLength(20)]
            public string DTLHe { get; set; } = "";

            // Địa điểm nộp
            [Required]
            [StringLength(50)]
            public string DDanh { get; set; } = "";

            // Ngày lập
            [XmlElement(DataType = "date")]
            public DateTime NLap { get; set; } = DateTime.Now;
        }
        #endregion

        // Đăng ký phát hành
        #region Đăng ký phát hành
        public class clsDTPHanh
        {
            /// <summary>
            /// These integers default to 0, and because they are value types, each one is always
            /// written as an element, even when it is 0.
            /// </summary>
            [Required]
            public int TCCNPHanh { get; set; } = 0;

            [Required]
            public int CQTPHanh { get; set; } = 0;
        }
        #endregion

        // Loại hoá đơn, chứng từ sử dụng
        #region Loại hoá đơn, chứng từ sử dụng
        public class clsLHSDung
        {
            /// <summary>
            /// As in clsDTPHanh, every integer here is written, 0 included.
            /// </summary>
            [Required]
            public int CTTNCNhan { get; set; } = 0;

            [Required]
            public int CTKTTTMDTu { get; set; } = 0;

            [Required]
            public int BLTPLPKIn { get; set; } = 0;

            [Required]
            public int BLTPLPIn { get; set; } = 0;

            [Required]
            public int BLTTPLPhi { get; set; } = 0;
        }
        #endregion

        // HT gửi dữ liệu chứng từ cho CQT
        #region HT gửi dữ liệu chứng từ cho CQT
        public class clsHTGDLCTDT
        {
            /// <summary>
            /// As in clsDTPHanh, every integer here is written, 0 included.
            /// </summary>
            [Required]
            public int CDLQCCQT { get; set; } = 0;

            [Required]
            public int CDLQTCTN { get; set; } = 0;

            [Required]
            public int CDLQTCTNUT { get; set; } = 0;
        }
        #endregion

        //Danh sách cá nhân được ủy quyền sử dụng chữ ký số của người nộp thuế
        #region Danh sách cá nhân được ủy quyền sử dụng chữ ký số của người nộp thuế
        public class CTS
        {
            /// <summary>
            /// Nullable so that the number can be left out; ShouldSerializeSTT below decides
            /// whether the element is written.
            /// </summary>
            public int? STT { get; set; }

            // Cá nhân được ủy quyền
            [Required]
            [StringLength(400)]
            public string TTChuc { get; set; }

            // Serial
            [Required]
            [StringLength(40)]
            public string Seri { get; set; }

            // Từ ngày
            [Required]
            public DateTime TNgay { get; set; }

            // Đến ngày
            [Required]
            public DateTime DNgay { get; set; }

            // Hình thức thay đổi
            public int HThuc { get; set; } = (int)HinhThucCTS.ThemMoi;

            /// <summary>
            /// XmlSerializer calls ShouldSerialize followed by the property name before writing
            /// STT: a null STT gives no STT element, and an STT of 3 gives
            /// &lt;STT&gt;3&lt;/STT&gt;.
            /// </summary>
            public bool ShouldSerializeSTT()
            {
                return STT.HasValue;
            }
        }
        /// <summary>
        /// Strings left null are omitted from each item. TNgay and DNgay carry no date DataType, so
        /// they are written as full date-times, time part included.
        /// </summary>
        public class DKUNhiem
        {
            // Số thứ tự
            public int? STT { get; set; }

            [Required]
            [StringLength(100)]
            public string TLCTu { get; set; }

            [Required]
            [StringLength(10)]
            public string KHMCTu { get; set; }

            [Required]
            [StringLength(9)]
            public string KHCTu { get; set; }

            // Mã số thuế
            [Required]
            [StringLength(14)]
            public string MST { get; set; }

            // Tên tổ chức
            [Required]
            [StringLength(400)]
            public string TTChuc { get; set; }

            /// <summary>
            /// Starts as "", so this element is always written, as an empty element when not set.
            /// </summary>
            [Required]
            [StringLength(50)]
            public string PThuc { get; set; } = "";

            // Mục đích sử dụng
            [Required]
            [StringLength(255)]
            public string MDich { get; set; }

            // Từ ngày
            [Required]
            public DateTime TNgay { get; set; }

            // Đến ngày
            [Required]
            public DateTime DNgay { get; set; }

            /// <summary>
            /// Follows the same rule as in CTS: a null STT drops the element.
            /// </summary>
            public bool ShouldSerializeSTT()
            {
                return STT.HasValue;
            }
        }
        #endregion
    }
}
