/*
 * Runs the randomizer end to end on levels built in memory. Each test writes a level or HOG into
 * its own temporary folder, runs Randomizer.Run with Settings adjusted through a with expression
 * (or Program.Main through Start), and reads both files back through LevelFactory to compare
 * objects, walls, textures and mission text. Object indexes follow the order of Object calls in
 * Levels.Row: 0 is the player start, 2 the red key, 3 a robot carrying missiles and 6 the reactor.
 * Segment numbers follow the order of Cube calls, with the tunnel as 0 and the row as 1 to 10.
 */
using LibDescent.Data;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DescentRandomizer.Tests;

/// <summary>
/// One test per job, each through Randomizer.Run or the start, on levels that the tests build.
/// </summary>
public class RandomizerTests : IDisposable
{
    /// <summary>
    /// Results such as which doors change colour depend on the seed, so tests that assert them fix
    /// one.
    /// </summary>
    private const int Seed = 1;
    /// <summary>
    /// WallFlags with no bit set, compared with the Locked bit that Doors keeps.
    /// </summary>
    private const WallFlags Unlocked = 0;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder; Dispose
    /// deletes it along with all outputs and backups.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("Randomizer").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string PathOf(string file) => Path.Combine(dir, file);

    private string Write(string file, byte[] data)
    {
        File.WriteAllBytes(PathOf(file), data);
        return PathOf(file);
    }

    /// <summary>
    /// Disposes the stream after reading, so callers can pass File.OpenRead directly.
    /// </summary>
    internal static ILevel Read(Stream stream)
    {
        using (stream)
            return LevelFactory.CreateFromStream(stream);
    }

    /// <summary>
    /// Randomizes the level as level.rdl into out.rdl; gives the level before and after.
    /// </summary>
    private (ILevel before, ILevel after) Randomize(LevelBuilder level, int seed = Seed, Func<Settings, Settings> options = null)
    {
        // Each call overwrites level.rdl and writes out.rdl in the same folder, so a second call
        // in one test backs up the first output.
        string input = Write("level.rdl", level.Build());
        var settings = new Settings(input, seed, saveFile: PathOf("out.rdl"));
        // options receives the default Settings for this input and seed and returns the Settings
        // to run with.
        new Randomizer(options == null ? settings : options(settings)).Run();
        return (Read(File.OpenRead(input)), Read(File.OpenRead(PathOf("out.rdl"))));
    }

    /// <summary>
    /// Single throws unless exactly one side of a leads to b, so a missing or doubled connection
    /// fails here.
    /// </summary>
    internal static Wall WallBetween(ILevel level, int a, int b) => level.Segments[a].Sides.Single(side => side.ConnectedSegment == level.Segments[b]).Wall;

    /// <summary>
    /// Assumes the output keeps the input's objects first and in their order, with new objects
    /// appended after them.
    /// </summary>
    private static IEnumerable<LevelObject> Added(ILevel before, ILevel after) => after.Objects.Skip(before.Objects.Count);

    [Fact]
    public void DefaultRunMovesKeyReactorAndStartAndWritesOneLevelMission()
    {
        var (before, after) = Randomize(Levels.Row());

        foreach (int i in new[] { 0, 2, 6 }) // the player start, the red key, the reactor
        {
            // Each object must move, and only to a place that some input object held.
            Assert.NotEqual(before.Objects[i].Position, after.Objects[i].Position);
            Assert.Contains(after.Objects[i].Position, before.Objects.Select(obj => obj.Position));
        }
        // The reactor's new segment must be marked as the reactor segment.
        Assert.Equal(SegFunction.Reactor, after.Segments[after.Objects[6].Segnum].Function);
        // With default settings exactly one object is added: an invulnerability at the new player
        // start.
        var invulnerability = Assert.Single(Added(before, after));
        Assert.Equal((ObjectType.Powerup, Levels.Invulnerability), (invulnerability.Type, invulnerability.SubtypeID));
        Assert.Equal((after.Objects[0].Position, after.Objects[0].Segnum), (invulnerability.Position, invulnerability.Segnum));
        // The mission goes beside out.rdl as out.msn and lists the level under the input's file
        // name.
        Assert.Contains("num_levels = 1\nlevel.rdl\n", File.ReadAllText(PathOf("out.msn")));
    }

