/*
 * Runs the whole service through ServiceBase's protected OnStart and OnStop, called by reflection.
 * Between them the test polls the log until Get has run twice or 30 seconds have passed. It then
 * checks the items table and that Post produced 2.json.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Calleria.HQOutletDataSyncService.Tests
{
    public class VSTHQOutletDataSyncServiceTests
    {
        private static void call(ServiceBase service, string method, params object[] args)
        {
            // OnStart and OnStop are protected on ServiceBase, so they are found as non-public
            // instance methods.
            typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        [Fact]
        public void OnStart_RunsGetAndPostAtTheSettingsInterval()
        {
            using (StandIns standIns = new StandIns())
            {
                VSTHQOutletDataSyncService service = new VSTHQOutletDataSyncService();
                // OnStart takes a string array, so an empty one is passed as its only argument.
                call(service, "OnStart", new object[] { new string[0] });
                DateTime until = DateTime.Now.AddSeconds(30);
                // Polls every 200 ms and stops once the pattern has been logged twice or 30
                // seconds have passed.
                while (DateTime.Now < until && Regex.Matches(StandIns.LogText(), "OutletDataSyncGet/1/103/").Count < 2)
                    Thread.Sleep(200);
                call(service, "OnStop");

                // After OnStop the count must be exactly 2.
                Assert.Equal(2, Regex.Matches(StandIns.LogText(), "OutletDataSyncGet/1/103/").Count);
                Assert.Equal(3, HQOutletDataSyncGetTests.query("select * from items").Rows.Count);
                Assert.True(File.Exists(Path.Combine(standIns.HQFolder, "2.json")));
            }
        }
    }
}
