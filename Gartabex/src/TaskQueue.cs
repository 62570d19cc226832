using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Gartabex
{
    /// <summary>
    /// Runs the actions added to it one after another on a single worker thread.
    /// </summary>
    public class TaskQueue
    {
        private BlockingCollection<Action> _actions = new BlockingCollection<Action>();
        private Thread _worker;

        public TaskQueue()
        {
            _worker = new Thread(work) { IsBackground = true };
            _worker.Start();
        }

        private void work()
        {
            foreach (var action in _actions.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Drops the action once the queue is closed.
        /// </summary>
        public void Add(Action action)
        {
            try
            {
                _actions.Add(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Takes no more actions and waits at most that many milliseconds for the queued ones.
        /// </summary>
        public void Close(int timeout)
        {
            _actions.CompleteAdding();
            _worker.Join(timeout);
        }
    }
}
