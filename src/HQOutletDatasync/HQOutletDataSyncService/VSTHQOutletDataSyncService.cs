/*
 * Windows service that runs two independent polling loops, one calling HQOutletDataSyncGet.Start
 * and one calling HQOutletDataSyncPost.Start. Each loop's one-shot timer fires, runs a pass, then
 * rearms itself through nextTick with the interval the pass reports. The running flag is guarded
 * by a lock shared with OnStart and OnStop, so a pass finishing after stop does not rearm its
 * timer.
 */
using System.ServiceProcess;
using System.Threading;
using System.Timers;

namespace Calleria.HQOutletDataSyncService
{
    public class VSTHQOutletDataSyncService : ServiceBase
    {
        private const double FIRST_INTERVAL = 1000;
        /// <summary>
        /// AutoReset false makes each timer fire once; the next tick is scheduled only after the
        /// handler's call returns.
        /// </summary>
        private System.Timers.Timer timerGet = new System.Timers.Timer(FIRST_INTERVAL) { AutoReset = false };
        private System.Timers.Timer timerPost = new System.Timers.Timer(FIRST_INTERVAL) { AutoReset = false };
        private Thread hqthreadGet = null;
        private Thread hqthreadPost = null;
        /// <summary>
        /// Fallback delay in milliseconds, replaced by any positive interval a pass reports.
        /// </summary>
        private double intervalGet = 60000;
        private double intervalPost = 60000;
        private bool running = false;

        public VSTHQOutletDataSyncService()
        {
            ServiceName = "VSTHQOutletDataSyncService";
            timerGet.Elapsed += timerGet_Elapsed;
            timerPost.Elapsed += timerPost_Elapsed;
        }

        protected override void OnStart(string[] args)
        {
            lock (this)
            {
                running = true;
                // A restart after a stop begins with a one-second tick rather than the last
                // reported interval.
                timerGet.Interval = FIRST_INTERVAL;
                timerPost.Interval = FIRST_INTERVAL;
                timerGet.Start();
                timerPost.Start();
            }
        }

        protected override void OnStop()
        {
            lock (this)
            {
                running = false;
                timerGet.Stop();
                timerPost.Stop();
            }
        }

        private void timerGet_Elapsed(object sender, ElapsedEventArgs e)
        {
            double interval = 0;
            new HQOutletDataSyncGet().Start(ref hqthreadGet, ref interval);
            nextTick(timerGet, ref intervalGet, interval);
        }

        private void timerPost_Elapsed(object sender, ElapsedEventArgs e)
        {
            double interval = 0;
            new HQOutletDataSyncPost().Start(ref hqthreadPost, ref interval);
            nextTick(timerPost, ref intervalPost, interval);
        }

        /// <summary>start timer again after the interval from settings, the last one when settings give none</summary>
        private void nextTick(System.Timers.Timer timer, ref double lastInterval, double interval)
        {
            // Zero or negative keeps the previous delay; a pass reporting 30000 sets 30 s, and a
            // later one reporting 0 reuses 30 s.
            if (interval > 0)
                lastInterval = interval;
            lock (this)
            {
                // Checked under the lock so a tick ending after OnStop cannot restart a stopped
                // timer.
                if (running)
                {
                    timer.Interval = lastInterval;
                    timer.Start();
                }
            }
        }
    }
}
