/*
 * Defines virtual hooks that each return an empty string and read none of their arguments, so this
 * class adds nothing unless a derived class overrides a hook. Each hook takes the invoice id, the
 * invoice and goods data sets, a SqlConnection and a ref error string.
 */
using System.Data;
using System.Data.SqlClient;

namespace HoaDonBangKeToXML
{
	/// <summary>
	/// Class Business ghi du lieu Hoa don thanh XML
	/// </summary>
	public class clsHoaDonBusinessXMLOverridable
	{
        #region HDGTGT
        /// <summary>
        /// The base version ignores RowHang and leaves sError as passed in.
        /// </summary>
        public virtual string GoodsAddXMLCustomize(decimal dHoadonId, DataSet dsHoaDon, DataSet dsHang, DataRow RowHang, SqlConnection connection, ref string sError)
        {
            return "";

        }
        /// <summary>
        /// The optional transaction and flag arguments are never read here.
        /// </summary>
        public virtual string GoodsAddXMLCustomize_TT68(decimal dHoadonId, DataSet dsHoaDon, DataSet dsHang, DataRow RowHang, SqlConnection connection, ref string sError, SqlTransaction sTransaction = null, int isSuDungTran = 0)
        {
            return "";
        }
        public virtual string InvoiceMasterAddXMLCustomize(decimal dHoadonId, DataSet dsHoaDon, DataSet dsHang, SqlConnection connection, ref string sError)
        {
            return "";

        }
        /// <summary>
        /// The result is an empty string whatever iSTTVung holds.
        /// </summary>
        public virtual string InvoiceMasterAddXMLCustomize_TT68(decimal dHoadonId, DataSet dsHoaDon, DataSet dsHang, SqlConnection connection, int iSTTVung, ref string sError, SqlTransaction sTransaction = null, int isSuDungTran = 0)
        {
            return "";
        }
        #endregion

		public virtual string GoodsAddXMLCustomize_HangChung(decimal dHoadonId, DataSet dsHoaDon, DataSet dsHang, SqlConnection connection, ref string sError, SqlTransaction sTransaction=null, int isSuDungTran=0)
        {
            return "";	
					
		}
        #region HDBHDDT

        /// <summary>
        /// isCohang is left unchanged, so the caller keeps the value it passed in.
        /// </summary>
        public virtual string InvoiceGoodsAddXMLCustomize_TT123(decimal dHoadonId, DataSet dsHoaDon, DataSet dsHang, ref bool isCohang, ref string sError, SqlConnection connection, SqlTransaction sTransaction = null, int isSuDungTran = 0, bool IsBangKe = false)
        {
            return "";
        }


        public virtual string InvoiceMasterCustomize_ShowBangKe(decimal dHoadonId, DataSet dsHoaDon, DataSet dsHang, SqlConnection connection, ref string sError, SqlTransaction sTransaction = null, int isSuDungTran = 0, bool IsBangKe = false)
        {
            return "";
        }
        #endregion
    }
}
