// Dao: the database access that Mail.cs calls (Get_Connect, Get_Table, Exec_SQL), over System.Data.SqlClient.
using System;
using System.Data;
using System.Data.SqlClient;

namespace HCommon
{
    public static class Dao
    {
        /// <summary>
        /// Set only by a Get_Connect whose test connection opened. Get_Table and Exec_SQL open new
        /// connections with it, so Get_Connect must succeed first.
        /// </summary>
        private static string strConnection = "";

        /// <summary>
        /// On failure, loi gets the exception message and false is returned, and the string kept
        /// from an earlier success stays in use.
        /// </summary>
        public static bool Get_Connect(string sConnection, ref string loi)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(sConnection))
                {
                    conn.Open();
                }
                strConnection = sConnection;
                loi = "";
                return true;
            }
            catch (Exception ex)
            {
                loi = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Fill opens and closes the connection itself. The sql runs as given, so text values in it
        /// must already be escaped, e.g. with Common.xoaNhay.
        /// </summary>
        public static DataTable Get_Table(string sql)
        {
            DataTable tbl = new DataTable();
            using (SqlConnection conn = new SqlConnection(strConnection))
            using (SqlDataAdapter da = new SqlDataAdapter(sql, conn))
            {
                da.Fill(tbl);
            }
            return tbl;
        }

        public static void Exec_SQL(string sql)
        {
            using (SqlConnection conn = new SqlConnection(strConnection))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
