using System;
using System.Data;
using System.Data.SqlClient;

namespace Ict.HDDT.DA
{
    /// <summary>
    /// Runs a command on SQL Server, over a connection or inside a transaction. The connection
    /// overloads open a closed connection and close it again afterwards, so the connection is left
    /// as it was found. A batch of several SELECTs fills one table of the DataSet each (Table,
    /// Table1, ...).
    /// </summary>
    public static class SqlHelper
    {
        public static DataSet ExecuteDataset(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            bool isMoKetNoi = OpenIfClosed(connection);
            try
            {
                return Fill(CreateCommand(connection, null, commandType, commandText, commandParameters));
            }
            finally
            {
                if (isMoKetNoi)
                    connection.Close();
            }
        }

        public static DataSet ExecuteDataset(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Fill(CreateCommand(transaction.Connection, transaction, commandType, commandText, commandParameters));
        }

        public static object ExecuteScalar(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            bool isMoKetNoi = OpenIfClosed(connection);
            try
            {
                return Scalar(CreateCommand(connection, null, commandType, commandText, commandParameters));
            }
            finally
            {
                if (isMoKetNoi)
                    connection.Close();
            }
        }

        public static object ExecuteScalar(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Scalar(CreateCommand(transaction.Connection, transaction, commandType, commandText, commandParameters));
        }

        private static bool OpenIfClosed(SqlConnection connection)
        {
            if (connection.State == ConnectionState.Open)
                return false;
            connection.Open();
            return true;
        }

        private static SqlCommand CreateCommand(SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand(commandText, connection);
            cmd.CommandType = commandType;
            if (transaction != null)
                cmd.Transaction = transaction;
            if (commandParameters != null)
            {
                foreach (SqlParameter p in commandParameters)
                {
                    if (p == null)
                        continue;
                    // An input parameter holding null is sent as SQL NULL.
                    if (p.Value == null && (p.Direction == ParameterDirection.Input || p.Direction == ParameterDirection.InputOutput))
                        p.Value = DBNull.Value;
                    cmd.Parameters.Add(p);
                }
            }
            return cmd;
        }

        private static DataSet Fill(SqlCommand cmd)
        {
            using (cmd)
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                DataSet ds = new DataSet();
                da.Fill(ds);
                // The parameters are detached so the caller may pass them to another command.
                cmd.Parameters.Clear();
                return ds;
            }
        }

        private static object Scalar(SqlCommand cmd)
        {
            using (cmd)
            {
                object value = cmd.ExecuteScalar();
                cmd.Parameters.Clear();
                return value;
            }
        }
    }
}
