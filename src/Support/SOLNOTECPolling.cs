using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls onTimedout every Start(seconds) seconds on its own background thread, the first call
    /// one period after Start, until disposed. A call that throws is reported through onException
    /// and doubles the next wait, up to backoffMaximum seconds (0: no backoff).
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        /// <summary>
        /// One value per thread, handed from the thread that starts a worker to the worker.
        /// </summary>
        [ThreadStatic]
        public static object ambient;

        public Action onTimedout;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public bool lowPriority = true;
        public int backoffMaximum;

        readonly ManualResetEvent stopped = new ManualResetEvent(false);

        public void Start(int seconds)
        {
            var captured = ambient;
            var thread = new Thread(() => run(seconds, captured))
            {
                IsBackground = true,
                Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal
            };
            thread.Start();
        }

        void run(int seconds, object captured)
        {
            ambient = captured;
            var wait = seconds;
            while (!stopped.WaitOne(TimeSpan.FromSeconds(wait)))
            {
                try
                {
                    onTimedout?.Invoke();
                    wait = seconds;
                }
                catch (Exception ex)
                {
                    onException?.Invoke("SOLNOTECPolling: onTimedout", ex);
                    if (backoffMaximum > 0)
                    {
                        wait = Math.Min(wait * 2, backoffMaximum);
                        onConsole?.Invoke($"SOLNOTECPolling: next call in {wait} s");
                    }
                }
            }
        }

        public void Dispose()
        {
            stopped.Set();
        }
    }
}