    [Fact]
    public void MissionBesideTheInputIsCopiedWithRandomInItsName()
    {
        File.WriteAllText(PathOf("level.msn"), "name = Built\ntype = normal\nnum_levels = 1\nlevel.rdl\n");

        Randomize(Levels.Row());

        // Only the name line changes, with -Random- placed before its value.
        Assert.Equal(["name = -Random- Built", "type = normal", "num_levels = 1", "level.rdl"], File.ReadAllLines(PathOf("out.msn")));
    }

    [Fact]
    public void MissionNameLineRule()
    {
        // The comment line is skipped although it contains name. The first other line with name
        // and = is changed and loses its leading spaces, and the later name line stays as it is.
        File.WriteAllText(PathOf("level.msn"), "; name = comment\n  zname=Built\nname = Other\n");

        Randomize(Levels.Row());

        Assert.Equal(["; name = comment", "zname=-Random- Built", "name = Other"], File.ReadAllLines(PathOf("out.msn")));
    }

    private string WriteHog(string file, params (string name, byte[] data)[] lumps)
    {
        var hog = new HOGFile();
        foreach (var (name, data) in lumps)
            hog.Lumps.Add(new HOGLump(name, data));
        using (var stream = File.Create(PathOf(file)))
            hog.Write(stream);
        return PathOf(file);
    }

    [Fact]
    public void HogLevelsAreRandomizedAndOtherLumpsKeptInOrder()
    {
        byte[] note = Encoding.ASCII.GetBytes("not a level");
        byte[] one = Levels.Row("one").Build(), two = Levels.Row("two").Build();
        // Non-level lumps sit before and after the levels, so both their order and their bytes are
        // checked.
        string input = WriteHog("game.hog", ("note.txt", note), ("level01.rdl", one), ("level02.rdl", two), ("end.txt", note));

        new Randomizer(new Settings(input, Seed, saveFile: PathOf("out.hog"))).Run();

        HOGFile hog;
        using (var stream = File.OpenRead(PathOf("out.hog")))
            hog = new HOGFile(stream);
        Assert.Equal(["note.txt", "level01.rdl", "level02.rdl", "end.txt"], hog.Lumps.Select(lump => lump.Name));
        Assert.Equal(note, hog.Lumps[0].Data);
        Assert.Equal(note, hog.Lumps[3].Data);
        foreach (var (index, original) in new[] { (1, one), (2, two) })
        {
            var before = Read(new MemoryStream(original));
            var after = Read(hog.GetLumpAsStream(index));
            Assert.Equal(before.LevelName, after.LevelName);
            Assert.Single(Added(before, after));
            Assert.NotEqual(before.Objects[0].Position, after.Objects[0].Position);
        }
        // The mission for a HOG lists 27 levels, though this HOG holds two, and names the first
        // level lump first.
        Assert.Contains("num_levels = 27\nlevel01.rdl\n", File.ReadAllText(PathOf("out.msn")));
    }

    [Fact]
    public void ExistingOutputIsKeptAsRbakThenRbak1()
    {
        // out.rdl already exists, so the first run keeps it as out.rdl.rbak. The second run finds
        // .rbak taken, keeps the first output as .rbak.1 and leaves .rbak alone.
        File.WriteAllText(PathOf("out.rdl"), "earlier");

        Randomize(Levels.Row());
        byte[] first = File.ReadAllBytes(PathOf("out.rdl"));
        Randomize(Levels.Row());

        Assert.Equal("earlier", File.ReadAllText(PathOf("out.rdl.rbak")));
        Assert.Equal(first, File.ReadAllBytes(PathOf("out.rdl.rbak.1")));
    }

