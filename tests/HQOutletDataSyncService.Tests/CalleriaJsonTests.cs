/*
 * Checks how CalleriaJson.JsonToDataTable turns JSON sales into tables: one table per nested
 * array, each child row given the header key named by the second argument, and a table named
 * "Header" placed last. It also covers a single object instead of an array, and a child that
 * already holds the key.
 */
using System;
using System.Data;
using System.Linq;
using Calleria.Tools.Common;
using Xunit;

namespace Calleria.HQOutletDataSyncService.Tests
{
    public class CalleriaJsonTests
    {
        [Fact]
        public void JsonToDataTable_GivesChildRowsWithTheirHeaderKeyAndHeaderTableLast()
        {
            // Two sales whose "lines" items carry no sale_id: sale 7 has two lines and sale 8 has
            // one.
            string json = "[{\"sale_id\":7,\"sale_total\":25.5,\"lines\":[{\"item_id\":1,\"qty\":2},{\"item_id\":3,\"qty\":1}]},"
                        + " {\"sale_id\":8,\"sale_total\":4.0,\"lines\":[{\"item_id\":2,\"qty\":4}]}]";

            var tables = new CalleriaJson().JsonToDataTable(json, "sale_id");

            Assert.Equal(new[] { "lines", "Header" }, tables.Select(t => t.jsonArrayName));
            // Child rows keep input order across both sales, and each takes its parent's sale_id:
            // items 1 and 3 get 7, item 2 gets 8.
            Assert.Equal(new[] { "1:7", "3:7", "2:8" }, tables[0].jsonData.Rows.Cast<DataRow>().Select(r => r["item_id"] + ":" + r["sale_id"]));
            Assert.Equal(new[] { "7", "8" }, tables[1].jsonData.Rows.Cast<DataRow>().Select(r => r["sale_id"].ToString()));
        }

        [Fact]
        public void JsonToDataTable_TakesASingleObjectAndThrowsForAChildItCannotConvert()
        {
            // A bare object is read as one header row, and the only table returned is "Header".
            var tables = new CalleriaJson().JsonToDataTable("{\"sale_id\":7,\"sale_total\":25.5}", "sale_id");

            Assert.Equal("Header 7 25.5", string.Join(" ", tables.Single().jsonArrayName, tables.Single().jsonData.Rows[0]["sale_id"], tables.Single().jsonData.Rows[0]["sale_total"]));
            // Here the child already has a sale_id field, and the call must throw rather than
            // return tables.
            Assert.ThrowsAny<Exception>(() => new CalleriaJson().JsonToDataTable("[{\"sale_id\":7,\"lines\":[{\"sale_id\":7,\"item_id\":1}]}]", "sale_id"));
        }
    }
}
