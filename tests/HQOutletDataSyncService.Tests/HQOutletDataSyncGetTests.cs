/*
 * Runs HQOutletDataSyncGet and HQOutletDataSyncProcess against the database and HQ server that
 * StandIns starts fresh for each test. Each test then checks the outlet items table, the header's
 * stored timestamp or the log. Failures are tested two ways: the Process constructor throws, while
 * Start writes the failure to the log. query is also used by the other test classes.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using Calleria.Tools.Common;
using Xunit;

namespace Calleria.HQOutletDataSyncService.Tests
{
    public class HQOutletDataSyncGetTests
    {
        /// <summary>
        /// Uses the outlet connection from config with a 30 second connect timeout and the default
        /// 30 second command timeout.
        /// </summary>
        public static DataTable query(string sql)
        {
            return SQLDT.dataTable(sql, SQLConnection.getServerConnection(30));
        }

        public static BaseSetting getSetting(int hodh_id)
        {
            // Sets a batch size of 2 and the Get method, and hodh_id selects the header row that
            // the process works on.
            return new BaseSetting { hods_base_url = "http://127.0.0.1:8085", hods_datasync_max_records_count = 2, hodh_uri_method = "Get", hodh_id = hodh_id };
        }

        [Fact]
        public void Start_SavesHQRowsInBatchesLeavingExcludedColumns()
        {
            using (new StandIns())
            {
                // executeScalar is used only to run the update; its result is ignored.
                SQLCMD.executeScalar("update hq_outlet_datasync_setting set hods_interval_hour=1, hods_interval_minute=1", SQLConnection.getServerConnection(30));
                Thread thread = null;
                double interval = 0;
                // Start fills thread and interval through ref, and the join makes the assertions
                // wait for the finished run.
                new HQOutletDataSyncGet().Start(ref thread, ref interval);
                thread.Join();

                // 3662000 ms is 3600000 for one hour plus 60000 for one minute, which leaves 2000
                // ms for the seconds part of the setting.
                Assert.Equal(3662000, interval);
                // Item 1 takes HQ's price but keeps its outlet note, item 2 is left as it was, and
                // item 3 is inserted with HQ's note.
                Assert.Equal(new[] { "1 Green Tea 11.00 True 2026-12-10 08:00 outlet note", "2 Coffee 12.50 True 2026-12-01 09:00 outlet note", "3 Juice 15.00 False 2026-12-10 08:00 hq note" },
                    query("select * from items order by item_id").Rows.Cast<DataRow>().Select(r => string.Join(" ", r["item_id"], r["item_name"], r["item_price"], r["item_active"], ((DateTime)r["item_updated"]).ToString("yyyy-MM-dd HH:mm"), r["item_note"])));
                // The header keeps 103 as the last timestamp value received.
                Assert.Equal(103L, query("select hodh_last_recived_timestamp_value from hq_outlet_datasync_header where hodh_id=1").Rows[0][0]);
                Assert.Contains("Batch Count 2 saved.", StandIns.LogText());
            }
        }

        [Fact]
        public void Process_CountOnly_GivesRowsWaitingInHQAndSavesNothing()
        {
            using (new StandIns())
            {
                BaseSetting bs = getSetting(0);
                long count;
                // Passing true for count only fills count with 2 rows and leaves items with its 2
                // rows.
                new HQOutletDataSyncProcess(ref bs, true, out count);

                Assert.Equal(2, count);
                Assert.Equal(2, query("select * from items").Rows.Count);
            }
        }

        [Theory]
        [InlineData("update hq_outlet_datasync_header set hodh_hq_server_data_sync_process_id=9", "Data sync process 9 not found in HQ server.")]
        [InlineData("create table item_list (item_id int); update hq_outlet_datasync_header set hodh_table_name='item_list'", "Primary key is mandatory for data sync.")]
        public void Process_OneTable_ThrowsFailure(string sql, string failure)
        {
            using (new StandIns())
            {
                // Each case breaks the data first: one points the header at process 9, the other
                // points it at a table that has no primary key.
                SQLCMD.executeScalar(sql, SQLConnection.getServerConnection(30));
                BaseSetting bs = getSetting(1);
                long count;

                // Called directly, the process constructor throws instead of logging the failure.
                Exception ex = Assert.ThrowsAny<Exception>(() => new HQOutletDataSyncProcess(ref bs, false, out count));
                Assert.Contains(failure, ex.Message);
            }
        }

        [Theory]
        [InlineData("update company_master set cmp_outlet_registered_id=0", "Get", "Company not register to HQ Server.")]
        [InlineData("update options set optid=1", "Get", "HQ CRM Id mismatched.")]
        [InlineData("create table item_list (item_id int); update hq_outlet_datasync_header set hodh_table_name='item_list'", "Get", "Primary key is mandatory for data sync. Please add primary key for the table item_list.")]
        [InlineData("create table item_list (item_id int primary key); update hq_outlet_datasync_header set hodh_table_name='item_list'", "Post", "Timestamp field is mandatory. Field not found in item_list")]
        [InlineData("delete from hq_outlet_datasync_setting", "Get", "refused by the licence server in CRM server.")]
        public void Start_LogsFailure(string sql, string method, string failure)
        {
            using (new StandIns())
            {
                SQLCMD.executeScalar(sql, SQLConnection.getServerConnection(30));
                Thread thread = null;
                double interval = 0;
                // The missing timestamp case runs through Post and every other case runs through
                // Get.
                if (method == "Get")
                    new HQOutletDataSyncGet().Start(ref thread, ref interval);
                else
                    new HQOutletDataSyncPost().Start(ref thread, ref interval);
                // thread starts as null and is joined only if Start assigned it.
                if (thread != null)
                    thread.Join();

                // The last case matches the message that LicenseVerification.getObjLinceseData
                // returns, followed by " in CRM server.".
                Assert.Contains(failure, StandIns.LogText());
            }
        }
    }
}
