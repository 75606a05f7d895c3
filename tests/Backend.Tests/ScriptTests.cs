/*
 * Builds pagination and filter SQL through a DataSQL configured with server SRVSQL_OFF and checks
 * the generated text. It then checks that DataHelper.Execute against that server returns no
 * responses and one error instead of throwing.
 */
using System.Collections.Generic;
using data.sql.v1.Core;
using data.sql.v1.DB;
using Xunit;

namespace Backend.Tests
{
    public class ScriptTests
    {
        private static DataSQL Offline()
        {
            return new DataSQL(new DataConfig.Server("SRVSQL_OFF"));
        }

        [Fact]
        public void PaginationOrdersEachColumnAndComputesTheRowRange()
        {
            // Each sort column is bracketed, with ] doubled to ]], and each order is trimmed and
            // lower-cased. Page 2 of size 10 spans rows 2*10+1 = 21 to 30.
            string script = Offline().GetPaginationScript("select * from T", "A,B]x", "desc, ASC", "10", "2");

            Assert.Contains("ORDER BY [A] desc,[B]]x] asc", script);
            Assert.Contains("select * from T", script);
            Assert.EndsWith("_rowNum BETWEEN 21 AND 30", script);
        }

        [Fact]
        public void PaginationTakesPageMinusOneAsTheFirstPage()
        {
            // Page -1 is treated as page 0, giving rows 1 to 5 for size 5.
            Assert.EndsWith("BETWEEN 1 AND 5", Offline().GetPaginationScript("select 1", "A", "asc", "5", "-1"));
        }

        [Fact]
        public void FilteringJoinsFiltersAndEscapesQuotes()
        {
            DataSQL data = Offline();
            var filters = new List<DBRequest.ItemDBFilter>
            {
                new DBRequest.ItemDBFilter { name = "NOMBRE", value = "O'Brien" },
                new DBRequest.ItemDBFilter { name = "CIUDAD", value = "Lima" }
            };

            string script = data.GetFilteringScript("select * from T", filters);

            // Each filter becomes [name] like '%value%', joined by AND, with the quote in O'Brien
            // doubled. An empty or absent list leaves the script unchanged.
            Assert.EndsWith(" WHERE [NOMBRE] like '%O''Brien%' AND [CIUDAD] like '%Lima%'", script);
            Assert.Equal("select * from T", data.GetFilteringScript("select * from T", new List<DBRequest.ItemDBFilter>()));
            Assert.Equal("select * from T", data.GetFilteringScript("select * from T"));
        }

        [Fact]
        public void ExecuteHandsBackTheConnectionErrorWithoutThrowing()
        {
            DataHelper helper = new DataHelper();
            helper.dBRequests.Add(new DBRequest { type = 8 });

            List<DBResponse> responses = helper.Execute(new DataConfig.Server("SRVSQL_OFF"));

            Assert.Empty(responses);
            Assert.Single(helper.Errors);
            Assert.Contains("server", helper.Errors[0]);
        }
    }
}
