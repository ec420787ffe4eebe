/*
 * Turns a filled declaration object into an XML string for one of three declaration kinds. The
 * caller passes either an open SQL connection, from which the version rows are read, or a version
 * list it has already loaded. The content version is written into the object's PBan before
 * anything is serialized. Serialization uses one cached XmlSerializer per root class and strips
 * the default namespace declarations. The result carries the XML text with a success flag, or a
 * caught error message. Two small helpers, one for null-if-empty values and one for Code 128
 * barcode images, stand apart from this path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace HoaDonBangKeToXML.ND_CP_2025_70
{
    using Common = global::Common.Common;
    public static class Xml_Helper
    {
        /// <summary>
        /// These numeric values, turned into strings, are matched against
        /// TRUYEN_NHAN_LOAI_THONG_DIEPID of the version rows; for example, DANG_KY_TAI_KHOAN
        /// becomes "150".
        /// </summary>
        public enum LOAI_THONG_DIEP
        {
            TO_KHAI_HDDT = 100,
            TO_KHAI_CTDT = 109,
            DANG_KY_TAI_KHOAN = 150
        }

        /// <summary>
        /// Chooses the root class that toKhai must be, the version row to look up and the
        /// serializer to use; each member pairs with the same-named member of LOAI_THONG_DIEP.
        /// </summary>
        public enum LOAI_TO_KHAI
        {
            TO_KHAI_HDDT = 1,
            TO_KHAI_CTDT = 2,
            DANG_KY_TAI_KHOAN = 3
        }

        /// <summary>
        /// Trans becomes true only after the XML is built, and ErrMsg is filled only from a caught
        /// exception, so an unknown type leaves both at their defaults.
        /// </summary>
        public class OutputTaoXML
        {
            public bool Trans { get; set; } = false;
            public string ErrMsg { get; set; } = "";
            public string XmlGenerated { get; set; } = "";
        }

        /// <summary>
        /// Reads the version list from the database on every call; callers that build many
        /// declarations can load it once and use the list overload instead.
        /// </summary>
        public static OutputTaoXML MakeStringXML(System.Data.SqlClient.SqlConnection sqlConnection, LOAI_TO_KHAI type, object toKhai)
        {
            var lstVersion = HoaDonBangKeToXML.TT78_ND123.Xml_VersionHelper.GetVersionTruyenNhan(sqlConnection);
            return MakeStringXML(lstVersion, type, toKhai);
        }

        public static OutputTaoXML MakeStringXML(List<HoaDonBangKeToXML.TT78_ND123.Xml_VersionHelper.VersionTruyenNhan> lstVersion, LOAI_TO_KHAI type, object toKhai)
        {
            // Must run first, because PBan is written into the object and is then serialized with
            // it.
            CheckAndSetNewVersion(lstVersion, type, ref toKhai);

            return MakeStringXML_Core(type, toKhai);
        }

        /// <summary>
        /// Each branch casts toKhai to its root class, so a mismatched object throws
        /// InvalidCastException. This runs outside the try in MakeStringXML_Core, so that exception
        /// reaches the caller instead of becoming ErrMsg.
        /// </summary>
        private static void CheckAndSetNewVersion(List<HoaDonBangKeToXML.TT78_ND123.Xml_VersionHelper.VersionTruyenNhan> lstVersion, LOAI_TO_KHAI type, ref object toKhai)
        {
            const string DEFAULT_PHIEN_BAN_NOI_DUNG = "2.1.0";

            if (type == LOAI_TO_KHAI.DANG_KY_TAI_KHOAN)
            {
                Xml_DKy_TKhoan.TKDNghi tk = (Xml_DKy_TKhoan.TKDNghi)toKhai;

                // FirstOrDefault takes the first row with this message type; any later duplicates
                // are ignored.
                var itemVersion = lstVersion.FirstOrDefault(x => x.TRUYEN_NHAN_LOAI_THONG_DIEPID == ((int)LOAI_THONG_DIEP.DANG_KY_TAI_KHOAN).ToString());
                if (itemVersion != null)
                {
                    // When GetPhienBanValue ranks the stored version below the default, the row
                    // itself is raised to the default, so anyone else holding the same list also
                    // sees the change.
                    if (HoaDonBangKeToXML.TT78_ND123.Xml_VersionHelper.GetPhienBanValue(itemVersion.PHIEN_BAN_NOI_DUNG, 4) < HoaDonBangKeToXML.TT78_ND123.Xml_VersionHelper.GetPhienBanValue(DEFAULT_PHIEN_BAN_NOI_DUNG, 4))
                        itemVersion.PHIEN_BAN_NOI_DUNG = DEFAULT_PHIEN_BAN_NOI_DUNG;

                    // A blank stored version leaves PBan as the object already holds it.
                    if (itemVersion.PHIEN_BAN_NOI_DUNG.Trim() != "")
                        tk.DLTKDNghi.PBan = itemVersion.PHIEN_BAN_NOI_DUNG;
                }
                else tk.DLTKDNghi.PBan = DEFAULT_PHIEN_BAN_NOI_DUNG;
            }
            if (type == LOAI_TO_KHAI.TO_KHAI_CTDT)
            {
                Xml_ToKhai_CTDT.TKhai tk = (Xml_ToKhai_CTDT.TKhai)toKhai;

                var itemVersion = lstVersion.FirstOrDefault(x => x.TRUYEN_NHAN_LOAI_THONG_DIEPID == ((int)LOAI_THONG_DIEP.TO_KHAI_CTDT).ToString());
                if (itemVersion != null)
                {
                    if (HoaDonBangKeToXML.TT78_ND123.Xml_VersionHelper.GetPhienBanValue(itemVersion.PHIEN_BAN_NOI_DUNG, 4) < HoaDonBangKeToXML.TT78_ND123.Xml_VersionHelper.GetPhienBanValue(DEFAULT_PHIEN_BAN_NOI_DUNG, 4))
                        itemVersion.PHIEN_BAN_NOI_DUNG = DEFAULT_PHIEN_BAN_NOI_DUNG;

                    if (itemVersion.PHIEN_BAN_NOI_DUNG.Trim() != "")
                        tk.DLTKhai.TTChung.PBan = itemVersion.PHIEN_BAN_NOI_DUNG;
                }
                else tk.DLTKhai.TTChung.PBan = DEFAULT_PHIEN_BAN_NOI_DUNG;
            }
            if (type == LOAI_TO_KHAI.TO_KHAI_HDDT)
            {
                Xml_ToKhai_HDDT.TKhai tk = (Xml_ToKhai_HDDT.TKhai)toKhai;

                var itemVersion = lstVersion.FirstOrDefault(x => x.TRUYEN_NHAN_LOAI_THONG_DIEPID == ((int)LOAI_THONG_DIEP.TO_KHAI_HDDT).ToString());
                if (itemVersion != null)
                {
                    if (HoaDonBangKeToXML.TT78_ND123.Xml_VersionHelper.GetPhienBanValue(itemVersion.PHIEN_BAN_NOI_DUNG, 4) < HoaDonBangKeToXML.TT78_ND123.Xml_VersionHelper.GetPhienBanValue(DEFAULT_PHIEN_BAN_NOI_DUNG, 4))
                        itemVersion.PHIEN_BAN_NOI_DUNG = DEFAULT_PHIEN_BAN_NOI_DUNG;

                    if (itemVersion.PHIEN_BAN_NOI_DUNG.Trim() != "")
                        tk.DLTKhai.TTChung.PBan = itemVersion.PHIEN_BAN_NOI_DUNG;
                }
                else tk.DLTKhai.TTChung.PBan = DEFAULT_PHIEN_BAN_NOI_DUNG;
            }
        }


        /// <summary>
        /// Picks the serializer from type, writes toKhai through it, then passes the text through
        /// two Common cleanups. Any exception along the way is caught and returned as ErrMsg, with
        /// Trans still false.
        /// </summary>
        private static OutputTaoXML MakeStringXML_Core(LOAI_TO_KHAI type, object toKhai)
        {
            OutputTaoXML output = new OutputTaoXML();
            try
            {
                XmlSerializer serializer = null;

                if (type == LOAI_TO_KHAI.TO_KHAI_HDDT)
                {
                    serializer = CreateSerializer<Xml_ToKhai_HDDT.TKhai>();
                }
                else if (type == LOAI_TO_KHAI.TO_KHAI_CTDT)
                {
                    serializer = CreateSerializer<Xml_ToKhai_CTDT.TKhai>();
                }
                else if (type == LOAI_TO_KHAI.DANG_KY_TAI_KHOAN)
                {
                    serializer = CreateSerializer<Xml_DKy_TKhoan.TKDNghi>();
                }
                else
                {
                    // An enum value outside the three members returns an empty result with no
                    // error message.
                    return output;
                }

                if (serializer == null) return output;

                string strXml = "";
                using (Utf8StringWriter strWriter = new Utf8StringWriter())
                {
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    // An empty prefix and namespace stop the serializer from adding the default
                    // xmlns:xsi and xmlns:xsd declarations to the root element.
                    ns.Add("", "");

                    serializer.Serialize(strWriter, toKhai, ns);
                    strXml = strWriter.ToString();
                }

                // Both cleanups take strXml by reference, so afterwards it holds the cleaned text.
                Common.RemoveAll_InvalidChar(ref strXml);
                Common.RemoveAll_SpaceCharOuterTag(ref strXml);

                output.XmlGenerated = strXml;
                output.Trans = true;
            }
            catch (Exception ex)
            {
                output.ErrMsg = "ERR_CATCHING: " + ex.Message;
            }
            return output;
        }

        /// <summary>
        /// Holds one serializer per root class. It is filled by CreateSerializer and locked on
        /// itself, so concurrent first calls build only one serializer per type.
        /// </summary>
        private static readonly Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// The serializer for T, built with its handlers on the first call and kept: a serializer
        /// built with overrides makes a new assembly each time, which is never unloaded.
        /// </summary>
        private static XmlSerializer CreateSerializer<T>()
        {
            lock (serializers)
            {
                XmlSerializer serializer;
                if (serializers.TryGetValue(typeof(T), out serializer))
                    return serializer;

                XmlAttributeOverrides overrides = new XmlAttributeOverrides();

                ProcessOverrides(typeof(T), overrides);

                serializer = new XmlSerializer(typeof(T), overrides);
                // These events are raised only while deserializing; the handlers are empty, so
                // unknown attributes, elements and nodes would be skipped silently.
                serializer.UnknownAttribute += new XmlAttributeEventHandler(MySeri_UnknownAttribute);
                serializer.UnknownElement += new XmlElementEventHandler(MySeri_UnknownElement);
                serializer.UnknownNode += new XmlNodeEventHandler(MySeri_UnknownNode);
                serializer.UnreferencedObject += new UnreferencedObjectEventHandler(MySeri_UnreferencedObject);
                serializers[typeof(T)] = serializer;
                return serializer;
            }
        }

        /// <summary>
        /// Walks depth first over public properties whose type is a class, passing the same
        /// overrides object down. String and List properties count as classes, so a List&lt;CTS&gt;
        /// leads on to CTS through its indexer.
        /// </summary>
        private static void ProcessOverrides(Type type, XmlAttributeOverrides overrides)
        {
            foreach (var prop in type.GetProperties())
            {
                if (prop.PropertyType.IsClass)
                {
                    ProcessOverrides(prop.PropertyType, overrides);
                }
            }
        }

        private static void MySeri_UnknownAttribute(object sender, XmlAttributeEventArgs e) { }
        private static void MySeri_UnreferencedObject(object sender, UnreferencedObjectEventArgs e) { }
        private static void MySeri_UnknownNode(object sender, XmlNodeEventArgs e) { }
        private static void MySeri_UnknownElement(object sender, XmlElementEventArgs e) { }

        /// <summary>
        /// Returns null when the value's text form is empty, and the value unchanged otherwise: ""
        /// gives null, while 0 gives 0 because its text is "0".
        /// </summary>
        public static object MakeNullIfEmpty(object input)
        {
            if (input != null)
            {
                if (input.ToString() == "")
                {
                    return null;
                }
            }
            return input;
        }

        /// <summary>
        /// Draws input as a 300 by 100 pixel Code 128 barcode with a margin of 2, saves it as PNG
        /// in memory and returns the PNG bytes as a Base64 string; the bitmap and the stream are
        /// disposed before the method returns.
        /// </summary>
        public static string GenerateBarcodeBase64(string input)
        {
            ZXing.BarcodeWriter barcodeWriter = new ZXing.BarcodeWriter
            {
                Format = ZXing.BarcodeFormat.CODE_128,
                Options = new ZXing.Common.EncodingOptions
                {
                    Width = 300,
                    Height = 100,
                    Margin = 2
                }
            };
            using (var barCodeImage = barcodeWriter.Write(input))
            {
                using (var savedImage = new System.IO.MemoryStream())
                {
                    barCodeImage.Save(savedImage, System.Drawing.Imaging.ImageFormat.Png);
                    byte[] imageBytes = savedImage.ToArray();
                    return Convert.ToBase64String(imageBytes);
                }
            }
        }
    }
}
