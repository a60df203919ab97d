using System.Data;
using System.Data.SqlClient;

namespace Calleria.Tools.Common
{
    public static class SQLDT
    {
        /// <summary>fill datatable from sql query</summary>
        /// <param name="sql">query</param>
        /// <param name="connection">connection string</param>
        /// <returns>datatable</returns>
        public static DataTable dataTable(string sql, string connection)
        {
            return dataTable(sql, connection, 30);
        }

        /// <summary>fill datatable from sql query</summary>
        /// <param name="sql">query</param>
        /// <param name="connection">connection string</param>
        /// <param name="timeout">command timeout in seconds</param>
        /// <returns>datatable</returns>
        public static DataTable dataTable(string sql, string connection, int timeout)
        {
            DataTable dt = new DataTable();
            using (SqlConnection sqlCon = new SqlConnection(connection))
            using (SqlDataAdapter da = new SqlDataAdapter(sql, sqlCon))
            {
                da.SelectCommand.CommandTimeout = timeout;
                da.Fill(dt);
            }
            return dt;
        }
    }
}
