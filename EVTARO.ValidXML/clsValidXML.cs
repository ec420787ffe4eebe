/*
 * Checks an XML document, given as a string, against one of the XSD schemas embedded in this
 * assembly and returns one message in Vietnamese. ValidationXML first rewrites the XML declaration
 * and root element so the content sits in the namespace the loaded schema is given. It then runs
 * CheckValidThongTinKhac as a length pre-check and picks a LoaiTB from the root element; for HDon
 * it also uses the KHMSHDon and KHHDon values read with GetValueThe. That LoaiTB selects the
 * schema resource by name suffix, and ValidationCallBack records schema events in the static
 * fields checkXML and strError, which ValidationXML resets at the start and returns at the end.
 */
using System.Xml;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Xml.Schema;
using System.IO;
using System.Collections.Generic;
using System;

namespace EVTARO.ValidXML
{
    #region class ValidXML
    /// <summary>
    /// ValidationXML sets one of these from the document's root element and tag values, and the
    /// chosen value decides which embedded .xsd suffix the resource scan looks for.
    /// </summary>
    public enum LoaiTB
    {
        HDGTGT = 1,//To khai thong tin hoa don gia tri gia tang
        HDBH = 2,//Hoa don ban hang
        HDBTSC = 3,//Hoa don ban tai san cong
        HDBHDTQG = 4,//Hoa don ban hang dự trữ quốc gia
        PXKKNCNB = 5,//Phiếu xuất kho kiêm vận chuyển nội bộ
        PXKKHGDL = 6,//Phiếu xuất kho kiếm vận chuyển hàng gửi đại lý
        XMLTOKHAI = 7,//To khai XML
        TBHDDTCSS = 8,//Thông báo hóa đơn điện tử có sai sót
        BTHDLHD = 9//Bảng tổng hợp dữ liệu
    }

