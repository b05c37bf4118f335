// Stand-in for the MoreStructures library: the graph interfaces that src/ implements.
namespace MoreStructures.Graphs
{
    /// <summary>
    /// A directed graph whose vertices are the numbers 0 to GetNumberOfVertices() - 1.
    /// </summary>
    public interface IGraph
    {
        /// <summary>
        /// A neighbour Vertex, reached over the edge from EdgeStart to EdgeEnd.
        /// </summary>
        public record Adjacency(int Vertex, int EdgeStart, int EdgeEnd);

        int GetNumberOfVertices();

        IEnumerable<Adjacency> GetAdjacentVerticesAndEdges(int start, bool reverse);
    }

    /// <summary>
    /// The cost of the edge from edge1 to edge2.
    /// </summary>
    public interface IGraphDistances
    {
        int this[(int edge1, int edge2) edge] { get; }
    }
}
