using System.Collections.Generic;

namespace MeshView.MeshDecimation
{
    /// <summary>
    /// A min-heap ordered by the given comparer; each item is its own priority in a
    /// <see cref="PriorityQueue{TElement, TPriority}"/>.
    /// </summary>
    public class MinHeap<T>
    {
        private readonly PriorityQueue<T, T> queue;

        public int Count { get { return queue.Count; } }

        public MinHeap(IComparer<T> comparer)
        {
            queue = new PriorityQueue<T, T>(comparer);
        }

        public MinHeap(IEnumerable<T> items, IComparer<T> comparer)
            : this(comparer)
        {
            foreach (T item in items)
                Add(item);
        }

        public void Add(T item)
        {
            queue.Enqueue(item, item);
        }

        /// <summary>
        /// Removes and returns the smallest item.
        /// </summary>
        public T ExtractMin()
        {
            return queue.Dequeue();
        }
    }
}