    /// <summary>
    /// A level of which only the header and name are filled, as Descent 2 and D2X-XL levels are read.
    /// </summary>
    private static byte[] NamedLevel(int version, ushort gameVersion, int infoSize)
    {
        // A 20-byte header, infoSize bytes of info, and the five bytes of "name\n". Byte 12 holds
        // 20, so the info starts right after the header, and unset bytes stay 0.
        var data = new byte[20 + infoSize + 5];
        Encoding.ASCII.GetBytes("LVLP").CopyTo(data, 0);
        BitConverter.GetBytes(version).CopyTo(data, 4);
        BitConverter.GetBytes(20).CopyTo(data, 12);
        BitConverter.GetBytes((ushort)0x6705).CopyTo(data, 20);
        BitConverter.GetBytes(gameVersion).CopyTo(data, 22);
        BitConverter.GetBytes(infoSize).CopyTo(data, 24);
        Encoding.ASCII.GetBytes("name\n").CopyTo(data, 20 + infoSize);
        return data;
    }

    /// <summary>
    /// Console.Error is process-wide, and parallel runs are turned off for the assembly. The
    /// finally block restores it even when Main throws.
    /// </summary>
    private (int code, string error) Start(params string[] args)
    {
        var error = new StringWriter();
        var standardError = Console.Error;
        Console.SetError(error);
        try
        {
            return (Program.Main(args), error.ToString());
        }
        finally
        {
            Console.SetError(standardError);
        }
    }

    [Fact]
    public void DescentTwoD2XXLAndOtherFilesAreRefused()
    {
        // These version, game version and info size values give one level that is refused as
        // Descent 2 and one refused as D2X-XL, per the messages below.
        byte[] d2 = NamedLevel(7, 31, 143), xl = NamedLevel(27, 40, 171);
        string[] inputs =
        [
            Write("level.rl2", d2),
            Write("level.txt", Levels.Row().Build()),
            WriteHog("d2.hog", ("level.rl2", d2)),
            WriteHog("xl.hog", ("level.rl2", xl)),
        ];
        string[] messages = ["Descent 2 levels not yet supported", "Input file must be a standalone Descent level or HOG archive", "Descent 2 levels not yet supported", "D2X-XL levels not supported"];

        // inputs and messages pair up by index. A valid level under a .txt name is refused too, so
        // the extension decides the kind of input. Each refusal exits with 1, and after the loop
        // out.rdl must not exist.
        for (int i = 0; i < inputs.Length; i++)
        {
            var (code, error) = Start(inputs[i], "1", "--saveFile", PathOf("out.rdl"));
            Assert.Equal((1, messages[i]), (code, error.Trim()));
        }
        Assert.False(File.Exists(PathOf("out.rdl")));
    }


    /// <summary>
    /// The keys of the two walls of each door of the row, by the segments they join.
    /// </summary>
    private static Dictionary<(int, int), (WallKeyFlags, WallFlags)> Doors(ILevel level)
    {
        // Segment pairs from Levels.Row, where each m index is the segment number minus one: (0,1)
        // is the secret exit door, (3,4) the middle door, (6,7) the red door, (8,9) the locked
        // exit door, and (2,11), (5,13), (7,15) the closet doors of A, B and C.
        return new[] { (0, 1), (3, 4), (6, 7), (8, 9), (2, 11), (5, 13), (7, 15) }.ToDictionary(door => door, door =>
        {
            var (wall, opposite) = (WallBetween(level, door.Item1, door.Item2), WallBetween(level, door.Item2, door.Item1));
            // The two walls of a door must agree, so every change has to reach the opposite wall
            // too. Only the Locked bit is kept from the flags.
            Assert.Equal((wall.Keys, wall.Flags), (opposite.Keys, opposite.Flags));
            return (wall.Keys, wall.Flags & WallFlags.Locked);
        });
    }

