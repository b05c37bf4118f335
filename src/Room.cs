/*
 * Treats a room's segments as a weighted graph so shortest path lengths between segments can be
 * found with Dijkstra. Vertices are positions in the segments list. An edge exists where a side's
 * connected segment is also in the room, and its weight is the distance between the two segment
 * centers, truncated to an int. The room itself serves as both the graph and the distance source
 * for the search.
 */
using MoreStructures;
using MoreStructures.Graphs;
using MoreStructures.Graphs.ShortestDistance;
using MoreStructures.PriorityQueues.ArrayList;
using LibDescent.Data;

namespace DescentRandomizer
{
	/// <summary>
	/// A graph of a set of segments that can all be reached without passing through specific "connection" segments.
	/// </summary>
    public class Room : IGraph, IGraphDistances
    {
        public List<Segment> segments = new();
		/// <summary>
		/// Kept parallel to segments by AddSegment, so segnums[i] is the level's number for
		/// segments[i].
		/// </summary>
		public List<int> segnums = new();

		public List<(FixVector pos, short objNum)> objectPositions = new();
		public List<Connection> connections = new();

        /// <summary>
        /// Keyed by an ordered pair of connections, so (a, b) and (b, a) are separate entries.
        /// </summary>
        public Dictionary<(Connection conn1, Connection conn2), double> connectionDistances = new();

		/// <summary>
		/// Returns the search's distance for start and end, which are mapped to vertex indices by
		/// their position in segments.
		/// </summary>
		public int PathDistanceBetweenSegments(Segment start, Segment end)
		{
			int startIndex = segments.IndexOf(start);
			int endIndex = segments.IndexOf(end);
			var result = search.Find(this, this, startIndex, endIndex);
			return result.Item1;
		}

		/// <summary>
		/// Find a pair indicating the position of an existing object. Useful for finding the matching object
		/// when a reactor has been set to a new location
		/// </summary>
		public (FixVector pos, short objNum)? FindPositionPair(FixVector pos)
		{
			foreach ((FixVector mPos, short objNum) in objectPositions)
			{
				// Matches only an exactly equal position; the first matching entry wins.
				if (pos == mPos)
					return (mPos, objNum);
			}
			return null;
		}

		public void AddSegment(int segnum, Segment segment)
		{
			segments.Add(segment);
			segnums.Add(segnum);
		}

		/// <summary>
		/// Shared by every call on this room; each search builds its own priority queue through the
		/// factory.
		/// </summary>
		private DijkstraShortestDistanceFinder search = new DijkstraShortestDistanceFinder(() => new ArrayListPriorityQueue<int>());

		public int this[(int edge1, int edge2) edge]
		{
			get
			{
				var seg1 = segments[edge.edge1];
				var seg2 = segments[edge.edge2];
				var centerDist = seg1.Center - seg2.Center;
				// For example, centers 3 and 4 units apart on two axes give a vector of length 5,
				// so the weight is 5. Fractional lengths are truncated.
				return (int)centerDist.Mag();
			}
		}

		public int GetNumberOfVertices()
		{
			return segments.Count;
		}

		/// <summary>
		/// The direction flag is ignored. Sides with no connected segment, or whose neighbour is
		/// outside this room, give no adjacency.
		/// </summary>
		public IEnumerable<IGraph.Adjacency> GetAdjacentVerticesAndEdges(int start, bool _)
		{
			return from side in segments[start].Sides
				   select (side, next: side.ConnectedSegment)
				into a where a.next != null
				   select (a, vert: segments.IndexOf(a.next)) into b where b.vert != -1
					select new IGraph.Adjacency(b.vert, start, b.vert);
		}

		/// <summary>
		/// Yields one directed pair per connecting side, so two linked segments normally appear as
		/// both (a, b) and (b, a).
		/// </summary>
		public IEnumerable<(int start, int end)> GetAllEdges()
		{
			return from seg in segments
				   from side in seg.Sides
				   select (seg, side)
				into a
				   select (a, next: a.side.ConnectedSegment)
				into a where a.next != null
				   select (a, vert: segments.IndexOf(a.next)) into b where b.vert != -1
				   select (a: segments.IndexOf(b.a.a.seg), b: b.vert);
		}

		public IGraph Reverse()
		{
			throw new NotImplementedException();
		}

		public enum LockType { None = 0, Blue = 1, Yellow = 2, Red = 3, Locked = 4, Wall = 5 }
	}
}
