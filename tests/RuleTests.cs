using LibDescent.Data;

namespace DescentRandomizer.Tests;

/// <summary>
/// The rules that the jobs rest on: rooms and connections, path searches, reactor spots, key
/// conversions.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Opens Logic's searches to the tests.
    /// </summary>
    private class Probe(ILevel level) : Logic(new Settings("", 0), level)
    {
        public LevelGraph Graph { get; } = new LevelGraph(level, false).Build();
        public override void Execute() { }
        public List<(double, (List<Room>, List<Connection>))> PathsToExits(LevelObject obj)
        {
            graph = Graph;
            return GetDistancesToExitPoints(obj);
        }
        /// <summary>
        /// Whether the reactor may stand at (x, 10, z) in the segment.
        /// </summary>
        public bool ReactorFits(int segment, int x, int z)
        {
            graph = Graph;
            return CheckReactorPos(Graph.FindRoom(segment), (new FixVector(x, 10, z), (short)segment));
        }
    }

    private static ILevel Load(LevelBuilder builder) => RandomizerTests.Read(new MemoryStream(builder.Build()));

    private static Side SideBetween(ILevel level, int a, int b) => RandomizerTests.WallBetween(level, a, b).Side;

    [Fact]
    public void DoorsSplitRoomsAndExitsAndDoorTriggerRoomsAreFound()
    {
        var builder = Levels.Row();
        builder.Trigger(5, 13, Levels.DoorTrigger, (7, builder.SideTo(7, 15)), (15, builder.SideTo(15, 7)));
        var level = Load(builder);

        var graph = new LevelGraph(level, false).Build();

        Assert.Equal(8, graph.rooms.Count);
        Assert.Same(graph.FindRoom(1), graph.FindRoom(3));
        Assert.NotSame(graph.FindRoom(3), graph.FindRoom(4));
        Assert.NotSame(graph.FindRoom(2), graph.FindRoom(11));
        Assert.Equal(14, graph.connections.Count);
        Assert.Equal(Room.LockType.Red, graph.FindConnection(SideBetween(level, 6, 7)).lock_);
        Assert.Equal(Room.LockType.Locked, graph.FindConnection(SideBetween(level, 8, 9)).lock_);
        Assert.Same(SideBetween(level, 8, 9), Assert.Single(graph.exits).Side);
        Assert.Same(SideBetween(level, 1, 0), Assert.Single(graph.secretExits).Side);
        Assert.Equal(2, graph.connectionsOpenedByReactor.Count);
        Assert.Same(graph.FindRoom(5), graph.FindConnection(SideBetween(level, 7, 15)).key);
        Assert.Null(graph.FindConnection(SideBetween(level, 3, 4)).key);
        Assert.Empty(graph.bossRooms);

        var boss = new LevelGraph(Load(Levels.Boss()), false).Build();
        Assert.Same(boss.FindRoom(30), Assert.Single(boss.bossRooms));

        // A block two segments wide is too narrow for a boss, though each segment has a neighbour
        // on one side.
        var narrow = new LevelBuilder("narrow");
        for (int x = 0; x < 2; x++)
            for (int y = 0; y < 3; y++)
                for (int z = 0; z < 4; z++)
                    narrow.Cube(x, y, z);
        Assert.Empty(new LevelGraph(Load(narrow.Object(Levels.Player, 0, 0)), false).Build().bossRooms);

        // A loop of four segments with a door inside it, and a door out: the inner door's
        // connections are dropped, and the edges keep only the way out and back.
        var loop = new LevelBuilder("loop");
        int[] s = [loop.Cube(0, 0, 0), loop.Cube(1, 0, 0), loop.Cube(1, 0, 1), loop.Cube(0, 0, 1), loop.Cube(0, 0, -1)];
        var looped = new LevelGraph(Load(loop.Door(s[0], s[3]).Door(s[0], s[4]).Object(Levels.Player, 0, s[0])), false).Build();
        Assert.Equal(2, looped.connections.Count);
        Assert.Equal([(0, 1), (1, 0)], looped.GetAllEdges().Order());
    }

    [Fact]
    public void PathsToExitsPassOnlyDoorsThatCanBeOpened()
    {
        int Paths(LevelBuilder builder)
        {
            var level = Load(builder);
            return new Probe(level).PathsToExits(level.Objects[0]).Count;
        }

        // From room A: three doors, each with a path to the exit and to the secret exit.
        Assert.Equal(6, Paths(Levels.Row()));
        // Locked, the door to room B leaves only the secret exit, from two of those doors.
        Assert.Equal(2, Paths(Levels.Row(middleDoorFlags: Levels.Locked)));
        // A trigger in closet A that opens it makes it passable again.
        var opened = Levels.Row(middleDoorFlags: Levels.Locked);
        opened.Trigger(11, 2, Levels.DoorTrigger, (3, opened.SideTo(3, 4)), (4, opened.SideTo(4, 3)));
        Assert.Equal(6, Paths(opened));
    }

    [Fact]
    public void ReactorSpotsNeedAWayInAndRoomAroundThem()
    {
        // A hall (0) and a dead end of three segments (1-3, z from 20 to 80) behind a door at
        // segment 1; an energy at (4, 10, 70) and a shield at (4, 10, 50).
        LevelBuilder DeadEnd(byte doorFlags)
        {
            var builder = new LevelBuilder("dead end");
            for (int z = 0; z < 4; z++)
                builder.Cube(0, 0, z);
            return builder.Door(0, 1, flags: doorFlags)
                .Object(Levels.Player, 0, 0).Object(Levels.Powerup, Levels.Energy, 3).Object(Levels.Powerup, Levels.Shield, 2);
        }
        var probe = new Probe(Load(DeadEnd(0)));

        Assert.True(probe.ReactorFits(3, 4, 70));   // at the far end, the rest of the room reachable around it
        Assert.False(probe.ReactorFits(2, 4, 50));  // in the middle, cutting the far end off from the door
        Assert.False(probe.ReactorFits(1, 4, 30));  // in the door's segment
        Assert.False(probe.ReactorFits(3, 12, 70)); // beside another object
        Assert.False(new Probe(Load(DeadEnd(Levels.Locked))).ReactorFits(3, 4, 70)); // behind a locked door with no key
    }

    [Fact]
    public void KeyConversionsMapColoursAndRefuseTheRest()
    {
        Assert.Equal(Room.LockType.Yellow, WallKeyFlags.Gold.AsLockType());
        Assert.Equal(WallKeyFlags.Gold, Room.LockType.Yellow.AsWallKey());
        Assert.Equal(WallKeyFlags.None, Room.LockType.Locked.AsWallKey());
        Assert.Throws<ArgumentException>(() => Room.LockType.Wall.AsWallKey());
        Assert.Throws<ArgumentException>(() => (WallKeyFlags.Blue | WallKeyFlags.Red).AsLockType());
    }
}
