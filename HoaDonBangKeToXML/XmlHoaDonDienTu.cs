using System;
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

        /// <summary>
        /// The list (bảng kê) XML of the invoice: the TT68 builder in list mode, with the lines
        /// itemised. That builder closes the connection when it is done, so it is opened again here
        /// and the caller gets it back open. glbIsSuDungNgoaiTeVAT has no counterpart in the
        /// builder and changes nothing.
        /// </summary>
        private static string CreateHDDTXMLBangKeCore(decimal dHoadonId, ref MsgError error, SqlConnection connection, int glbIsSuDungNgoaiTeVAT, string glbUrlWebTraCuu)
        {
            string strXml = XmlHoaDonDienTu_TT68.CreateHDDTXML_TT123_ChietKhauThuongMai(dHoadonId, ref error, connection, glbUrlWebTraCuu, false, null, 0, 0, true);
            try
            {
                if (connection.State != ConnectionState.Open)
                    connection.Open();
            }
            catch (Exception ex)
            {
                error = MsgLib.LoiXuatHoaDon;
                error.Description = ex.Message;
            }
            return strXml;
        }
        #endregion
    }
}
