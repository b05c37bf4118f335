// Stand-in for the MoreStructures library: a min-priority queue, handed on to .NET's PriorityQueue.
namespace MoreStructures.PriorityQueues.ArrayList
{
    public class ArrayListPriorityQueue<T>
    {
        private readonly PriorityQueue<T, long> queue = new();

        public int Count => queue.Count;

        public void Push(T item, long priority) => queue.Enqueue(item, priority);

        /// <summary>
        /// Removes and returns the item of the lowest priority.
        /// </summary>
        public T Pop() => queue.Dequeue();
    }
}
