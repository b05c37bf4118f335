/*
 * Builds Descent 1 level files in memory from lists of grid cubes, door walls, triggers and
 * objects that the tests add through chainable calls. Segment numbers follow the order of Cube
 * calls. Wall numbers follow the order of Door calls, and trigger numbers follow the order of
 * Trigger calls. Build writes everything in one pass: a header, the vertices and segments, a
 * reserved info block, the level name, and then the object, wall, trigger and reactor sections.
 * Last, it fills the info block and the header with offsets that are only known once all sections
 * are written.
 */
using System.Text;

namespace DescentRandomizer.Tests;

/// <summary>
/// Writes Descent 1 level files for the tests: cubes of 20 units on a grid, each joined to the
/// cubes beside it, with doors, triggers and objects.
/// </summary>
internal class LevelBuilder(string name)
{
    // The grid step of each side, in file order left, top, right, bottom, back, front.
    private static readonly (int x, int y, int z)[] steps = [(-1, 0, 0), (0, 1, 0), (1, 0, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1)];
    /// <summary>
    /// Grid positions in cube units. The index is the segment number, and Build finds each cube's
    /// neighbours here by position.
    /// </summary>
    private readonly List<(int x, int y, int z)> cubes = [];
    /// <summary>
    /// One entry per wall, and a door adds two in a row. The index is the wall number that the
    /// segment stores as a byte and that triggers refer to.
    /// </summary>
    private readonly List<(int seg, int side, byte type, byte flags, byte keys)> walls = [];
    /// <summary>
    /// wall is an index into walls, or -1 when Trigger found no wall on that side.
    /// </summary>
    private readonly List<(int wall, ushort flags, (int seg, int side)[] targets)> triggers = [];
    private readonly List<(sbyte type, byte id, int seg, sbyte containsType, byte containsId, byte containsCount)> objects = [];
    /// <summary>
    /// The sides written into the single reactor record, in the same layout as trigger targets.
    /// </summary>
    public List<(int seg, int side)> ReactorTargets = [];

    /// <summary>
    /// Returns the new segment number: the first cube is 0, the second 1, and so on.
    /// </summary>
    public int Cube(int x, int y, int z)
    {
        cubes.Add((x, y, z));
        return cubes.Count - 1;
    }

    /// <summary>
    /// The side of segment a that faces segment b.
    /// </summary>
    public int SideTo(int a, int b) => Array.FindIndex(steps, s => (cubes[a].x + s.x, cubes[a].y + s.y, cubes[a].z + s.z) == cubes[b]);

    /// <summary>
    /// A wall of the given type on each of the two joined sides of a and b.
    /// </summary>
    public LevelBuilder Door(int a, int b, byte type = 2, byte flags = 0, byte keys = 1)
    {
        // SideTo returns -1 unless b is exactly one step from a along an axis, so both cubes must
        // already exist and be adjacent.
        walls.Add((a, SideTo(a, b), type, flags, keys));
        walls.Add((b, SideTo(b, a), type, flags, keys));
        return this;
    }

    /// <summary>
    /// A trigger on the wall of a that faces b, acting on the given sides.
    /// </summary>
    public LevelBuilder Trigger(int a, int b, ushort flags, params (int seg, int side)[] targets)
    {
        // Looks the wall up by segment and side, so Door must be called first. With no such wall
        // the stored index is -1, and no wall then carries this trigger.
        triggers.Add((walls.FindIndex(w => w.seg == a && w.side == SideTo(a, b)), flags, targets));
        return this;
    }

    public LevelBuilder Object(sbyte type, byte id, int seg, sbyte containsType = -1, byte containsId = 0, byte containsCount = 0)
    {
        objects.Add((type, id, seg, containsType, containsId, containsCount));
        return this;
    }