    [Fact]
    public void DoorModeUnlockClearsKeysAndOpensLockedDoorsButDeadEnds()
    {
        var (_, after) = Randomize(Levels.Row(), options: s => s with { doorMode = Settings.DoorRandomizationMode.Unlock });

        var doors = Doors(after);
        // The red door and closet C's door open, while the exit door that the reactor opens stays
        // locked.
        Assert.Equal((WallKeyFlags.None, Unlocked), doors[(6, 7)]);
        Assert.Equal((WallKeyFlags.None, Unlocked), doors[(7, 15)]);
        Assert.Equal((WallKeyFlags.None, WallFlags.Locked), doors[(8, 9)]);
    }

    [Fact]
    public void DoorModeIncreaseColoursPlainDoorsAndKeepsTheRedOne()
    {
        // Tied to seed 2. Doors take only red, the one key colour in the level, and the red door
        // keeps it.
        var (_, after) = Randomize(Levels.Row(), seed: 2, options: s => s with { doorMode = Settings.DoorRandomizationMode.Increase });

        var doors = Doors(after);
        Assert.Equal((WallKeyFlags.Red, Unlocked), doors[(6, 7)]);
        Assert.True(doors.Count(door => door.Value.Item1 == WallKeyFlags.Red) > 1);
        Assert.All(doors.Values, door => Assert.Contains(door.Item1, new[] { WallKeyFlags.None, WallKeyFlags.Red }));
    }

    [Fact]
    public void DoorModeAllRecoloursTheRedDoorToo()
    {
        var (_, after) = Randomize(Levels.Row(), options: s => s with { doorMode = Settings.DoorRandomizationMode.All });

        // With seed 1, mode All leaves the red door with no key.
        Assert.Equal((WallKeyFlags.None, Unlocked), Doors(after)[(6, 7)]);
    }

    [Fact]
    public void LockDoorsLocksADoorThatBothSidesCanDoWithout()
    {
        var (before, after) = Randomize(Levels.Row(), options: s => s with { doorMode = Settings.DoorRandomizationMode.Increase, lockDoors = true });

        // At least one door that was unlocked in the input must be locked in the output.
        Assert.Contains(Doors(after), door => door.Value.Item2 == WallFlags.Locked && Doors(before)[door.Key].Item2 == Unlocked);
    }

    /// <summary>
    /// Row with a boss in room A, and two objects in the boss room to give it spots.
    /// </summary>
    private static LevelBuilder BossLevel() => Levels.Boss().Object(Levels.Powerup, Levels.Energy, 30).Object(Levels.Robot, 0, 31);

    [Fact]
    public void BossIsMovedIntoTheBossRoom()
    {
        var (_, after) = Randomize(BossLevel());

        // Object 10 is the boss added by Levels.Boss; it must land in the hall (17) or the boss
        // room (18-44).
        Assert.InRange(after.Objects[10].Segnum, 17, 44);
        Assert.Equal(Levels.Boss1, after.Objects[10].SubtypeID);

        // With no room big enough, any room with a way to an exit will do; closet C, opened from
        // outside only, has none.
        var row = Levels.Row().Object(Levels.Robot, Levels.Boss1, 2);
        // Closet B's wall gets a trigger that opens closet C's door from segment 7's side, so C
        // can only be opened from outside.
        row.Trigger(5, 13, Levels.DoorTrigger, (7, row.SideTo(7, 15)));
        var (before, small) = Randomize(row);
        // With no room large enough, the boss takes the place of some input object.
        Assert.Contains(small.Objects[10].Position, before.Objects.Select(obj => obj.Position));

        // So too when the boss room holds no spot for the boss.
        var (emptyBefore, empty) = Randomize(Levels.Boss());
        // Boss() without BossLevel's two extra objects gives the boss room no object to supply a
        // spot.
        Assert.Contains(empty.Objects[10].Position, emptyBefore.Objects.Select(obj => obj.Position));
    }

