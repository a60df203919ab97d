using System.Configuration;
using System.Data.SqlClient;

namespace Calleria.Tools.Common
{
    public static class SQLConnection
    {
        /// <summary>connection string of the outlet database</summary>
        /// <param name="timeout">connect timeout in seconds</param>
        /// <returns>connection string from the exe's config</returns>
        public static string getServerConnection(int timeout)
        {
            return getServerConnection(timeout, "");
        }

        /// <summary>connection string of the outlet database</summary>
        /// <param name="timeout">connect timeout in seconds</param>
        /// <param name="database">database name, empty keeps the configured database</param>
        /// <returns>connection string from the exe's config</returns>
        public static string getServerConnection(int timeout, string database)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["OutletDatabase"].ConnectionString);
            builder.ConnectTimeout = timeout;
            if (database.Trim().Length > 0)
                builder.InitialCatalog = database;
            return builder.ConnectionString;
        }
    }
}
