using System;
using System.Threading;

namespace MeldeZa
{
    #region 上传限速
    internal static class UploadThrottle
    {
        public static long BytesPerSecond = 0;              // 0 = 不限速
        private static long _allowance = 0;                   // 还剩额度
        private static DateTime _last = DateTime.Now;
        private static readonly object _gate = new object();
        public static void Consume(int bytes)
        {
            // A rate of zero or less turns throttling off.
            long r = BytesPerSecond; if (r <= 0) return;
            long sleep = 0;
            lock (_gate)
            {
                DateTime now = DateTime.Now;
                double dt = (now - _last).TotalSeconds; _last = now;
                // Allowance grows by elapsed time times the rate, capped at one second of rate but
                // never below 64 KB, so idle time cannot build a large burst.
                _allowance += (long)(dt * r);
                long bucket = Math.Max(64 * 1024, r);
                if (_allowance > bucket) _allowance = bucket;
                _allowance -= bytes;
                // A deficit becomes a wait: 32768 bytes short at 65536 B/s gives 500 ms. The wait
                // is capped at one second; the deficit stays and the time slept pays it off at the
                // next call, so that time is not counted twice.
                if (_allowance < 0) sleep = (long)((-_allowance) * 1000.0 / r);
            }
            if (sleep > 0) Thread.Sleep((int)Math.Min(sleep, 1000));
        }
    }
    #endregion
}
