using System.Collections.Generic;

namespace Reporters
{
    /// <summary>
    /// A queue of messages that any thread may add to, drained by whoever displays or logs them
    /// </summary>
    public class ReportQueue<T>
    {
        /// <summary>
        /// Every member locks this queue, so producers and the draining thread may run at the same
        /// time.
        /// </summary>
        Queue<T> queue = new Queue<T>();

        public void myEnqueue(T item)
        {
            lock (queue)
            {
                queue.Enqueue(item);
            }
        }

        public int Count
        {
            get
            {
                lock (queue)
                {
                    return queue.Count;
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when empty. Reading Count and then calling Dequeue
        /// takes two separate locks.
        /// </summary>
        public T Dequeue()
        {
            lock (queue)
            {
                return queue.Dequeue();
            }
        }
    }
}
