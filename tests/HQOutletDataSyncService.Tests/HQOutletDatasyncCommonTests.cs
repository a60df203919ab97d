/*
 * Tests HQOutletDatasyncCommon.SplitUpdateInsertDataTable on in-memory tables, without any
 * database. It compares the JSON table to the database table by key and checks the generated
 * statements and their parameter lists.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace Calleria.HQOutletDataSyncService.Tests
{
    public class HQOutletDatasyncCommonTests
    {
        /// <summary>
        /// The table name "items" becomes the target name in the generated SQL.
        /// </summary>
        private static DataTable items(params object[][] rows)
        {
            DataTable table = new DataTable("items");
            table.Columns.Add("item_id", typeof(int));
            table.Columns.Add("item_name", typeof(string));
            table.Columns.Add("item_price", typeof(decimal));
            foreach (object[] row in rows)
                table.Rows.Add(row);
            return table;
        }

        /// <summary>
        /// Takes pairs of a statement letter ("U" or "I") and a comma-separated field list, giving
        /// one row per pair.
        /// </summary>
        private static DataTable excludeColumns(params string[] statementAndFields)
        {
            DataTable table = new DataTable();
            table.Columns.Add("hodsec_exclude_statement");
            table.Columns.Add("hodsec_field_name");
            for (int i = 0; i < statementAndFields.Length; i += 2)
                table.Rows.Add(statementAndFields[i], statementAndFields[i + 1]);
            return table;
        }

        [Fact]
        public void SplitUpdateInsertDataTable_InsertsNewRowsAndUpdatesOnlyChangedColumns()
        {
            DataTable database = items(new object[] { 1, "Tea", 10m }, new object[] { 2, "Coffee", 12m });
            DataTable json = items(new object[] { 1, "Green Tea", 10m }, new object[] { 2, "Coffee", 12m }, new object[] { 3, "Juice", 15m });
            string[] keys = { "item_id" };
            DataTable exclude = excludeColumns();

            // Row 2 is unchanged, so only the update for row 1 and the insert for row 3 are
            // expected.
            var queries = HQOutletDatasyncCommon.SplitUpdateInsertDataTable(ref json, ref database, ref keys, ref exclude);

            Assert.Equal(2, queries.Count);
            // Only the changed column is set, and key columns get a "@where_" parameter so they
            // never clash with a set parameter.
            Assert.Equal("update items set item_name= @item_name where item_id= @where_item_id", queries[0].Item1);
            Assert.Equal(new[] { "@item_name=Green Tea", "@where_item_id=1" }, queries[0].Item2.Select(v => v.Item1 + "=" + v.Item2));
            // An insert lists every column in table order.
            Assert.Equal("insert into items (item_id,item_name,item_price) values(@item_id,@item_name,@item_price)", queries[1].Item1);
            Assert.Equal(new[] { "@item_id=3", "@item_name=Juice", "@item_price=15" }, queries[1].Item2.Select(v => v.Item1 + "=" + v.Item2));
        }

        [Fact]
        public void SplitUpdateInsertDataTable_LeavesExcludedColumnsOutOfUpdateAndInsert()
        {
            DataTable database = items(new object[] { 1, "Tea", 10m });
            DataTable json = items(new object[] { 1, "Green Tea", 11m }, new object[] { 3, "Juice", 15m });
            string[] keys = { "item_id" };
            // The leading spaces and the names that are not columns (item_price_hq, item_identity)
            // must not break the exclusion.
            DataTable exclude = excludeColumns("U", " item_name, item_price_hq", "I", " item_price, item_identity");

            var queries = HQOutletDatasyncCommon.SplitUpdateInsertDataTable(ref json, ref database, ref keys, ref exclude);

            // "U" drops item_name from the update, so only the changed price is set; "I" drops
            // item_price from the insert.
            Assert.Equal(new[] { "update items set item_price= @item_price where item_id= @where_item_id", "insert into items (item_id,item_name) values(@item_id,@item_name)" }, queries.Select(q => q.Item1));
        }
    }
}