    public class clsValidXML
    {
        /// <summary>
        /// Last validation message, reset to empty by ValidationXML; ValidationCallBack overwrites
        /// it on each event, so after a read only the final message remains.
        /// </summary>
        private static string strError = "";
        /// <summary>
        /// Result of the schema pass: set true at the start of each ValidationXML call, and any
        /// validation event sets it false.
        /// </summary>
        private static bool checkXML = true;
        /// <summary>
        /// Document kind chosen by ValidationXML and read by the switch in its resource scan.
        /// </summary>
        private static LoaiTB loaiTB;
        /// <summary>
        /// Receives tag values from GetValueThe inside ValidationXML, which clears it at the start
        /// of each call.
        /// </summary>
        private static string strOutput = string.Empty;
        /// <summary>
        /// This and SLVuotQua are filled by CheckValidThongTinKhac only when it returns false, and
        /// ValidationXML reads them only in that case, so values left from earlier calls are never
        /// reported.
        /// </summary>
        private static string strTheGocError = string.Empty;
        private static int SLVuotQua = 0;
        /// <summary>
        /// Separator for comma-joined flag names in TryParseEnum.
        /// </summary>
        private static readonly char[] FlagDelimiter = new char[] { ',' };
        /// <summary>
        /// Returns an empty string on success and puts the text between the first TheStart and the
        /// first TheEnd into strOutput; otherwise it returns a message and leaves strOutput
        /// unchanged. Example: in "&lt;a&gt;&lt;KHMSHDon&gt;1&lt;/KHMSHDon&gt;" the start tag is at
        /// 3 and the end at 14, so Substring(3, 11) gives "&lt;KHMSHDon&gt;1", and removing the
        /// start tag leaves "1".
        /// </summary>
        public static string GetValueThe(string strXML, string TheStart, string TheEnd, ref string strOutput)
        {
            try
            {
                string output = string.Empty;
                if (strXML.Contains(TheStart))
                {
                    int Pos1 = strXML.IndexOf(TheStart);
                    // If TheEnd is missing (-1) or comes before TheStart, the length is negative
                    // and Substring throws; the catch returns that exception's message.
                    int Pos2 = strXML.IndexOf(TheEnd);
                    output = strXML.Substring(Pos1, Pos2 - Pos1);
                    // Replace removes every copy of the start tag, including any that appear
                    // inside the value.
                    output = output.Replace(TheStart, "");
                    strOutput = output;
                }
                else
                {
                    return "File XML không đúng định dạng";
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        /// <summary>
        /// Walks the &lt;TTKhac&gt; blocks from left to right and returns false at the first one
        /// whose content is longer than 500 characters, setting strTheGocError to the tag that
        /// follows the block and SLVuotQua to the excess. It returns true when no block is too long
        /// or there is none; reassigning strXml does not change the caller's string.
        /// </summary>
        public static bool CheckValidThongTinKhac(string strXml, ref string strTheGocError, ref int SLVuotQua)
        {
            bool kq = true;
            string TheTTKhacStart = "<TTKhac>";
            string TheTTKhacEnd = "</TTKhac>";
            int CountTTKhac = 1;
            // CountTTKhac is only a loop flag: 1 while another start tag remains, 0 to stop.
            while (CountTTKhac > 0)
            {
                if (strXml.Contains(TheTTKhacStart))
                {
                    string output = string.Empty;
                    int Pos1 = strXml.IndexOf(TheTTKhacStart);
                    int Pos2 = strXml.IndexOf(TheTTKhacEnd);
                    // The length is Pos2 - Pos1 + the end-tag length, so the cut runs from the
                    // start tag through the end tag. Example: a start at 100 and an end at 700
                    // give 609 characters.
                    output = strXml.Substring(Pos1, Pos2 - (Pos1 - TheTTKhacEnd.Length));
                    // Line breaks and tabs are dropped before measuring; spaces, lone newlines and
                    // any child tags inside the block still count toward the limit.
                    output = output.Replace("\r\n", "");
                    output = output.Replace("\t\t\t\t", "");
                    output = output.Replace("\t\t\t", "");
                    output = output.Replace("\t\t", "");
                    // After the longer tab runs are replaced, this last pass removes every tab
                    // that is left.
                    output = output.Replace("\t", "");
                    output = output.Replace(TheTTKhacStart, "");
                    output = output.Replace(TheTTKhacEnd, "");
                    // Cutting past the end tag makes the next IndexOf calls find the following
                    // block.
                    strXml = strXml.Substring(Pos2 + TheTTKhacEnd.Length);
                    if (output.Length > 500)
                    {
                        // The nearest tag after </TTKhac> is taken as the location, and removing
                        // "/" turns a closing tag such as "</A>" into "<A>".
                        int Pos1Error = strXml.IndexOf("<");
                        int Pos2Error = strXml.IndexOf(">");
                        strTheGocError = strXml.Substring(Pos1Error, Pos2Error - Pos1Error + 1).Replace("/", "");
                        // Example: 620 measured characters give SLVuotQua = 120.
                        SLVuotQua = output.Length - 500;
                        kq = false;
                        return kq;
                    }
                    else
                    {
                        if (strXml.Contains(TheTTKhacStart))
                        {
                            CountTTKhac = 1;
                        }
                        else
                        {
                            CountTTKhac = 0;
                        }
                    }
                }
                else
                {
                    CountTTKhac = 0;
                }
            }
            return kq;
        }

        /// <summary>
        /// Rewords .NET schema validation messages into Vietnamese by plain substring replacement.
        /// Only two message shapes are handled: those naming an element in the XMLSchema namespace
        /// that documents are moved into, and child-element messages that carry an
        /// expected-elements list. Any other message is returned unchanged.
        /// </summary>
        public static string GetError(string strerror)
        {
            if (strerror.Contains("The 'http://www.w3.org/2001/XMLSchema:"))
            {
                strerror = strerror.Replace("The 'http://www.w3.org/2001/XMLSchema:", "Thẻ '");
                strerror = strerror.Replace("element is invalid", "không hợp lệ ");
                strerror = strerror.Replace("The value", "Giá trị ");
                strerror = strerror.Replace("is invalid according to its datatype", "không hợp lệ theo kiểu dữ liệu ");
                strerror = strerror.Replace("The Pattern constraint failed", "Ràng buộc Mẫu không thành công");
                strerror = strerror.Replace("The MinExclusive constraint failed", "Ràng buộc MinExclusive không thành công");
                // MaxExclusive, MaxLength and TotalDigits failures all get the same wording about
                // exceeding the allowed number of characters.
                strerror = strerror.Replace("The MaxExclusive constraint failed", "Độ dài giá trị của thẻ vượt quá số lượng ký tự cho phép");
                strerror = strerror.Replace("The actual length is greater than the MaxLength value", "Độ dài giá trị của thẻ vượt quá số lượng ký tự cho phép");
                strerror = strerror.Replace("The actual length is less than the MinLength value", "Không được để trống giá trị của thẻ");
                strerror = strerror.Replace("The string '", "Chuỗi '");
                strerror = strerror.Replace("is not a valid Int32 value", "không phải là giá trị kiểu số");
                strerror = strerror.Replace("The TotalDigits constraint failed", "Độ dài giá trị của thẻ vượt quá số lượng ký tự cho phép");
            }
            else if (strerror.Contains("The element '") && strerror.Contains("List of possible elements expected:"))
            {
                strerror = strerror.Replace("The element '", "Thẻ '");
                // Removes the namespace clause so the message names only the element.
                strerror = strerror.Replace(" in namespace 'http://www.w3.org/2001/XMLSchema'", "");
                strerror = strerror.Replace("element is invalid", "không hợp lệ ");
                strerror = strerror.Replace("has invalid child element", "có phần tử con không hợp lệ: thiếu thẻ, thừa thẻ hoặc sai thứ tự hiển thị thẻ tại vị trí thẻ");
                strerror = strerror.Replace("has incomplete content", "có nội dung chưa hoàn chỉnh");
                // Everything from the expected-elements list onward is cut off; the branch
                // condition already guarantees that this text is present.
                int Pos = strerror.IndexOf("List of possible elements expected:");
                strerror = strerror.Substring(0, Pos);
            }
            return strerror;
        }

        /// <summary>
        /// Returns true when the document passes its schema and false otherwise; Error is set on
        /// every path and is empty on success, since any validation event makes the result false.
        /// The steps run in a fixed order: text rewrites, the TTKhac length check, the choice of
        /// LoaiTB, the resource lookup, the schema read and the full XML read.
        /// </summary>
        public static bool ValidationXML(string refXML, ref string Error)
        {
            // Resets the shared static state so that results from an earlier call do not carry
            // into this one.
            checkXML = true;
            strError = "";
            strOutput = "";
            string KHMSHDon = string.Empty;
            string strKyHieuHD = string.Empty;
            // Removes an XML declaration; the pattern needs a space after "xml", and the next line
            // removes a literal form written without the closing "?".
            refXML = Regex.Replace(refXML, "<\\?xml [^>]*\\?>", "");
            refXML = refXML.Replace("<?xml version='1.0'>", "");
            // Each root that only declares the ds prefix is rewritten to use the XMLSchema
            // namespace as its default, which is the TargetNamespace given to the loaded schema
            // below.
            refXML = refXML.Replace("<HDon xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">", "<HDon xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            refXML = refXML.Replace("<BTHDLieu xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">", "<BTHDLieu xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            refXML = refXML.Replace("<TBao xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">", "<TBao xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            refXML = refXML.Replace("<TKhai xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">", "<TKhai xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            // The rewrite drops the root's xmlns:ds, so each prefixed signature declares it again.
            if (!refXML.Contains("<ds:Signature xmlns:ds=")) refXML = refXML.Replace("<ds:Signature", "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"");
            // IndexOf returns -1 when the tag is absent, which also passes the < 30 test, but
            // Replace then has nothing to change. A tag found 30 or more characters in is left
            // alone. When the test passes, Replace rewrites every occurrence of the tag, not only
            // the root.
            if (refXML.IndexOf("<HDon>") < 30) refXML = refXML.Replace("<HDon>", "<HDon xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            if (refXML.IndexOf("<BTHDLieu>") < 30) refXML = refXML.Replace("<BTHDLieu>", "<BTHDLieu xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            if (refXML.IndexOf("<TBao>") < 30) refXML = refXML.Replace("<TBao>", "<TBao xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            if (refXML.IndexOf("<TKhai>") < 30) refXML = refXML.Replace("<TKhai>", "<TKhai xmlns =\"http://www.w3.org/2001/XMLSchema\">");
            // The length check runs before any schema work, so an over-long block is reported even
            // if the document would also fail the schema.
            if (!CheckValidThongTinKhac(refXML, ref strTheGocError, ref SLVuotQua))
            {
                Error = strTheGocError + ": Độ dài thẻ <TTKhac> vượt quá 500 ký tự ( Số ký tự vượt quá: " + SLVuotQua.ToString() + " )";
                return false;
            }
            // Roots are tested in this order, so a text that holds more than one rewritten root is
            // classed by the first match.
            if (refXML.Contains("<HDon xmlns =\"http://www.w3.org/2001/XMLSchema\">"))
            {
                // The return value is ignored. If a tag is missing, strOutput keeps what it held
                // before in this call, which starts empty.
                GetValueThe(refXML, "<KHMSHDon>", "</KHMSHDon>", ref strOutput);
                KHMSHDon = strOutput;
                GetValueThe(refXML, "<KHHDon>", "</KHHDon>", ref strOutput);
                strKyHieuHD = strOutput;
                // KHMSHDon "1" and "2" pick their kinds directly and "6" also needs KHHDon; any
                // other value, including a missing tag, fails as a format error.
                if (!string.IsNullOrEmpty(KHMSHDon) && KHMSHDon == "1")
                {
                    loaiTB = LoaiTB.HDGTGT;
                }
                else if (!string.IsNullOrEmpty(KHMSHDon) && KHMSHDon == "2")
                {
                    loaiTB = LoaiTB.HDBH;
                }
                else if (!string.IsNullOrEmpty(KHMSHDon) && KHMSHDon == "6")
                {
                    // For "6" the symbol must be exactly 6 characters, and its fourth character
                    // decides the kind: for example "K23NAA" has 'N' at index 3 and selects
                    // PXKKNCNB.
                    if (!string.IsNullOrEmpty(strKyHieuHD) && strKyHieuHD.Length == 6)
                    {
                        char chkKyHieu = strKyHieuHD[3];
                        if (chkKyHieu == 'N')
                        {
                            loaiTB = LoaiTB.PXKKNCNB;
                        }
                        else if (chkKyHieu == 'B')
                        {
                            loaiTB = LoaiTB.PXKKHGDL;
                        }
                        else
                        {
                            Error = "Ký hiệu hóa đơn sai";
                            return false;
                        }
                    }
                    else
                    {
                        Error = "File XML không đúng định dạng";
                        return false;
                    }
                }
                else
                {
                    Error = "File XML không đúng định dạng";
                    return false;
                }
            }
            else if (refXML.Contains("<TBao xmlns =\"http://www.w3.org/2001/XMLSchema\">"))
            {
                loaiTB = LoaiTB.TBHDDTCSS;
            }
            else if (refXML.Contains("<TKhai xmlns =\"http://www.w3.org/2001/XMLSchema\">"))
            {
                loaiTB = LoaiTB.XMLTOKHAI;
            }
            else if (refXML.Contains("<BTHDLieu xmlns =\"http://www.w3.org/2001/XMLSchema\">"))
            {
                loaiTB = LoaiTB.BTHDLHD;
            }
            else
            {
                Error = "File XML không đúng định dạng";
                return false;
            }
            string xsdFile = "";
            // Scans the embedded resource names in manifest order and keeps the first whose suffix
            // matches the chosen kind. A break inside the switch only leaves the switch; the check
            // after it ends the loop.
            foreach (string rsn in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                switch (loaiTB)
                {
                    case LoaiTB.HDGTGT:
                        {
                            if (rsn.EndsWith("HDGTGT.xsd"))
                            {
                                xsdFile = rsn;
                                break;
                            }
                            else break;
                        }
                    case LoaiTB.HDBH:
                        {
                            if (rsn.EndsWith("HDBH.xsd"))
                            {
                                xsdFile = rsn;
                                break;
                            }
                            else break;
                        }
                    case LoaiTB.HDBTSC:
                        {
                            if (rsn.EndsWith("HDBTSC.xsd"))
                            {
                                xsdFile = rsn;
                                break;
                            }
                            else break;
                        }
                    case LoaiTB.HDBHDTQG:
                        {
                            if (rsn.EndsWith("HDBHDTQG.xsd"))
                            {
                                xsdFile = rsn;
                                break;
                            }
                            else break;
                        }
                    // This kind is matched against a resource suffix spelled differently from its
                    // enum name.
                    case LoaiTB.PXKKNCNB:
                        {
                            if (rsn.EndsWith("PXKKVCNB.xsd"))
                            {
                                xsdFile = rsn;
                                break;
                            }
                            else break;
                        }
                    case LoaiTB.PXKKHGDL:
                        {
                            if (rsn.EndsWith("PXKKHGDL.xsd"))
                            {
                                xsdFile = rsn;
                                break;
                            }
                            else break;
                        }
                    case LoaiTB.XMLTOKHAI:
                        {
                            if (rsn.EndsWith("XMLTOKHAI.xsd"))
                            {
                                xsdFile = rsn;
                                break;
                            }
                            else break;
                        }
                    case LoaiTB.TBHDDTCSS:
                        {
                            if (rsn.EndsWith("TBHDDTCSS.xsd"))
                            {
                                xsdFile = rsn;
                                break;
                            }
                            else break;
                        }
                    case LoaiTB.BTHDLHD:
                        {
                            // LDau is read again on each pass. No HDon root was found on this
                            // path, so strOutput is still empty unless LDau exists, and a missing
                            // tag reaches the error branch.
                            GetValueThe(refXML, "<LDau>", "</LDau>", ref strOutput);
                            string lDau = strOutput;
                            // LDau "1" and "0" select different schemas; any other value stops
                            // with a data error on the first resource name checked.
                            if (!string.IsNullOrEmpty(lDau) && lDau == "1")
                            {
                                if (rsn.EndsWith("BTHDLIEULD.xsd"))
                                {
                                    xsdFile = rsn;
                                    break;
                                }
                                else break;
                            }
                            else if (!string.IsNullOrEmpty(lDau) && lDau == "0")
                            {
                                if (rsn.EndsWith("BTHDLIEUBS.xsd"))
                                {
                                    xsdFile = rsn;
                                    break;
                                }
                                else break;
                            }
                            else
                            {
                                Error = "Lỗi dữ liệu xml";
                                return false;
                            }
                        }
                }
                if (!string.IsNullOrEmpty(xsdFile))
                {
                    break;
                }
            }
            // Also reached when the assembly has no manifest resources, because the loop body then
            // never runs.
            if (string.IsNullOrEmpty(xsdFile))
            {
                Error = "Không có file xsd tương ứng";
                return false;
            }
            try
            {
                // Any exception while loading the schema or reading the XML, such as malformed
                // markup, ends the call with that exception's message instead of a schema message.
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                var asm = Assembly.GetExecutingAssembly();
                XmlSchema schema;
                using (StreamReader reader = new StreamReader(asm.GetManifestResourceStream(xsdFile)))
                {
                    // Problems in the schema text go to SchemaValidationCallback, which ignores
                    // them.
                    schema = XmlSchema.Read(reader, SchemaValidationCallback);
                }
                // Replacing the target namespace makes it equal to the default namespace given to
                // the root above, so the rewritten elements match the schema's declarations.
                schema.TargetNamespace = "http://www.w3.org/2001/XMLSchema";
                readerSettings.Schemas.Add(schema);
                readerSettings.ValidationType = ValidationType.Schema;
                readerSettings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema;
                readerSettings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
                // With warnings reported, ValidationCallBack also receives warning events and
                // records them in the same way as errors.
                readerSettings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
                readerSettings.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack);
                XmlReader xmlReader = XmlReader.Create(new StringReader(refXML), readerSettings);
                while (xmlReader.Read()) ;
                xmlReader.Close();
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return false;
            }
            // If no event fired, strError is still empty and checkXML is still true.
            Error = strError;
            return checkXML;
        }
        /// <summary>
        /// The severity is parsed from the literal "Error" rather than taken from args.Severity, so
        /// TryParseEnum always yields XmlSeverityType.Error. Every event, warnings included, sets
        /// checkXML false and replaces strError with "ERROR:" plus the GetError wording, so only
        /// the last event's message is kept.
        /// </summary>
        private static void ValidationCallBack(object sender, ValidationEventArgs args)
        {
            XmlSeverityType type = XmlSeverityType.Warning;
            if (TryParseEnum("Error", out type))
            {
                if (type == XmlSeverityType.Error)
                {
                    checkXML = false;
                    strError = "ERROR:" + GetError(args.Message);
                }
                if (type == XmlSeverityType.Warning)
                {
                    strError = "WARNING:" + args.Message;
                    checkXML = false;
                }

            }
        }
        /// <summary>
        /// Passed to XmlSchema.Read so that problems found in the embedded schema come here and are
        /// discarded instead of being thrown.
        /// </summary>
        private static void SchemaValidationCallback(object sender, ValidationEventArgs args)
        {
        }
        /// <summary>
        /// Tries to turn value into TEnum and reports success through its return value, leaving
        /// result as default(TEnum) on failure; it throws ArgumentException when TEnum is not an
        /// enum. It accepts an exact member name, a comma-joined list of names for [Flags] enums,
        /// or a number in the range of the underlying type.
        /// </summary>
        private static bool TryParseEnum<TEnum>(string value, out TEnum result) where TEnum : struct
        {
            if (string.IsNullOrEmpty(value))
            {
                result = default(TEnum);
                return false;
            }
            Type enumType = typeof(TEnum);
            if (!enumType.IsEnum)
                throw new ArgumentException(string.Format("Type '{0}' is not an enum", enumType.FullName));
            result = default(TEnum);
            // IsDefined with a string compares member names exactly, so "Error" matches but
            // "error" falls through to the numeric parse and fails.
            if (Enum.IsDefined(enumType, value))
            {
                result = (TEnum)Enum.Parse(enumType, value);
                return true;
            }
            Array enumValues = Enum.GetValues(enumType);
            if (enumValues.Length == 0)
                return false;
            // The boxed first value has the enum type, and Type.GetTypeCode on an enum type gives
            // the code of its underlying integer type.
            TypeCode underlyingTypeCode = Type.GetTypeCode(enumValues.GetValue(0).GetType());
            // A comma marks a flags list; on an enum without [Flags] the whole value is rejected.
            if (value.IndexOf(',') != -1)
            {
                if (!enumType.IsDefined(typeof(FlagsAttribute), false))
                    return false;
                Dictionary<string, object> enumValueDictionary = new Dictionary<string, object>();
                string[] enumNames = Enum.GetNames(enumType);
                for (int i = 0; i < enumNames.Length; ++i)
                    enumValueDictionary.Add(enumNames[i], enumValues.GetValue(i));
                ulong resultULong = 0;
                // Each trimmed name must be a member, and the values are ORed together. Example:
                // with A = 1 and B = 4, "A, B" gives 5.
                foreach (string s in value.Split(FlagDelimiter))
                {
                    string trimedValue = s.Trim();
                    if (!enumValueDictionary.ContainsKey(trimedValue))
                        return false;
                    object enumValue = enumValueDictionary[trimedValue];
                    ulong ulongValue;
                    switch (underlyingTypeCode)
                    {
                        // Signed values are cast to the unsigned type of the same width, so -1 in
                        // an sbyte enum becomes 0xFF rather than a 64-bit value with all bits set.
                        case TypeCode.SByte:
                            ulongValue = (byte)(sbyte)enumValue;
                            break;
                        case TypeCode.Byte:
                            ulongValue = (byte)enumValue;
                            break;
                        case TypeCode.Int16:
                            ulongValue = (ushort)(short)enumValue;
                            break;
                        case TypeCode.UInt16:
                            ulongValue = (ushort)enumValue;
                            break;
                        case TypeCode.Int32:
                            ulongValue = (uint)(int)enumValue;
                            break;
                        case TypeCode.UInt32:
                            ulongValue = (uint)enumValue;
                            break;
                        case TypeCode.Int64:
                            ulongValue = (ulong)(long)enumValue;
                            break;
                        case TypeCode.UInt64:
                            ulongValue = (ulong)enumValue;
                            break;
                        default:
                            return false;
                    }
                    resultULong |= ulongValue;
                }
                result = (TEnum)Enum.ToObject(enumType, resultULong);
                return true;
            }
            // Numeric text is parsed with the underlying type's TryParse, and Enum.ToObject
            // accepts the number even when no member has that value, for example "42".
            switch (underlyingTypeCode)
            {
                case TypeCode.SByte:
                    {
                        SByte sbyteResult;
                        if (!SByte.TryParse(value, out sbyteResult))
                            return false;
                        result = (TEnum)Enum.ToObject(enumType, sbyteResult);
                        break;
                    }
                case TypeCode.Byte:
                    {
                        Byte byteResult;
                        if (!Byte.TryParse(value, out byteResult))
                            return false;
                        result = (TEnum)Enum.ToObject(enumType, byteResult);
                        break;
                    }
                case TypeCode.Int16:
                    {
                        Int16 int16Result;
                        if (!Int16.TryParse(value, out int16Result))
                            return false;
                        result = (TEnum)Enum.ToObject(enumType, int16Result);
                        break;
                    }
                case TypeCode.UInt16:
                    {
                        UInt16 uint16Result;
                        if (!UInt16.TryParse(value, out uint16Result))
                            return false;
                        result = (TEnum)Enum.ToObject(enumType, uint16Result);
                        break;
                    }
                case TypeCode.Int32:
                    {
                        Int32 int32Result;
                        if (!Int32.TryParse(value, out int32Result))
                            return false;
                        result = (TEnum)Enum.ToObject(enumType, int32Result);
                        break;
                    }
                case TypeCode.UInt32:
                    {
                        UInt32 uint32Result;
                        if (!UInt32.TryParse(value, out uint32Result))
                            return false;
                        result = (TEnum)Enum.ToObject(enumType, uint32Result);
                        break;
                    }
                case TypeCode.Int64:
                    {
                        Int64 int64Result;
                        if (!Int64.TryParse(value, out int64Result))
                            return false;
                        result = (TEnum)Enum.ToObject(enumType, int64Result);
                        break;
                    }
                case TypeCode.UInt64:
                    {
                        UInt64 uint64Result;
                        if (!UInt64.TryParse(value, out uint64Result))
                            return false;
                        result = (TEnum)Enum.ToObject(enumType, uint64Result);
                        break;
                    }
                default:
                    return false;
            }
            return true;
        }
    }
    #endregion
}
