// Stand-in for the LibDescent.Data library: level objects, with their movement, control and render
// data kept as read.
using System.Buffers.Binary;

namespace LibDescent.Data
{
    public class LevelObject
    {
        public ObjectType Type { get; set; }
        public byte SubtypeID { get; set; }
        public MovementType MoveType { get; set; } = new(0, 0);
        public ControlType ControlType { get; set; } = new(0, 0);
        public RenderType RenderType { get; set; } = new(0, 0);
        public short Segnum { get; set; }
        public FixVector Position { get; set; }
        public FixMatrix Orientation { get; set; } = FixMatrix.Identity;
        public Fix Size { get; set; }
        public ObjectType ContainsType { get; set; } = ObjectType.None;
        public byte ContainsId { get; set; }
        public byte ContainsCount { get; set; }

        // Kept as read.
        internal byte Flags;
        internal Fix Shields;
        internal FixVector LastPosition;

        /// <summary>
        /// Each kind's movement, control and render data stays here as raw bytes of a fixed length
        /// per kind, whereas LibDescent reads them into named fields.
        /// </summary>
        internal static LevelObject Read(BinaryReader reader, int gameVersion)
        {
            var obj = new LevelObject { Type = (ObjectType)reader.ReadSByte(), SubtypeID = reader.ReadByte() };
            byte control = reader.ReadByte(), movement = reader.ReadByte(), render = reader.ReadByte();
            obj.Flags = reader.ReadByte();
            obj.Segnum = reader.ReadInt16();
            obj.Position = FixVector.Read(reader);
            obj.Orientation = new(FixVector.Read(reader), FixVector.Read(reader), FixVector.Read(reader));
            obj.Size = new Fix(reader.ReadInt32());
            obj.Shields = new Fix(reader.ReadInt32());
            obj.LastPosition = FixVector.Read(reader);
            obj.ContainsType = (ObjectType)reader.ReadSByte();
            obj.ContainsId = reader.ReadByte();
            obj.ContainsCount = reader.ReadByte();

            obj.MoveType = movement switch
            {
                0 => new NullMovementType(),
                1 => new PhysicsMoveType(),
                3 => new MovementType(3, 12),
                _ => throw new InvalidDataException($"Unknown movement type {movement}"),
            };
            obj.ControlType = control switch
            {
                1 => new AIControl(),
                0 or 4 or 5 or 12 or 16 => new ControlType(control, 0),
                2 => new ControlType(control, 10),
                9 => new ControlType(control, 8),
                13 => new ControlType(control, gameVersion >= 25 ? 4 : 0),
                14 => new ControlType(control, 4),
                _ => throw new InvalidDataException($"Unknown control type {control}"),
            };
            obj.RenderType = render switch
            {
                0 or 3 => new RenderType(render, 0),
                1 or 6 => new PolymodelRenderType { Kind = render },
                2 or 4 or 5 or 7 => new PowerupRenderType { Kind = render },
                _ => throw new InvalidDataException($"Unknown render type {render}"),
            };
            reader.BaseStream.ReadExactly(obj.MoveType.Data);
            reader.BaseStream.ReadExactly(obj.ControlType.Data);
            reader.BaseStream.ReadExactly(obj.RenderType.Data);
            return obj;
        }

        internal void Write(BinaryWriter writer)
        {
            writer.Write((sbyte)Type);
            writer.Write(SubtypeID);
            writer.Write(ControlType.Kind);
            writer.Write(MoveType.Kind);
            writer.Write(RenderType.Kind);
            writer.Write(Flags);
            writer.Write(Segnum);
            Position.Write(writer);
            Orientation.Right.Write(writer);
            Orientation.Up.Write(writer);
            Orientation.Forward.Write(writer);
            writer.Write(Size.Value);
            writer.Write(Shields.Value);
            LastPosition.Write(writer);
            writer.Write((sbyte)ContainsType);
            writer.Write(ContainsId);
            writer.Write(ContainsCount);
            writer.Write(MoveType.Data);
            writer.Write(ControlType.Data);
            writer.Write(RenderType.Data);
        }
    }

    /// <summary>
    /// The kind of an object's movement, control or render data, and the data as it is stored.
    /// </summary>
    public class ObjectData(byte kind, int length)
    {
        internal byte Kind = kind;
        internal byte[] Data = new byte[length];
    }

    public class MovementType(byte kind, int length) : ObjectData(kind, length);
    public class ControlType(byte kind, int length) : ObjectData(kind, length);
    public class RenderType(byte kind, int length) : ObjectData(kind, length);

    public class NullMovementType() : MovementType(0, 0);

    /// <summary>
    /// Velocity, thrust, mass, drag, brakes, rotation and flags: zero until set.
    /// </summary>
    public class PhysicsMoveType() : MovementType(1, 64);

    /// <summary>
    /// A robot's AI state; a new one behaves as a normal robot (0x81).
    /// </summary>
    public class AIControl : ControlType
    {
        public AIControl() : base(1, 24)
        {
            Data[0] = 0x81;
        }
    }

    public class PolymodelRenderType() : RenderType(1, 72)
    {
        public int ModelNum { get => BinaryPrimitives.ReadInt32LittleEndian(Data); set => BinaryPrimitives.WriteInt32LittleEndian(Data, value); }
        /// <summary>
        /// -1 for none.
        /// </summary>
        public int TextureOverride { get => BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(68)); set => BinaryPrimitives.WriteInt32LittleEndian(Data.AsSpan(68), value); }
    }

    /// <summary>
    /// An animation clip: clip number, frame time and frame number.
    /// </summary>
    public class PowerupRenderType() : RenderType(5, 9)
    {
        public int VClipNum { get => BinaryPrimitives.ReadInt32LittleEndian(Data); set => BinaryPrimitives.WriteInt32LittleEndian(Data, value); }
    }
}
