/*
 * Checks that HQOutletDatasyncSettingProcess stores the setting row HQ returns for a customer, and
 * stores nothing when HQ fails. It then checks that a Get run works from the stored row alone.
 */
using System.Data;
using System.Threading;
using Calleria.Tools.Common;
using Xunit;

namespace Calleria.HQOutletDataSyncService.Tests
{
    public class HQOutletDatasyncSettingProcessTests
    {
        [Fact]
        public void SettingProcess_StoresHQSettingRowAndNothingOnHQException()
        {
            using (new StandIns())
            {
                SQLCMD.executeScalar("delete from hq_outlet_datasync_setting", SQLConnection.getServerConnection(30));

                // For customer "42" the test expects HQ to fail, and no row to be written.
                new HQOutletDatasyncSettingProcess("http://127.0.0.1:8085", "42", "0", "1.50", "1");
                Assert.Equal(0, HQOutletDataSyncGetTests.query("select * from hq_outlet_datasync_setting").Rows.Count);

                new HQOutletDatasyncSettingProcess("http://127.0.0.1:8085", "5001", "0", "1.50", "1");
                DataRow setting = HQOutletDataSyncGetTests.query("select * from hq_outlet_datasync_setting").Rows[0];
                // The stored row takes HQ's values: customer 5001, an interval of 2 seconds, a
                // batch size of 2, and active.
                Assert.Equal("5001 http://127.0.0.1:8085 2 2 True", string.Join(" ", setting["hods_crm_customer_id"], setting["hods_base_url"], setting["hods_interval_seconds"], setting["hods_datasync_max_records_count"], setting["hods_active"]));

                Thread thread = null;
                double interval = 0;
                // This Get run relies only on the stored setting and must bring items to 3 rows.
                new HQOutletDataSyncGet().Start(ref thread, ref interval);
                thread.Join();
                Assert.Equal(3, HQOutletDataSyncGetTests.query("select * from items").Rows.Count);
            }
        }
    }
}
