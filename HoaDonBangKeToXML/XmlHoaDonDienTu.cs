using System.Data;
using System.Data.SqlClient;

namespace HoaDonBangKeToXML
{
    public static partial class XmlHoaDonDienTu
    {
        #region "Tạo file XML hóa đơn bảng kê"
        public static string CreateHDDTXMLBangKe(decimal dHoadonId, ref MsgError error, SqlConnection connection,
            int glbIsSuDungNgoaiTeVAT, string glbUrlWebTraCuu)
        {
            // Opens the connection only when it is not already open, and never closes it here, so
            // the caller keeps ownership and must close it.
            if (connection.State != ConnectionState.Open)
                connection.Open();
            // Problems are reported through error rather than thrown, so callers must check it as
            // well as the returned string.
            return CreateHDDTXMLBangKeCore(dHoadonId, ref error, connection, glbIsSuDungNgoaiTeVAT,
                glbUrlWebTraCuu);
        }
        
        #endregion
    }
}
