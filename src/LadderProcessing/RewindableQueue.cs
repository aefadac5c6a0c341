/*
 * A list that can also be read in order like a queue. Dequeue only moves a cursor, so items stay
 * in place and reading can restart from the beginning.
 */
using System.Collections.Generic;

namespace Platform.Campaigns.Processing.LadderProcessing
{
    public class RewindableQueue<T>: List<T>
    {
        public RewindableQueue()
        {
        }

        public RewindableQueue(IEnumerable<T> enumerable) : base(enumerable)
        {
        }

        private int _currentIndex;
        /// <summary>
        /// Call only while Any() is true, because reading past the end throws from the list
        /// indexer.
        /// </summary>
        public T Dequeue() => this[_currentIndex++];
        public bool Any() => _currentIndex < Count;
        public void Rewind() => _currentIndex = 0;
        /// <summary>
        /// If the item is missing, IndexOf returns -1, and the next Dequeue throws.
        /// </summary>
        public void SetCurrentTo(T current) => _currentIndex = IndexOf(current);
    }
}
