/*
 * Moves work from any thread onto one background thread. TryEnqueue adds to a BlockingCollection,
 * and the thread started in the constructor takes the items in order and passes each to the
 * handler. An exception from the handler is logged and the next item still runs. Dispose stops new
 * items and cancels the wait, so items still queued when it is called may never be handled.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Producer/consumer queue: one consumer thread hands each item, in order, to the handler.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        readonly BlockingCollection<T> _items = new BlockingCollection<T>();
        readonly CancellationTokenSource _stop = new CancellationTokenSource();
        readonly Action<T> _handler;

        public Action<string> onConsole;

        public PCQueue(Action<T> handler)
        {
            _handler = handler;
            new Thread(_consume) { IsBackground = true, Name = "PCQueue" }.Start();
        }

        /// <summary>False once the queue is disposed.</summary>
        public bool TryEnqueue(T item)
        {
            try {
                // After CompleteAdding, TryAdd throws InvalidOperationException instead of
                // returning false; the catch turns that into false.
                return _items.TryAdd(item);
            } catch(InvalidOperationException) {
                return false;
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke("PCQueue.Dispose");
            // CompleteAdding comes first so nothing new gets in; Cancel then wakes the consumer,
            // even when it is blocked on an empty queue.
            _items.CompleteAdding();
            _stop.Cancel();
        }

        void _consume()
        {
            try {
                foreach(T item in _items.GetConsumingEnumerable(_stop.Token)) {
                    try {
                        _handler(item);
                    } catch(Exception e) {
                        onConsole?.Invoke("PCQueue handler failed: " + e.Message);
                    }
                }
            } catch(OperationCanceledException) {
                // disposed
            }
        }
    }
}
