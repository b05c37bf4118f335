// Stand-in for the LibDescent.Data library: reads and writes Descent 1 levels (.rdl); of Descent 2
// and D2X-XL levels it reads only the name.
using System.Buffers.Binary;
using System.Text;

namespace LibDescent.Data
{
    public interface ILevel
    {
        string LevelName { get; }
        List<Segment> Segments { get; }
        /// <summary>
        /// Object 0 is the player start.
        /// </summary>
        List<LevelObject> Objects { get; }
        List<ITrigger> Triggers { get; }
        /// <summary>
        /// The sides that the reactor's destruction opens.
        /// </summary>
        List<Side> ReactorTriggerTargets { get; }
        void WriteToStream(Stream stream);
    }

    public static class LevelFactory
    {
        /// <summary>
        /// Level version 1 gives a D1Level, 2 to 8 a D2Level, 9 to 27 a D2XXLLevel.
        /// </summary>
        public static ILevel CreateFromStream(Stream stream)
        {
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            byte[] data = memory.ToArray();
            if (data.Length < 20 || Encoding.ASCII.GetString(data, 0, 4) != "LVLP")
                throw new InvalidDataException("Not a level file");
            int version = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
            return version switch
            {
                1 => new D1Level(data),
                >= 2 and <= 8 => new D2Level(UnsupportedLevel.ReadName(data)),
                >= 9 and <= 27 => new D2XXLLevel(UnsupportedLevel.ReadName(data)),
                _ => throw new InvalidDataException($"Unknown level version {version}"),
            };
        }
    }

    public class D1Level : ILevel
    {
        /// <summary>
        /// Fileinfo positions of the sections' offset, count and size: objects, walls, active doors,
        /// triggers, links, reactor triggers, matcens.
        /// </summary>
        private static readonly int[] sectionFields = [35, 47, 59, 71, 83, 95, 107];
        private enum Section { Objects, Walls, Doors, Triggers, Links, Reactor, Matcens }

        public string LevelName { get; }
        public List<Segment> Segments { get; } = [];
        public List<LevelObject> Objects { get; } = [];
        public List<ITrigger> Triggers { get; } = [];
        public List<Side> ReactorTriggerTargets { get; } = [];

        // Kept as read, so that the level is written back as it came.
        private readonly List<LevelVertex> vertices = [];
        private readonly List<Wall> walls = [];
        private readonly int hostageOffset;
        private readonly byte mineVersion;
        private readonly int gameVersion;
        private readonly byte[] fileInfo;
        /// <summary>
        /// The model name list and editor data, from the end of the name to the first section.
        /// </summary>
        private readonly byte[] editorData;
        private readonly byte[] doors, reactorTriggers, matcens;

        internal D1Level(byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data));
            reader.BaseStream.Position = 8;
            int mineOffset = reader.ReadInt32();
            int gameOffset = reader.ReadInt32();
            hostageOffset = reader.ReadInt32();

            reader.BaseStream.Position = mineOffset;
            mineVersion = reader.ReadByte();
            int vertexCount = reader.ReadInt16();
            int segmentCount = reader.ReadInt16();
            for (int i = 0; i < vertexCount; i++)
            {
                var position = FixVector.Read(reader);
                vertices.Add(new(position.X, position.Y, position.Z));
            }
            for (int i = 0; i < segmentCount; i++)
                Segments.Add(ReadSegment(reader));

            reader.BaseStream.Position = gameOffset;
            if (reader.ReadUInt16() != 0x6705)
                throw new InvalidDataException("Bad game data signature");
            gameVersion = reader.ReadUInt16();
            int fileInfoSize = reader.ReadInt32();
            fileInfo = data[gameOffset..(gameOffset + fileInfoSize)];
            int nameStart = gameOffset + fileInfoSize;
            int nameEnd = Array.IndexOf(data, (byte)0, nameStart);
            LevelName = Encoding.Latin1.GetString(data, nameStart, nameEnd - nameStart);
            int firstSection = data.Length;
            foreach (var section in Enum.GetValues<Section>())
            {
                if (SectionCount(section) > 0)
                    firstSection = Math.Min(firstSection, SectionOffset(section));
            }
            editorData = data[(nameEnd + 1)..firstSection];

            reader.BaseStream.Position = SectionOffset(Section.Objects);
            for (int i = 0; i < SectionCount(Section.Objects); i++)
                Objects.Add(LevelObject.Read(reader, gameVersion));
            foreach (byte[] record in SectionData(data, Section.Walls, Wall.RecordSize).Chunk(Wall.RecordSize))
                walls.Add(new Wall(record));
            doors = SectionData(data, Section.Doors, 16);
            foreach (byte[] record in SectionData(data, Section.Triggers, D1Trigger.RecordSize).Chunk(D1Trigger.RecordSize))
                Triggers.Add(new D1Trigger(record));
            reactorTriggers = SectionData(data, Section.Reactor, 42);
            matcens = SectionData(data, Section.Matcens, 16);

