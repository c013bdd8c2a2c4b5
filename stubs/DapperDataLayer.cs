// Stand-in for the maker's SST.Dapper package, which no registry serves: DapperDataLayer with only the
// two members that UpdateSystemRepository calls, handing on to the real Dapper over System.Data.SqlClient.
using System.Collections.Generic;
using System.Data.SqlClient;
using Dapper;

namespace SST.Dapper
{
    public static class DapperDataLayer
    {
        public static IEnumerable<T> Query<T>(string connectionString, string sql, object param)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
                return connection.Query<T>(sql, param);
        }

        public static int Execute(string connectionString, string sql)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
                return connection.Execute(sql);
        }
    }
}
