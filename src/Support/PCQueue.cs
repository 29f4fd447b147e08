/*
 * Bounded producer-consumer queue: callers add items with Enqueue or TryEnqueue, and a background
 * thread started by the constructor takes them in order and hands each one to onDequeued. That
 * thread is already running when construction returns, so onDequeued should be assigned before the
 * first item is queued, or items taken in the meantime reach no handler. Stop closes the queue to
 * new items while the pump still drains what is left, and Dispose stops the queue and then
 * releases the collection.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class PCQueue<T> : IDisposable
    {
        /// <summary>
        /// Field initializers run on the constructing thread, so this captures that thread's
        /// ambient value, and Pump assigns it on the worker.
        /// </summary>
        private readonly object _ambient = SOLNOTECPolling.ambient;

        public PCQueue(string name, ThreadPriority priority = ThreadPriority.Normal, int max = 100)
        {
            Name = name;
            // max must be at least 1. Once it is reached, Enqueue waits for room and TryEnqueue
            // returns false; with max 100, the 101st item waits.
            _queue  = new BlockingCollection<T>(max);
            _worker = new Thread(Pump) { IsBackground = true, Priority = priority };
            _worker.Start();
        }

        public Action<T>   onDequeued;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private string Name { get; }

        private BlockingCollection<T> _queue;

        private Thread _worker;

        public void Stop(bool join = true)
        {
            try
            {
                if (_queue.IsAddingCompleted)
                    return;

                _queue.CompleteAdding();

                // Skips the join when called from the pump itself, as from an onDequeued handler,
                // which would otherwise wait on its own thread. The join gives up after one
                // second.
                if (join && Thread.CurrentThread != _worker)
                    _worker?.Join(1000);
            }
            catch (Exception) { }
        }

        public bool TryTake(out T item)
        {
            item = default;
            try
            {
                return _queue.TryTake(out item, 0);
            }
            catch (Exception) { return false; }
        }

        public void Clear()
        {
            try
            {
                while (_queue.TryTake(out _, 0)) { }
            }
            catch (Exception ex)
            {
                onException?.Invoke("PCQueue " + Name + ": TryDequeueAll()", ex);
            }
        }

        public void Enqueue(T item)
        {
            try
            {
                onConsole?.Invoke($"PCQueue {Name}: queuing {item}");
                _queue.Add(item);
            }
            catch (InvalidOperationException) { } // silently ignored: queue was stopped
            catch (Exception ex)
            {
                onException?.Invoke("PCQueue " + Name + ": Enqueue()", ex);
            }
        }

        public bool TryEnqueue(T item)
        {
            try
            {
                if (!_queue.TryAdd(item, 0))
                    return false;

                onConsole?.Invoke($"PCQueue {Name}: queuing {item}");
                return true;
            }
            catch (InvalidOperationException) { return false; }
            catch (Exception ex)
            {
                onException?.Invoke("PCQueue " + Name + ": TryEnqueue()", ex);
                return false;
            }
        }

        private void Pump()
        {
            onConsole?.Invoke("PCQueue " + Name + ": starting");
            SOLNOTECPolling.ambient = _ambient;
            try
            {
                // Blocks until an item arrives, and ends only after adding is completed and the
                // queue is empty.
                foreach (T item in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        onDequeued?.Invoke(item);
                    }
                    catch (Exception ex)
                    {
                        onException?.Invoke("PCQueue " + Name + ": consumer", ex);
                    }
                }
            }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                onException?.Invoke("PCQueue " + Name + ": pump", ex);
            }
            onConsole?.Invoke("PCQueue " + Name + ": stopping");
        }

        public void Dispose()
        {
            try
            {
                Stop(join: true);
                _queue.Dispose();
            }
            catch (Exception) { }
        }
    }
}
