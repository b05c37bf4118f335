// Stand-in for the LibDescent.Data library: segments (cubes) and their sides.
namespace LibDescent.Data
{
    public class Segment
    {
        /// <summary>
        /// The corners of each side, in file order left, top, right, bottom, back, front.
        /// </summary>
        internal static readonly int[][] SideCorners = [[7, 6, 2, 3], [0, 4, 7, 3], [0, 1, 5, 4], [2, 6, 5, 1], [4, 5, 6, 7], [3, 2, 1, 0]];

        public Side[] Sides { get; } = new Side[6];
        public LevelVertex[] Vertices { get; } = new LevelVertex[8];
        public SegFunction Function { get; set; }

        // Kept as read, so that the segment is written back as it came.
        internal byte ChildMask;
        internal short[] VertexIndices = new short[8];
        internal byte MatcenIndex = 255;
        internal short FuelCenterIndex;
        internal ushort StaticLight;
        internal byte WallMask;

        public Segment()
        {
            for (int i = 0; i < Sides.Length; i++)
                Sides[i] = new Side(this, i);
        }

        public Side GetSide(SegSide side) => Sides[(int)side];

        public FixVector Center => FixVector.Mean(Vertices.Select(v => v.Position));

        public Fix Width => Distance(SegSide.Left, SegSide.Right);
        public Fix Length => Distance(SegSide.Back, SegSide.Front);
        public Fix Height => Distance(SegSide.Top, SegSide.Bottom);

        private Fix Distance(SegSide a, SegSide b) => Fix.FromDouble((GetSide(a).Center - GetSide(b).Center).Mag());
    }

    public class Side
    {
        public Segment Segment { get; }
        /// <summary>
        /// null where the side has no neighbour, and at the exit.
        /// </summary>
        public Segment ConnectedSegment { get; internal set; }
        public Wall Wall { get; internal set; }
        public ushort BaseTextureIndex { get; set; }
        public ushort OverlayTextureIndex { get; set; }

        internal int Number;
        // Kept as read: the child value (-1 none, -2 exit), the wall number (255 none), the overlay
        // rotation and the four u, v, l triples.
        internal short Child = -1;
        internal byte WallNumber = 255;
        internal byte OverlayRotation;
        internal short[] Uvls = new short[12];

        internal Side(Segment segment, int number)
        {
            Segment = segment;
            Number = number;
        }

        public FixVector Center => FixVector.Mean(Segment.SideCorners[Number].Select(i => Segment.Vertices[i].Position));

        internal bool HasTextures => Child == -1 || WallNumber != 255;

        /// <summary>
        /// The side of the connected segment that leads back here: it joins this segment and shares
        /// this side's corners. null where there is none.
        /// </summary>
        public Side GetJoinedSide()
        {
            var center = Center;
            return ConnectedSegment?.Sides.FirstOrDefault(side => side.ConnectedSegment == Segment && side.Center == center);
        }
    }
}
