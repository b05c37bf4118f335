namespace DescentRandomizer.Tests;

/// <summary>
/// The levels that the tests randomize.
/// </summary>
internal static class Levels
{
    public const sbyte Robot = 2, Hostage = 3, Player = 4, Powerup = 7, Reactor = 9, Coop = 14;
    public const byte Energy = 1, Shield = 2, RedKey = 5, Concussion4 = 11, Vulcan = 13, Invulnerability = 25, Boss1 = 17;
    public const byte Locked = 8, RedKeyFlag = 4;
    public const ushort DoorTrigger = 0x1, ExitTrigger = 0x8, SecretExitTrigger = 0x100;

    /// <summary>
    /// A row of rooms along z: a secret exit tunnel (segment 0), room A (segments 1-3), a door, room
    /// B (4-6), a red door, room C (7-8), a locked exit door that the reactor opens, and the exit
    /// tunnel (9-10). A, B and C each have a closet of two segments beside them (11-12, 13-14,
    /// 15-16); C's is locked.
    /// </summary>
    public static LevelBuilder Row(string name = "built", byte middleDoorFlags = 0)
    {
        var b = new LevelBuilder(name);
        int tunnel = b.Cube(0, 0, -1);
        int[] m = Enumerable.Range(0, 10).Select(z => b.Cube(0, 0, z)).ToArray();
        int a1 = b.Cube(1, 0, 1), a2 = b.Cube(2, 0, 1), b1 = b.Cube(1, 0, 4), b2 = b.Cube(2, 0, 4), c1 = b.Cube(1, 0, 6), c2 = b.Cube(2, 0, 6);
        b.Door(tunnel, m[0]).Trigger(m[0], tunnel, SecretExitTrigger)
            .Door(m[2], m[3], flags: middleDoorFlags)
            .Door(m[5], m[6], keys: RedKeyFlag)
            .Door(m[7], m[8], flags: Locked).Trigger(m[7], m[8], ExitTrigger)
            .Door(m[1], a1).Door(m[4], b1).Door(m[6], c1, flags: Locked);
        b.ReactorTargets.AddRange([(m[7], b.SideTo(m[7], m[8])), (m[8], b.SideTo(m[8], m[7]))]);
        return b.Object(Player, 0, m[0])
            .Object(Powerup, Energy, m[2])
            .Object(Powerup, RedKey, a2)
            .Object(Robot, 0, m[3], Powerup, Concussion4, 1)
            .Object(Hostage, 0, m[5])
            .Object(Powerup, Shield, b2)
            .Object(Reactor, 0, m[7])
            .Object(Powerup, Energy, m[6])
            .Object(Robot, 0, c2)
            .Object(Powerup, Vulcan, b1);
    }

    /// <summary>
    /// Row with a boss in room A and a boss room of 3 x 3 x 3 segments (18-44) beside room B,
    /// reached through segment 17.
    /// </summary>
    public static LevelBuilder Boss()
    {
        var b = Row("boss").Object(Robot, Boss1, 2);
        int hall = b.Cube(-1, 0, 4);
        for (int x = -4; x <= -2; x++)
            for (int y = -1; y <= 1; y++)
                for (int z = 3; z <= 5; z++)
                    b.Cube(x, y, z);
        return b.Door(5, hall);
    }
}