    [Fact]
    public void RandomizeObjectsChangesKindsButNotKeysOrBosses()
    {
        var (before, after) = Randomize(BossLevel(), options: s => s with { randomizeObjects = true });

        Assert.Equal(Levels.RedKey, after.Objects[2].SubtypeID);
        Assert.Equal(Levels.Boss1, after.Objects[10].SubtypeID);
        // Keys and bosses keep their subtype, and at least one other object changes.
        Assert.Contains(Enumerable.Range(1, before.Objects.Count - 1), i => before.Objects[i].SubtypeID != after.Objects[i].SubtypeID);
    }

    [Fact]
    public void RandomDropsGiveRobotsNewContentsInEverySpawnModeButLeaveKeys()
    {
        // Object 10 is a robot in closet A carrying the red key, and its drop must stay as it was.
        var level = Levels.Row().Object(Levels.Robot, 0, 12, Levels.Powerup, Levels.RedKey, 1);
        var (before, after) = Randomize(level, options: s => s with { randomDrops = true, spawnMode = Settings.SpawnPointMode.None });

        var robots = new[] { 3, 8 }.Select(i => (before: before.Objects[i], after: after.Objects[i])).ToList();
        // At least one of robots 3 and 8 gets new contents, and each carries nothing or 1 to 5
        // items.
        Assert.Contains(robots, robot => (robot.before.ContainsType, robot.before.ContainsId) != (robot.after.ContainsType, robot.after.ContainsId));
        Assert.All(robots, robot => Assert.True(robot.after.ContainsType == ObjectType.None || robot.after.ContainsCount is >= 1 and <= 5));
        Assert.Equal((ObjectType.Powerup, Levels.RedKey, (byte)1), (after.Objects[10].ContainsType, after.Objects[10].ContainsId, after.Objects[10].ContainsCount));
    }

    [Theory]
    [InlineData(Settings.SpawnPointMode.None, Settings.SpawnPointAddMode.Powerup)]
    [InlineData(Settings.SpawnPointMode.Remove, Settings.SpawnPointAddMode.Powerup)]
    [InlineData(Settings.SpawnPointMode.AddBasic, Settings.SpawnPointAddMode.Powerup)]
    [InlineData(Settings.SpawnPointMode.AddFromLevel, Settings.SpawnPointAddMode.Robot)]
    [InlineData(Settings.SpawnPointMode.AddFromAny, Settings.SpawnPointAddMode.Powerup | Settings.SpawnPointAddMode.Robot)]
    public void SpawnModes(Settings.SpawnPointMode mode, Settings.SpawnPointAddMode addMode)
    {
        // Adds player 1 in segment 3, player 2 in 6 and a coop start in 8, giving the three spawns
        // counted below; Skip(1) leaves out object 0, the single-player start.
        var level = Levels.Row().Object(Levels.Player, 1, 3).Object(Levels.Player, 2, 6).Object(Levels.Coop, 0, 8);

        // freeInvuln is off, so no invulnerability is among the added objects.
        var (before, after) = Randomize(level, options: s => s with { spawnMode = mode, addMode = addMode, freeInvuln = false });

        var spawns = after.Objects.Skip(1).Where(obj => obj.Type is ObjectType.PlayerStart or ObjectType.Coop).ToList();
        var added = Added(before, after).ToList();
        Assert.Equal(mode == Settings.SpawnPointMode.Remove ? 0 : 3, spawns.Count);
        if (mode is Settings.SpawnPointMode.None or Settings.SpawnPointMode.Remove)
        {
            // None keeps every object, and Remove takes out the three spawns and adds nothing.
            Assert.Equal(before.Objects.Count - (3 - spawns.Count), after.Objects.Count);
            return;
        }
        // Each add mode keeps the spawns and places one object at each, with the same position and
        // segment, in spawn order.
        Assert.Equal(spawns.Select(obj => (obj.Position, obj.Segnum)), added.Select(obj => (obj.Position, obj.Segnum)));
        // AddFromLevel takes robot kinds from the level, and this level's only robot kind is 0.
        Assert.All(added, obj => Assert.True(mode switch
        {
            Settings.SpawnPointMode.AddBasic => obj.Type == ObjectType.Powerup && ObjectFactory.basicPowerups.Contains((LevelGraph.PowerupType)obj.SubtypeID),
            Settings.SpawnPointMode.AddFromLevel => obj.Type == ObjectType.Robot && obj.SubtypeID == 0,
            _ => obj.Type == ObjectType.Powerup ? ObjectFactory.availablePowerups.Contains((LevelGraph.PowerupType)obj.SubtypeID)
                : obj.Type == ObjectType.Robot && ObjectFactory.availableRobots.Contains((LevelGraph.RobotType)obj.SubtypeID),
        }));
    }

