using System;
using System.IO;

namespace Calleria.Tools.Common
{
    public class Log
    {
        private static readonly object logLock = new object();

        /// <summary>write failure to HQ outlet datasync log</summary>
        /// <param name="name">log name</param>
        /// <param name="message">message</param>
        /// <param name="ex">exception</param>
        public void WriteHQOutletDataSyncLog(string name, string message, Exception ex)
        {
            write("HQOutletDataSyncLog", name, message + Environment.NewLine + ex.ToString(), false);
        }

        /// <summary>write step to HQ outlet datasync information log</summary>
        /// <param name="name">log name</param>
        /// <param name="message">message</param>
        /// <param name="endOfStep">blank line after the entry</param>
        public void WriteHQOutletDataSyncInformationLog(string name, string message, bool endOfStep = false)
        {
            write("HQOutletDataSyncInformationLog", name, message, endOfStep);
        }

        /// <summary>write step to datasync information log</summary>
        /// <param name="name">log name</param>
        /// <param name="message">message</param>
        /// <param name="endOfStep">blank line after the entry</param>
        public void WriteDataSyncInformationLog(string name, string message, bool endOfStep = false)
        {
            write("DataSyncInformationLog", name, message, endOfStep);
        }

        private void write(string logFile, string name, string message, bool endOfStep)
        {
            string folder = Path.Combine(Path.GetDirectoryName(typeof(Log).Assembly.Location), "Log");
            lock (logLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, logFile + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + name + " : " + message + Environment.NewLine + (endOfStep ? Environment.NewLine : ""));
            }
        }
    }
}
