using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Messages logged while started reach displayMessage in order, on the queue's worker thread;
    /// while not started they are dropped.
    /// </summary>
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        readonly object key = new object();
        PCQueue<string> queue;

        public void Start()
        {
            lock (key)
            {
                if (queue != null) return;
                queue = new PCQueue<string>("Logger");
                queue.onDequeued = message => displayMessage?.Invoke(message);
            }
        }

        public void Stop()
        {
            lock (key)
            {
                queue?.Dispose();
                queue = null;
            }
        }

        public void Log(string message)
        {
            queue?.Enqueue(message);
        }
    }
}
