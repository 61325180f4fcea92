using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace GARVOZA.DBUtility
{
    /// <summary>
    /// SQL Server access over the appSettings ConnectionString. Errors go up to the callers.
    /// </summary>
    public static class DbHelperSQL
    {
        public static string connectionString = ConfigurationManager.AppSettings["ConnectionString"];

        public static DataSet Query(string SQLString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                DataSet ds = new DataSet();
                new SqlDataAdapter(SQLString, connection).Fill(ds);
                return ds;
            }
        }

        /// <summary>
        /// Runs the statement with its parameters and returns the rows affected.
        /// </summary>
        public static int ExecuteSql(string SQLString, params SqlParameter[] cmdParms)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand(SQLString, connection))
            {
                cmd.Parameters.AddRange(cmdParms);
                connection.Open();
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
