// Stand-in for the LibDescent.Data library: walls and triggers, each kept as its file record.
using System.Buffers.Binary;

namespace LibDescent.Data
{
    public class Wall
    {
        internal const int RecordSize = 24;
        internal readonly byte[] Record;

        internal Wall(byte[] record)
        {
            Record = record;
        }

        public Side Side { get; internal set; }
        /// <summary>
        /// The trigger on this wall, or null.
        /// </summary>
        public ITrigger Trigger { get; internal set; }
        internal int SegmentNumber => BinaryPrimitives.ReadInt32LittleEndian(Record);
        internal int SideNumber => BinaryPrimitives.ReadInt32LittleEndian(Record.AsSpan(4));
        internal byte TriggerNumber => Record[19];

        public WallType Type { get => (WallType)Record[16]; set => Record[16] = (byte)value; }
        public WallFlags Flags { get => (WallFlags)Record[17]; set => Record[17] = (byte)value; }
        public byte DoorClipNumber { get => Record[20]; set => Record[20] = value; }
        /// <summary>
        /// Files hold 0 as well as 1 for no key: both read as None, and 0 is kept until set.
        /// </summary>
        public WallKeyFlags Keys { get => Record[21] == 0 ? WallKeyFlags.None : (WallKeyFlags)Record[21]; set => Record[21] = (byte)value; }

        /// <summary>
        /// The wall on the joined side, or null.
        /// </summary>
        public Wall OppositeWall => Side.GetJoinedSide()?.Wall;
    }

    public interface ITrigger
    {
        /// <summary>
        /// The walls that hold this trigger.
        /// </summary>
        List<Wall> ConnectedWalls { get; }
        /// <summary>
        /// The sides that the trigger acts on.
        /// </summary>
        List<Side> Targets { get; }
    }

    public class D1Trigger : ITrigger
    {
        internal const int RecordSize = 54;
        internal readonly byte[] Record;

        internal D1Trigger(byte[] record)
        {
            Record = record;
        }

        public List<Wall> ConnectedWalls { get; } = [];
        public List<Side> Targets { get; } = [];
        public D1TriggerFlags Flags => (D1TriggerFlags)BinaryPrimitives.ReadUInt16LittleEndian(Record.AsSpan(1));
    }

    /// <summary>
    /// Never built: of Descent 2 levels only the name is read.
    /// </summary>
    public class D2Trigger : ITrigger
    {
        public List<Wall> ConnectedWalls { get; } = [];
        public List<Side> Targets { get; } = [];
        public TriggerType Type { get; }
    }
}
