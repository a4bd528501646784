using System.Collections.Generic;

namespace BaseLibrary
{
    /// <summary>
    /// A named queue. The name is only for diagnostics. Callers lock the queue itself when they share it between threads.
    /// </summary>
    public class myQueue<T> : Queue<T>
    {
        public string name;

        public myQueue(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Remove one item from anywhere in the queue, keeping the order of the rest. Returns false if it was not there.
        /// </summary>
        public bool RemoveFromQueue(T item)
        {
            // For a value type T this test never succeeds, so the whole queue is searched.
            if (item == null) return false;
            bool found = false;
            int count = Count;
            // Rotates the whole queue exactly once, so every other item ends up back in its place.
            // Only the first match is dropped; later duplicates stay.
            for (int i = 0; i < count; i++)
            {
                T t = Dequeue();
                if (!found && EqualityComparer<T>.Default.Equals(t, item))
                {
                    found = true;
                    continue;
                }
                Enqueue(t);
            }
            return found;
        }

        public override string ToString()
        {
            return name + " (" + Count + ")";
        }
    }
}
