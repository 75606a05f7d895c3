/*
 * Gives the tests two ways in: Run sends raw SQL through SqlClient on the SRVSQL connection string
 * to set up data, while Execute runs requests through a new DataHelper and returns its batch
 * errors beside the responses. Request and Rows build on Execute, and parallel test runs are
 * switched off for the whole assembly.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using data.sql.v1.Core;
using data.sql.v1.DB;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    //Lo que un llamador hace: peticiones por DataHelper.Execute; y el SQL directo para preparar datos
    public static class Db
    {
        public static void Run(string sql)
        {
            using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["SRVSQL"].ConnectionString))
            {
                connection.Open();
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        public static List<DBResponse> Execute(out List<string> errors, params DBRequest[] requests)
        {
            DataHelper helper = new DataHelper();
            helper.dBRequests.AddRange(requests);
            List<DBResponse> responses = helper.Execute(new DataConfig.Server(""));
            errors = helper.Errors;
            return responses;
        }

        public static DBRequest Request(int type, string table = "", string condition = "", params object[] items)
        {
            DBRequest request = new DBRequest { type = type, table = table, condition = condition };
            // Items are read as name, value pairs, so ("table", "X", "condition", "1=1") adds two
            // items; an odd count throws on the last name.
            for (int i = 0; i < items.Length; i += 2)
            {
                request.add_item((string)items[i], items[i + 1]);
            }
            return request;
        }

        public static List<Dictionary<string, object>> Rows(string table, string condition = "1=1")
        {
            return Execute(out _, Request(8, "", "", "table", table, "condition", condition))[0].result.rows;
        }
    }
}
