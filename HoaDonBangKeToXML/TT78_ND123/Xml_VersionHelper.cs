using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace HoaDonBangKeToXML.TT78_ND123
{
    using Common = global::Common.Common;

    /// <summary>
    /// The content versions (PBan) configured for the messages sent to the tax authority.
    /// </summary>
    public static class Xml_VersionHelper
    {
        public class VersionTruyenNhan
        {
            /// <summary>
            /// The message type number as text, for example "100".
            /// </summary>
            public string TRUYEN_NHAN_LOAI_THONG_DIEPID { get; set; }
            public string PHIEN_BAN_NOI_DUNG { get; set; }
        }

        /// <summary>
        /// Reads every configured message type with its version from TRUYEN_NHAN_LOAI_THONG_DIEP.
        /// A closed connection is opened for the read and closed again.
        /// </summary>
        public static List<VersionTruyenNhan> GetVersionTruyenNhan(SqlConnection sqlConnection)
        {
            List<VersionTruyenNhan> lstVersion = new List<VersionTruyenNhan>();
            DataSet ds = Ict.HDDT.DA.SqlHelper.ExecuteDataset(sqlConnection, CommandType.Text, "SELECT TRUYEN_NHAN_LOAI_THONG_DIEPID, PHIEN_BAN_NOI_DUNG FROM TRUYEN_NHAN_LOAI_THONG_DIEP");
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                lstVersion.Add(new VersionTruyenNhan
                {
                    TRUYEN_NHAN_LOAI_THONG_DIEPID = Common.CheckNullString(dr["TRUYEN_NHAN_LOAI_THONG_DIEPID"]).Trim(),
                    PHIEN_BAN_NOI_DUNG = Common.CheckNullString(dr["PHIEN_BAN_NOI_DUNG"]).Trim()
                });
            }
            return lstVersion;
        }

        /// <summary>
        /// Turns a version "a.b.c" into a number that orders as the versions do. The first soPhan
        /// parts are read, missing parts count as 0, and each part takes four digits (at most
        /// 9999): with soPhan 4, "2.1.0" gives 2000100000000 and "2.1.10" gives 2000100100000.
        /// null, "" and a part that is not a number count as 0. soPhan may be at most 4.
        /// </summary>
        public static long GetPhienBanValue(string phienBan, int soPhan)
        {
            string[] arrPhan = (phienBan ?? "").Trim().Split('.');
            long giaTri = 0;
            for (int i = 0; i < soPhan; i++)
            {
                int phan = 0;
                if (i < arrPhan.Length && int.TryParse(arrPhan[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out phan) && phan > 9999)
                    phan = 9999;
                giaTri = giaTri * 10000 + phan;
            }
            return giaTri;
        }
    }
}