    public byte[] Build()
    {
        var memory = new MemoryStream();
        var w = new BinaryWriter(memory);
        // Scales each coordinate by 65536, so a corner at 20 units is written as 1310720.
        void Vector(double x, double y, double z)
        {
            w.Write((int)(x * 65536));
            w.Write((int)(y * 65536));
            w.Write((int)(z * 65536));
        }
        // The header is 20 bytes: the tag, version 1, 20 (where the mine data that follows
        // begins), a zero at byte 12 that is overwritten with the game data offset at the end, and
        // a final zero.
        w.Write(Encoding.ASCII.GetBytes("LVLP"));
        w.Write(1);
        w.Write(20);
        w.Write(0);
        w.Write(0);

        // Corners 0-3 are the front face (right top, right bottom, left bottom, left top), 4-7 the back.
        List<(int, int, int)> vertices = [];
        // Corners shared by neighbouring cubes become one vertex. Cubes (0,0,0) and (0,0,1) share
        // their four corners at z 1, so the two cubes give 12 vertices rather than 16.
        int Vertex((int, int, int) corner)
        {
            if (!vertices.Contains(corner))
                vertices.Add(corner);
            return vertices.IndexOf(corner);
        }
        // Each cube's eight vertex numbers, in the corner order above, kept in grid units; they
        // are scaled by 20 only when written.
        var corners = cubes.Select(c => new[] { (1, 1, 0), (1, 0, 0), (0, 0, 0), (0, 1, 0), (1, 1, 1), (1, 0, 1), (0, 0, 1), (0, 1, 1) }
            .Select(d => Vertex((c.x + d.Item1, c.y + d.Item2, c.z + d.Item3))).ToArray()).ToList();
        w.Write((byte)0);
        w.Write((short)vertices.Count);
        w.Write((short)cubes.Count);
        foreach (var (x, y, z) in vertices)
            Vector(x * 20, y * 20, z * 20);
        for (int seg = 0; seg < cubes.Count; seg++)
        {
            var c = cubes[seg];
            // The neighbour segment on each side, in file order, or -1 where no cube lies one step
            // away. For cube 0 at (0,0,0) with cube 1 at (0,0,1), side 4 (back, +z) gives 1.
            int[] children = steps.Select(s => cubes.IndexOf((c.x + s.x, c.y + s.y, c.z + s.z))).ToArray();
            int[] wallNumbers = Enumerable.Range(0, 6).Select(side => walls.FindIndex(wall => wall.seg == seg && wall.side == side)).ToArray();
            // One bit per side that has a child, so that example gives 1 << 4 = 16. Only the
            // existing children follow, in side order.
            w.Write((byte)children.Select((child, side) => child >= 0 ? 1 << side : 0).Sum());
            foreach (int child in children.Where(child => child >= 0))
                w.Write((short)child);
            foreach (int vertex in corners[seg])
                w.Write((short)vertex);
            w.Write((ushort)0);
            // The same kind of mask for walls; each wall number is then written as a single byte.
            w.Write((byte)wallNumbers.Select((wall, side) => wall >= 0 ? 1 << side : 0).Sum());
            foreach (int wall in wallNumbers.Where(wall => wall >= 0))
                w.Write((byte)wall);
            for (int side = 0; side < 6; side++)
            {
                // Texture data follows only for sides that are solid or carry a wall, matching
                // Side.HasTextures. Each entry is 26 zero bytes, a texture number plus twelve
                // shorts, so every base texture reads back as 0.
                if (children[side] < 0 || wallNumbers[side] >= 0)
                    w.Write(new byte[2 + 4 * 6]);
            }
        }

        // The start of the 119-byte block reserved here; it is filled once every section offset is
        // known.
        int gameOffset = (int)memory.Position;
        w.Write(new byte[119]);
        w.Write(Encoding.ASCII.GetBytes(name + "\0"));
        w.Write((short)0); // no model names
        List<(int offset, int count, int size)> sections = [];
        void Section(int count, int size, Action write)
        {
            // A section with no records gets offset -1. Each call adds one table entry in call
            // order, so the empty calls below hold table slots and must stay where they are.
            sections.Add((count > 0 ? (int)memory.Position : -1, count, size));
            write();
        }
        Section(objects.Count, 264, () =>
        {
            for (int i = 0; i < objects.Count; i++)
            {
                var o = objects[i];
                w.Write(o.type);
                w.Write(o.id);
                w.Write(new byte[4]); // control, movement and render types (none), flags
                w.Write((short)o.seg);
                // Objects in one segment stand apart along x.
                var c = cubes[o.seg];
                // Example: the third object in the cube at grid (1,0,0) lands at x 20 + 4 + 8 =
                // 32, with y 10 and z 10.
                Vector(c.x * 20 + 4 + 4 * objects.Take(i).Count(other => other.seg == o.seg), c.y * 20 + 10, c.z * 20 + 10);
                // An identity orientation, one vector per axis.
                Vector(1, 0, 0);
                Vector(0, 1, 0);
                Vector(0, 0, 1);
                w.Write(5 << 16);
                w.Write(0);
                Vector(0, 0, 0);
                w.Write(o.containsType);
                w.Write(o.containsId);
                w.Write(o.containsCount);
            }
        });
        Section(walls.Count, 24, () =>
        {
            for (int i = 0; i < walls.Count; i++)
            {
                var wall = walls[i];
                // -1 when no trigger sits on this wall; the byte cast turns it into 255.
                int trigger = triggers.FindIndex(t => t.wall == i);
                w.Write(wall.seg);
                w.Write(wall.side);
                w.Write(0);
                w.Write(-1);
                // Wall reads these at fixed offsets: type 16, flags 17, trigger 19, clip 20 and
                // keys 21. Door type 2 gets clip 1, and every other type gets 255.
                w.Write([wall.type, wall.flags, 0, (byte)trigger, (byte)(wall.type == 2 ? 1 : 255), wall.keys]);
                w.Write((short)0);
            }
        });
        Section(0, 16, () => { });
        // A count, then ten segment slots and ten side slots with unused slots set to -1. That is
        // 2 + 20 + 20 = 42 bytes, the reactor record size; with the 12 bytes written before it, it
        // makes the 54-byte trigger record.
        void Targets((int seg, int side)[] targets)
        {
            w.Write((short)targets.Length);
            for (int i = 0; i < 10; i++)
                w.Write((short)(i < targets.Length ? targets[i].seg : -1));
            for (int i = 0; i < 10; i++)
                w.Write((short)(i < targets.Length ? targets[i].side : -1));
        }
        Section(triggers.Count, 54, () =>
        {
            foreach (var trigger in triggers)
            {
                w.Write((byte)0);
                // Flags go at bytes 1 and 2 of the record, where D1Trigger.Flags reads them.
                w.Write(trigger.flags);
                w.Write(5 << 16);
                w.Write(-1);
                w.Write((byte)0);
                Targets(trigger.targets);
            }
        });
        Section(0, 0, () => { });
        // There is always one reactor record, even with no ReactorTargets: count 0 and every slot
        // -1.
        Section(1, 42, () => Targets([.. ReactorTargets]));
        Section(0, 16, () => { });

        byte[] data = memory.ToArray();
        // Writes into data itself, starting at gameOffset. The fields add up to 2 + 2 + 4 + 19 + 4
        // + 4 + 7 × 12 = 119, so the seven section entries fill the block exactly.
        var info = new BinaryWriter(new MemoryStream(data, gameOffset, 119));
        info.Write((ushort)0x6705);
        info.Write((ushort)25);
        info.Write(119);
        info.Write(new byte[19]);
        // The offset just past the name, its terminator and the model name count: gameOffset + 119
        // + name.Length + 1 + 2. This relies on ASCII writing one byte per character.
        info.Write(gameOffset + 119 + name.Length + 3);
        info.Write(0);
        foreach (var (offset, count, size) in sections)
        {
            info.Write(offset);
            info.Write(count);
            info.Write(size);
        }
        // Header byte 12, left as 0 earlier, now points at the info block.
        BitConverter.GetBytes(gameOffset).CopyTo(data, 12);
        return data;
    }
}
