// Stand-in for the MoreStructures library: Dijkstra's shortest path search.
using MoreStructures.PriorityQueues.ArrayList;

namespace MoreStructures.Graphs.ShortestDistance
{
    public class DijkstraShortestDistanceFinder
    {
        private readonly Func<ArrayListPriorityQueue<int>> queueBuilder;

        public DijkstraShortestDistanceFinder(Func<ArrayListPriorityQueue<int>> queueBuilder)
        {
            this.queueBuilder = queueBuilder;
        }

        /// <summary>
        /// Returns the total cost of the cheapest path from start to end and its vertices, both ends
        /// included. When end can't be reached (or either vertex is out of range) the cost is
        /// int.MaxValue and the path is empty.
        /// </summary>
        public (int, IList<int>) Find(IGraph graph, IGraphDistances distances, int start, int end)
        {
            int count = graph.GetNumberOfVertices();
            if (start < 0 || end < 0 || start >= count || end >= count)
                return (int.MaxValue, []);

            var cost = new long[count];
            var previous = new int[count];
            var done = new bool[count];
            Array.Fill(cost, long.MaxValue);
            cost[start] = 0;
            previous[start] = -1;
            var queue = queueBuilder();
            queue.Push(start, 0);
            while (queue.Count > 0)
            {
                int vertex = queue.Pop();
                if (done[vertex])
                    continue;
                done[vertex] = true;
                if (vertex == end)
                    break;
                foreach (var adjacency in graph.GetAdjacentVerticesAndEdges(vertex, false))
                {
                    long next = cost[vertex] + distances[(adjacency.EdgeStart, adjacency.EdgeEnd)];
                    if (next < cost[adjacency.Vertex])
                    {
                        cost[adjacency.Vertex] = next;
                        previous[adjacency.Vertex] = vertex;
                        queue.Push(adjacency.Vertex, next);
                    }
                }
            }
            if (!done[end])
                return (int.MaxValue, []);

            var path = new List<int>();
            for (int vertex = end; vertex != -1; vertex = previous[vertex])
                path.Add(vertex);
            path.Reverse();
            return ((int)cost[end], path);
        }
    }
}