    [Fact]
    public void StartRunsTheOptionsGivenAndFreeInvulnOffAddsNothing()
    {
        string input = Write("level.rdl", Levels.Row().Build());

        // Exit code 0 and nothing on the error stream; with freeInvuln false the object count
        // stays the same.
        Assert.Equal((0, ""), Start(input, "1", "--saveFile", PathOf("out.rdl"), "--freeInvuln", "false"));

        Assert.Equal(Read(File.OpenRead(input)).Objects.Count, Read(File.OpenRead(PathOf("out.rdl"))).Objects.Count);
    }

    [Fact]
    public void StartReadsEveryOptionAndRefusesBadArguments()
    {
        // Input and seed alone give the default Settings, and record equality compares every
        // field.
        Assert.Equal(new Settings("in.rdl", 5), Program.ParseArguments(["in.rdl", "5"]));
        // Positional arguments follow the Settings constructor order. --lockDoors,
        // --randomizeObjects, --randomDrops, --tryLevel7Hack and --debug take no value,
        // --freeInvuln takes true or false, and --addMode takes a comma list.
        Assert.Equal(new Settings("in.hog", -3, Settings.DoorRandomizationMode.Unlock, true, true, true, Settings.SpawnPointMode.AddFromAny,
            Settings.SpawnPointAddMode.Powerup | Settings.SpawnPointAddMode.Robot, false, "out.hog", true, true),
            Program.ParseArguments(["in.hog", "-3", "--doorMode", "Unlock", "--lockDoors", "--randomizeObjects", "--randomDrops", "--spawnMode", "AddFromAny",
                "--addMode", "Powerup,Robot", "--freeInvuln", "false", "--saveFile", "out.hog", "--tryLevel7Hack", "--debug"]));

        // In order: no arguments, no seed, a seed that isn't a number, an option without its
        // value, an enum given as a number, a bool other than true or false, and an unknown
        // option. Each exits with 2 and prints usage.
        string[][] bad = [[], ["in.rdl"], ["in.rdl", "x"], ["in.rdl", "1", "--doorMode"], ["in.rdl", "1", "--doorMode", "2"], ["in.rdl", "1", "--freeInvuln", "maybe"], ["in.rdl", "1", "--other"]];
        foreach (string[] args in bad)
        {
            var (code, error) = Start(args);
            Assert.Equal(2, code);
            Assert.StartsWith("Usage:", error);
        }
    }

    [Fact]
    public void Level7HackOpensTheLockedExitDoorOfMercuryCore()
    {
        var level = new LevelBuilder("Mercury core");
        // Segments 0 to 594 form a corridor behind the start, so the first m cube is segment 595,
        // as checked below.
        for (int z = -595; z < 0; z++)
            level.Cube(0, 0, z);
        int[] m = Enumerable.Range(0, 6).Select(z => level.Cube(0, 0, z)).ToArray();
        int closet = level.Cube(1, 0, 4), end = level.Cube(2, 0, 4);
        // The locked exit door joins 594 and 595, with the exit trigger on 595's side.
        level.Door(594, m[0], flags: Levels.Locked).Trigger(m[0], 594, Levels.ExitTrigger).Door(m[2], m[3]).Door(m[4], closet)
            .Object(Levels.Player, 0, m[0]).Object(Levels.Powerup, Levels.Energy, m[1]).Object(Levels.Powerup, Levels.Shield, m[2])
            .Object(Levels.Reactor, 0, m[4]).Object(Levels.Powerup, Levels.Energy, m[5]).Object(Levels.Hostage, 0, end);

        var (_, after) = Randomize(level, options: s => s with { tryLevel7Hack = true });

        Assert.Equal(595, m[0]);
        // Side 5 is the front, one step along -z, so it faces 594; it must still be a door, now
        // unlocked.
        Assert.Equal(WallType.Door, after.Segments[595].Sides[5].Wall.Type);
        Assert.False(after.Segments[595].Sides[5].Wall.Flags.HasFlag(WallFlags.Locked));
    }

