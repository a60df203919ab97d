/*
 * Starts two python3 scripts, stubs/sqlserver.py on port 14330 and stubs/hqserver.py on port 8085.
 * They run on a database and an HQ folder that are new for each instance. Disposing the instance
 * kills both. The fixed ports and the shared Log folder are why the assembly attribute turns off
 * parallel test runs.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calleria.HQOutletDataSyncService.Tests
{
    /// <summary>starts the SQL Server stand-in on a new outlet database from tests/data/outlet.sql and the HQ
    /// stand-in on a copy of tests/data/hq, at the addresses of App.config and the test setting row</summary>
    public class StandIns : IDisposable
    {
        /// <summary>
        /// Log writes to a Log folder beside its assembly, and the tests read that folder here.
        /// </summary>
        public static readonly string LogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
        public readonly string HQFolder;
        private readonly Process sqlServer;
        private readonly Process hqServer;

        public StandIns()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder to the repository root, the first folder that holds
            // "stubs". TrimEnd is needed because GetDirectoryName of a path ending in '/' only
            // strips the slash.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            // A new GUID folder per instance keeps each test's database and HQ files apart.
            string work = Path.Combine(Path.GetTempPath(), "hqoutlet-test-" + Guid.NewGuid().ToString("N"));
            HQFolder = Path.Combine(work, "hq");
            Directory.CreateDirectory(HQFolder);
            foreach (string file in Directory.GetFiles(Path.Combine(root, "tests", "data", "hq")))
                File.Copy(file, Path.Combine(HQFolder, Path.GetFileName(file)));
            // Deleting old logs makes LogText show only this test's entries.
            if (Directory.Exists(LogFolder))
                Directory.Delete(LogFolder, true);
            // Creates outlet.db from the schema script, then loads tests/data/outlet.sql.
            sqlServer = start(root, "stubs/sqlserver.py 14330 \"" + Path.Combine(work, "outlet.db") + "\" src/HQOutletDatasync/HQOutletDataSyncSchema.sql tests/data/outlet.sql");
            hqServer = start(root, "stubs/hqserver.py 8085 \"" + HQFolder + "\"");
            // Clears pooled connections so none opened to an earlier test's server process is
            // reused.
            SqlConnection.ClearAllPools();
        }

        /// <summary>text of every log file written since the stand-ins started</summary>
        public static string LogText()
        {
            return Directory.Exists(LogFolder) ? string.Concat(Directory.GetFiles(LogFolder).Select(File.ReadAllText)) : "";
        }

        private static Process start(string root, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo("python3", arguments) { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true });
            // The first line of output is taken as the ready signal, and null means the process
            // closed its output first.
            if (process.StandardOutput.ReadLine() == null)
                throw new Exception("Stand-in did not start: python3 " + arguments);
            return process;
        }

        public void Dispose()
        {
            // Both processes are killed and waited on, so the ports are free for the next test.
            foreach (Process process in new[] { sqlServer, hqServer })
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