            foreach (var segment in Segments)
            {
                foreach (var side in segment.Sides)
                {
                    side.ConnectedSegment = side.Child >= 0 ? Segments[side.Child] : null;
                    side.Wall = side.WallNumber < walls.Count ? walls[side.WallNumber] : null;
                }
                for (int i = 0; i < 8; i++)
                    segment.Vertices[i] = vertices[segment.VertexIndices[i]];
            }
            foreach (var wall in walls)
            {
                wall.Side = Segments[wall.SegmentNumber].Sides[wall.SideNumber];
                if (wall.TriggerNumber < Triggers.Count)
                {
                    wall.Trigger = Triggers[wall.TriggerNumber];
                    wall.Trigger.ConnectedWalls.Add(wall);
                }
            }
            foreach (D1Trigger trigger in Triggers)
                trigger.Targets.AddRange(ReadTargets(trigger.Record.AsSpan(12)));
            if (reactorTriggers.Length > 0)
                ReactorTriggerTargets.AddRange(ReadTargets(reactorTriggers));
        }

        private int SectionOffset(Section section) => BinaryPrimitives.ReadInt32LittleEndian(fileInfo.AsSpan(sectionFields[(int)section]));
        private int SectionCount(Section section) => BinaryPrimitives.ReadInt32LittleEndian(fileInfo.AsSpan(sectionFields[(int)section] + 4));

        /// <summary>
        /// The bytes of a section's records, none where its offset is -1.
        /// </summary>
        private byte[] SectionData(byte[] data, Section section, int recordSize)
        {
            int offset = SectionOffset(section);
            return offset < 0 ? [] : data[offset..(offset + SectionCount(section) * recordSize)];
        }

        /// <summary>
        /// Reads a count, then 10 segment numbers and 10 side numbers, and gives the sides named.
        /// </summary>
        private IEnumerable<Side> ReadTargets(ReadOnlySpan<byte> targets)
        {
            List<Side> sides = [];
            int count = BinaryPrimitives.ReadInt16LittleEndian(targets);
            for (int i = 0; i < count; i++)
            {
                int segment = BinaryPrimitives.ReadInt16LittleEndian(targets[(2 + i * 2)..]);
                int side = BinaryPrimitives.ReadInt16LittleEndian(targets[(22 + i * 2)..]);
                sides.Add(Segments[segment].Sides[side]);
            }
            return sides;
        }

        private static Segment ReadSegment(BinaryReader reader)
        {
            var segment = new Segment { ChildMask = reader.ReadByte() };
            foreach (var side in segment.Sides)
            {
                if ((segment.ChildMask & (1 << side.Number)) != 0)
                    side.Child = reader.ReadInt16();
            }
            for (int i = 0; i < 8; i++)
                segment.VertexIndices[i] = reader.ReadInt16();
            if ((segment.ChildMask & 0x40) != 0)
            {
                segment.Function = (SegFunction)reader.ReadByte();
                segment.MatcenIndex = reader.ReadByte();
                segment.FuelCenterIndex = reader.ReadInt16();
            }
            segment.StaticLight = reader.ReadUInt16();
            segment.WallMask = reader.ReadByte();
            foreach (var side in segment.Sides)
            {
                if ((segment.WallMask & (1 << side.Number)) != 0)
                    side.WallNumber = reader.ReadByte();
            }
            foreach (var side in segment.Sides.Where(side => side.HasTextures))
            {
                ushort texture = reader.ReadUInt16();
                side.BaseTextureIndex = (ushort)(texture & 0x7FFF);
                if ((texture & 0x8000) != 0)
                {
                    ushort overlay = reader.ReadUInt16();
                    side.OverlayTextureIndex = (ushort)(overlay & 0x3FFF);
                    side.OverlayRotation = (byte)(overlay >> 14);
                }
                for (int i = 0; i < side.Uvls.Length; i++)
                    side.Uvls[i] = reader.ReadInt16();
            }
            return segment;
        }

        private static void WriteSegment(BinaryWriter writer, Segment segment)
        {
            byte childMask = (byte)(segment.ChildMask & ~0x40 | (segment.Function != SegFunction.None ? 0x40 : 0));
            writer.Write(childMask);
            foreach (var side in segment.Sides)
            {
                if ((childMask & (1 << side.Number)) != 0)
                    writer.Write(side.Child);
            }
            foreach (short index in segment.VertexIndices)
                writer.Write(index);
            if ((childMask & 0x40) != 0)
            {
                writer.Write((byte)segment.Function);
                writer.Write(segment.MatcenIndex);
                writer.Write(segment.FuelCenterIndex);
            }
            writer.Write(segment.StaticLight);
            writer.Write(segment.WallMask);
            foreach (var side in segment.Sides)
            {
                if ((segment.WallMask & (1 << side.Number)) != 0)
                    writer.Write(side.WallNumber);
            }
            foreach (var side in segment.Sides.Where(side => side.HasTextures))
            {
                writer.Write((ushort)(side.BaseTextureIndex & 0x7FFF | (side.OverlayTextureIndex != 0 ? 0x8000 : 0)));
                if (side.OverlayTextureIndex != 0)
                    writer.Write((ushort)(side.OverlayTextureIndex & 0x3FFF | side.OverlayRotation << 14));
                foreach (short uvl in side.Uvls)
                    writer.Write(uvl);
            }
        }

        /// <summary>
        /// Writes the level with the sections' offsets and counts worked out anew; everything that
        /// src/ does not change is written as it was read.
        /// </summary>
        public void WriteToStream(Stream stream)
        {
            var memory = new MemoryStream();
            var writer = new BinaryWriter(memory);
            writer.Write(Encoding.ASCII.GetBytes("LVLP"));
            writer.Write(1);
            writer.Write(20);
            writer.Write(0); // game data offset, set below
            writer.Write(0); // hostage text offset, set below
            writer.Write(mineVersion);
            writer.Write((short)vertices.Count);
            writer.Write((short)Segments.Count);
            foreach (var vertex in vertices)
                vertex.Position.Write(writer);
            foreach (var segment in Segments)
                WriteSegment(writer, segment);

            int gameOffset = (int)memory.Position;
            byte[] info = (byte[])fileInfo.Clone();
            writer.Write(info);
            writer.Write(Encoding.Latin1.GetBytes(LevelName + "\0"));
            writer.Write(editorData);
            void WriteSection(Section section, int count, Action write)
            {
                int field = sectionFields[(int)section];
                int offset = BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(field));
                // An empty section keeps an offset of -1 or 0; any other points at where it would be.
                if (count > 0 || offset > 0)
                    offset = (int)memory.Position;
                BinaryPrimitives.WriteInt32LittleEndian(info.AsSpan(field), offset);
                BinaryPrimitives.WriteInt32LittleEndian(info.AsSpan(field + 4), count);
                write();
            }
            WriteSection(Section.Objects, Objects.Count, () => Objects.ForEach(obj => obj.Write(writer)));
            WriteSection(Section.Walls, walls.Count, () => walls.ForEach(wall => writer.Write(wall.Record)));
            WriteSection(Section.Doors, doors.Length / 16, () => writer.Write(doors));
            WriteSection(Section.Triggers, Triggers.Count, () => Triggers.ForEach(trigger => writer.Write(((D1Trigger)trigger).Record)));
            WriteSection(Section.Links, SectionCount(Section.Links), () => { });
            WriteSection(Section.Reactor, reactorTriggers.Length / 42, () => writer.Write(reactorTriggers));
            WriteSection(Section.Matcens, matcens.Length / 16, () => writer.Write(matcens));

            byte[] data = memory.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(12), gameOffset);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(16), hostageOffset == 0 ? 0 : data.Length);
            info.CopyTo(data, gameOffset);
            stream.Write(data);
        }
    }

    /// <summary>
    /// A level of which only the name is read: the randomizer refuses it after logging the name.
    /// </summary>
    public abstract class UnsupportedLevel(string name) : ILevel
    {
        public string LevelName { get; } = name;
        public List<Segment> Segments { get; } = [];
        public List<LevelObject> Objects { get; } = [];
        public List<ITrigger> Triggers { get; } = [];
        public List<Side> ReactorTriggerTargets { get; } = [];

        /// <summary>
        /// Writing a Descent 2 or D2X-XL level throws in this stub, unlike LibDescent, whose
        /// D2Level and D2XXLLevel write their segments, objects and triggers back out.
        /// </summary>
        public void WriteToStream(Stream stream) => throw new NotSupportedException("Only Descent 1 levels can be written");

        /// <summary>
        /// The name follows the fileinfo header; it ends with a newline from game data version 31,
        /// with a NUL before that.
        /// </summary>
        internal static string ReadName(byte[] data)
        {
            int gameOffset = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(12));
            if (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(gameOffset)) != 0x6705)
                throw new InvalidDataException("Bad game data signature");
            int gameVersion = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(gameOffset + 2));
            int start = gameOffset + BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(gameOffset + 4));
            int end = Array.IndexOf(data, gameVersion >= 31 ? (byte)'\n' : (byte)0, start, Math.Min(36, data.Length - start));
            return Encoding.Latin1.GetString(data, start, (end < 0 ? Math.Min(36, data.Length - start) : end) - start);
        }
    }

    public class D2Level(string name) : UnsupportedLevel(name);

    public class D2XXLLevel(string name) : UnsupportedLevel(name);
}