    [Fact]
    public void DebugPaintsEachRoomAndMarksTheCriticalDoors()
    {
        var (_, after) = Randomize(Levels.Row(), options: s => s with { debug = true });

        // Reads after each time it is called, so after the reassignment below it looks at the
        // second level.
        int Texture(int segment) => after.Segments[segment].Sides[(int)SegSide.Left].BaseTextureIndex;
        Assert.Equal(Texture(1), Texture(3));
        // Segments 0, 1, 4, 7, 9, 11, 13 and 15 lie in eight rooms: the two tunnels, rooms A, B
        // and C, and the three closets. Each room gets its own texture from 5 to 12.
        Assert.Equal(8, new[] { 0, 1, 4, 7, 9, 11, 13, 15 }.Select(Texture).Where(texture => texture is >= 5 and < 13).Distinct().Count());
        // Door clips are only 10 and 22, and both occur; the second level shows that 22 marks
        // doors off the chosen path.
        var clips = after.Segments.SelectMany(segment => segment.Sides).Where(side => side.Wall?.Type == WallType.Door).Select(side => side.Wall.DoorClipNumber).ToList();
        Assert.Contains((byte)10, clips);
        Assert.Contains((byte)22, clips);
        Assert.All(clips, clip => Assert.True(clip is 10 or 22));

        // With the reactor too far from the exit door to be placed, no path is chosen: every door
        // gets the clip of a door off the path.
        var row = new LevelBuilder("far");
        // A corridor of 112 segments, with the locked exit door between 1 and 0, the start at 102
        // and the reactor at 107, far from that door.
        for (int z = 0; z < 112; z++)
            row.Cube(0, 0, z);
        row.Door(1, 0, flags: Levels.Locked).Trigger(1, 0, Levels.ExitTrigger).Door(100, 101).Door(105, 106)
            .Object(Levels.Player, 0, 102).Object(Levels.Powerup, Levels.Energy, 103).Object(Levels.Powerup, Levels.Shield, 104)
            .Object(Levels.Reactor, 0, 107).Object(Levels.Robot, 0, 108).Object(Levels.Powerup, Levels.Energy, 110);
        row.ReactorTargets.AddRange([(1, row.SideTo(1, 0)), (0, row.SideTo(0, 1))]);
        (_, after) = Randomize(row, options: s => s with { debug = true });
        Assert.All(after.Segments.SelectMany(segment => segment.Sides).Where(side => side.Wall?.Type == WallType.Door), side => Assert.Equal(22, side.Wall.DoorClipNumber));
        // The corridor's two ends, separated by doors, fall in different rooms.
        Assert.NotEqual(Texture(0), Texture(111));
    }

    [Fact]
    public void SameSeedGivesTheSameOutputAndTheLogRecordsTheRun()
    {
        Randomize(Levels.Row(), seed: 7);
        byte[] first = File.ReadAllBytes(PathOf("out.rdl"));
        // Two runs with seed 7 must give identical bytes.
        Randomize(Levels.Row(), seed: 7);

        Assert.Equal(first, File.ReadAllBytes(PathOf("out.rdl")));
        // The log is read from the working folder, not the temporary one, and the completion line
        // starts with the level name, built.
        string[] log = File.ReadAllLines("randomizer.log");
        Assert.Contains("Random seed 7", log);
        Assert.Contains("built: Randomization complete", log);
    }
}
