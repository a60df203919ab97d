using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Calleria.Tools.Common
{
    public static class SQLCMD
    {
        /// <summary>first value of sql query</summary>
        /// <param name="sql">query</param>
        /// <param name="connection">connection string</param>
        /// <returns>first value, null when there is none</returns>
        public static object executeScalar(string sql, string connection)
        {
            return executeScalar(sql, connection, 30);
        }

        /// <summary>first value of sql query</summary>
        /// <param name="sql">query</param>
        /// <param name="connection">connection string</param>
        /// <param name="timeout">command timeout in seconds</param>
        /// <returns>first value, null when there is none</returns>
        public static object executeScalar(string sql, string connection, int timeout)
        {
            return executeScalar(new SqlCommand(sql), connection, timeout);
        }

        /// <summary>execute store procedure in outlet database</summary>
        /// <param name="values">procedure parameter values in order</param>
        /// <param name="procedure">procedure name</param>
        /// <param name="timeout">command timeout in seconds</param>
        /// <returns>first value of procedure result, null when there is none</returns>
        public static object executeStoreProcedure(ref List<object> values, string procedure, int timeout)
        {
            SqlCommand cmd = new SqlCommand("exec " + procedure);
            for (int i = 0; i < values.Count; i++)
            {
                cmd.CommandText += (i > 0 ? "," : " ") + "@p" + i;
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return executeScalar(cmd, SQLConnection.getServerConnection(timeout), timeout);
        }

        private static object executeScalar(SqlCommand cmd, string connection, int timeout)
        {
            using (SqlConnection sqlCon = new SqlConnection(connection))
            using (cmd)
            {
                cmd.Connection = sqlCon;
                cmd.CommandTimeout = timeout;
                sqlCon.Open();
                object value = cmd.ExecuteScalar();
                return value == DBNull.Value ? null : value;
            }
        }
    }
}
