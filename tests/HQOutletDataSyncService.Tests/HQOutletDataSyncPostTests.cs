/*
 * Runs HQOutletDataSyncPost three times against a fresh StandIns pair and checks what the HQ
 * server received. It also checks the timestamp stored on header 2 and that the final run logs
 * that there is nothing left to send.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Calleria.Tools.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calleria.HQOutletDataSyncService.Tests
{
    public class HQOutletDataSyncPostTests
    {
        [Fact]
        public void Start_SendsNewRowsToHQInTimestampOrderThenLogsNoRecords()
        {
            using (StandIns standIns = new StandIns())
            {
                // A batch size of 1 sends one row per run, and renaming item 1 makes it a changed
                // row.
                SQLCMD.executeScalar("update hq_outlet_datasync_setting set hods_interval_hour=1, hods_datasync_max_records_count=1; update items set item_name='Green Tea' where item_id=1", SQLConnection.getServerConnection(30));
                double interval = 0;
                // Two changed rows go out one per run, so the third run finds none.
                for (int post = 0; post < 3; post++)
                {
                    Thread thread = null;
                    new HQOutletDataSyncPost().Start(ref thread, ref interval);
                    thread.Join();
                }

                // 3602000 ms is one hour plus 2000 ms for the seconds part.
                Assert.Equal(3602000, interval);
                // The test reads 2.json in HQFolder as the array of rows HQ received.
                JArray sent = JArray.Parse(File.ReadAllText(Path.Combine(standIns.HQFolder, "2.json")));
                // Coffee comes before the renamed Green Tea. The decimal cast prints the price 10
                // without trailing zeros.
                Assert.Equal(new[] { "2 Coffee 12.5 True 2026-12-01 09:00 outlet note", "1 Green Tea 10 True 2026-12-01 09:00 outlet note" },
                    sent.Select(r => string.Join(" ", r["item_id"], r["item_name"], (decimal)r["item_price"], r["item_active"], ((DateTime)r["item_updated"]).ToString("yyyy-MM-dd HH:mm"), r["item_note"])));
                // The header must store the highest timestampvalue among the sent rows.
                Assert.Equal(sent.Max(r => (long)r["timestampvalue"]), HQOutletDataSyncGetTests.query("select hodh_last_recived_timestamp_value from hq_outlet_datasync_header where hodh_id=2").Rows[0][0]);
                Assert.Contains("No records in outlet server.", StandIns.LogText());
            }
        }
    }
}
