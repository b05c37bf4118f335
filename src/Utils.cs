/*
 * Extension helpers for list randomisation with a caller-supplied Random, fixed-point vector
 * distance tests, and conversion between room lock types and wall key flags.
 */
using LibDescent.Data;
using System.Runtime.CompilerServices;
using System.Numerics;

namespace DescentRandomizer;
internal static class Utils
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static T ChooseRandom<T>(this List<T> list, Random random)
    {
        // On an empty list, Next(0) returns 0 and the index then throws.
        return list[random.Next(list.Count)];
    }
    public static void Shuffle<T>(this List<T> list, Random random)
    {
        // The list is shuffled through a copy and written back in place, so other holders of the
        // same list see the new order.
        var array = list.ToArray();
        random.Shuffle(array);
        for (int i = 0; i < array.Length; ++i)
        {
            list[i] = array[i];
        }
    }

    public static Fix MagSquared(this FixVector vec)
    {
        return vec.X * vec.X + vec.Y * vec.Y + vec.Z * vec.Z;
    }
    public static bool IsInsideDistance(this FixVector from, FixVector to, Fix distance)
    {
        var delta = to - from;
        var x = delta.X;
        var y = delta.Y;
        var z = delta.Z;

        // Any axis at or beyond the distance already proves the full length is, so squaring is
        // skipped; e.g. distance 5, delta (3,4,0) passes here, then 25 is not below 25, giving
        // false.
        if (Abs(x) >= distance || Abs(y) >= distance || Abs(z) >= distance)
        {
            return false;
        }
        return delta.MagSquared() < distance * distance;
    }
    public static Fix Abs(Fix val) => new(Math.Abs(val.Value));
    /// <summary>
    /// Locked has no key colour, so it maps to None, and converting back yields None rather than
    /// Locked.
    /// </summary>
    public static WallKeyFlags AsWallKey(this Room.LockType lock_) => lock_ switch
    {
        Room.LockType.None => WallKeyFlags.None,
        Room.LockType.Locked => WallKeyFlags.None,
        Room.LockType.Blue => WallKeyFlags.Blue,
        Room.LockType.Yellow => WallKeyFlags.Gold,
        Room.LockType.Red => WallKeyFlags.Red,
        _ => throw new ArgumentException("Bad lock type"),
    };
    public static Room.LockType AsLockType(this WallKeyFlags key) => key switch
    {
        WallKeyFlags.None => Room.LockType.None,
        WallKeyFlags.Blue => Room.LockType.Blue,
        WallKeyFlags.Gold => Room.LockType.Yellow,
        WallKeyFlags.Red => Room.LockType.Red,
        _ => throw new ArgumentException("Bad key type"),
    };
}
