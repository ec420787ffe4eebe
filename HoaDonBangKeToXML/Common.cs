using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Common
{
    /// <summary>
    /// Shared helpers of the invoice builders.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// null and DBNull give ""; anything else gives its ToString().
        /// </summary>
        public static string CheckNullString(object value)
        {
            if (value == null || value is DBNull)
                return "";
            return value.ToString();
        }

        /// <summary>
        /// The value as an int, 0 for null, DBNull, "", text that does not parse and values out of
        /// range. Numbers are converted as numbers and truncated toward zero, so 8.00m gives 8 and
        /// 3.5 gives 3.
        /// </summary>
        public static int CheckNullInt(object value)
        {
            decimal d = ToDecimal(value);
            if (d > int.MaxValue || d < int.MinValue)
                return 0;
            return (int)decimal.Truncate(d);
        }

        /// <summary>
        /// The value as a double, 0 for null, DBNull, "" and text that does not parse. Text is read
        /// with "." as the decimal point.
        /// </summary>
        public static double CheckNullNumber(object value)
        {
            return (double)ToDecimal(value);
        }

        /// <summary>
        /// The value as a decimal without trailing zeros (10.00m gives 10), 0 for null, DBNull, ""
        /// and text that does not parse.
        /// </summary>
        public static decimal CheckNullNumberD(object value)
        {
            return ToDecimal(value) / 1.000000000000000000000000000000000m;
        }

        /// <summary>
        /// Same as CheckNullNumberD.
        /// </summary>
        public static decimal CheckNullDecimal(object value)
        {
            return CheckNullNumberD(value);
        }

        private static decimal ToDecimal(object value)
        {
            if (value == null || value is DBNull)
                return 0;
            string text = value as string;
            if (text != null)
            {
                decimal d;
                if (decimal.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                    return d;
                return 0;
            }
            try
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Escapes text for an XML element or attribute value. null gives "".
        /// </summary>
        public static string ConvertXMLData(string value)
        {
            if (value == null)
                return "";
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// Removes, in place, every character XML 1.0 does not allow: control characters other than
        /// tab, line feed and carriage return, U+FFFE, U+FFFF and lone surrogates.
        /// </summary>
        public static void RemoveAll_InvalidChar(ref string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return;
            StringBuilder sb = new StringBuilder(xml.Length);
            for (int i = 0; i < xml.Length; i++)
            {
                char c = xml[i];
                if (XmlConvert.IsXmlChar(c))
                    sb.Append(c);
                else if (i + 1 < xml.Length && XmlConvert.IsXmlSurrogatePair(xml[i + 1], c))
                {
                    sb.Append(c).Append(xml[i + 1]);
                    i++;
                }
            }
            xml = sb.ToString();
        }

        /// <summary>
        /// Removes, in place, the line breaks and indentation between tags that XmlSerializer
        /// writes. Text inside an element is left as it is.
        /// </summary>
        public static void RemoveAll_SpaceCharOuterTag(ref string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return;
            xml = Regex.Replace(xml, @">\s*[\r\n]\s*<", "><");
        }

        public static void DecryptCus(string maDv, ref DataSet ds)
        {
            // The customer columns are stored as plain text in this schema: nothing to decrypt.
        }

        /// <summary>
        /// Loads the extra-field configuration of seller maDv: the invoice-level fields
        /// (DHOADON_EXTENSION_CAUHINH) into dtConfigHoaDon and the line-level fields
        /// (DHOADON_HANG_EXTENSION_CAUHINH) into dtConfigHangHoa. isChiNhanh not 0 takes the rows
        /// set up for branches (IS_CHI_NHANH 1), otherwise the others. A non-empty maLoaiHoaDon
        /// keeps only the rows for that invoice type and the rows for every type. The queries run on
        /// sTransaction when isSuDungTran is not 0, otherwise on connection. The two flags are not
        /// read or changed.
        /// </summary>
        public static void GetTableConfigXML_32KhuyenNghi(SqlConnection connection, string maDv, ref DataTable dtConfigHoaDon, ref DataTable dtConfigHangHoa, ref bool flag1, ref bool flag2, SqlTransaction sTransaction, int isSuDungTran, int isChiNhanh, string maLoaiHoaDon = "")
        {
            string strWhere = " WHERE MA_DV = @MA_DV AND ISNULL(IS_CHI_NHANH,0) = @IS_CHI_NHANH";
            if (!string.IsNullOrEmpty(maLoaiHoaDon))
                strWhere += " AND (ISNULL(MA_LOAI_HOA_DON,'') = '' OR MA_LOAI_HOA_DON = @MA_LOAI_HOA_DON)";
            dtConfigHoaDon = LoadConfig(connection, sTransaction, isSuDungTran, "SELECT * FROM DHOADON_EXTENSION_CAUHINH" + strWhere + " ORDER BY VI_TRI, MA_TIEU_CHI", maDv, isChiNhanh, maLoaiHoaDon);
            dtConfigHangHoa = LoadConfig(connection, sTransaction, isSuDungTran, "SELECT * FROM DHOADON_HANG_EXTENSION_CAUHINH" + strWhere + " ORDER BY MA_TIEU_CHI", maDv, isChiNhanh, maLoaiHoaDon);
        }

        private static DataTable LoadConfig(SqlConnection connection, SqlTransaction sTransaction, int isSuDungTran, string sql, string maDv, int isChiNhanh, string maLoaiHoaDon)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@MA_DV", maDv ?? ""));
            parameters.Add(new SqlParameter("@IS_CHI_NHANH", isChiNhanh != 0 ? 1 : 0));
            if (!string.IsNullOrEmpty(maLoaiHoaDon))
                parameters.Add(new SqlParameter("@MA_LOAI_HOA_DON", maLoaiHoaDon));
            if (isSuDungTran == 0)
                return Ict.HDDT.DA.SqlHelper.ExecuteDataset(connection, CommandType.Text, sql, parameters.ToArray()).Tables[0];
            return Ict.HDDT.DA.SqlHelper.ExecuteDataset(sTransaction, CommandType.Text, sql, parameters.ToArray()).Tables[0];
        }
    }
}
