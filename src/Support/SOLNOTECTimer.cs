using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls callback after seconds, then again every seconds while repeat, never after Dispose.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        readonly SOLNOTECPolling polling = new SOLNOTECPolling();

        public SOLNOTECTimer(Action callback, int seconds, bool repeat, bool lowPriority)
        {
            polling.lowPriority = lowPriority;
            polling.onTimedout = () =>
            {
                if (!repeat) polling.Dispose();
                callback();
            };
            polling.Start(seconds);
        }

        public void Dispose()
        {
            polling.Dispose();
        }
    }
}
