/*
 * Randomizes one Descent 1 level in place, working on a room and connection graph built from it.
 * Execute shuffles the graph, then reassigns door keys and locks. It moves the boss or reactor to
 * fix a goal room and a critical path, and picks a player start room that can reach the goal. It
 * then floods outward from the start to place each key object where it can be reached before the
 * doors it opens. Last, it places the remaining objects, rerolls powerup and robot types and
 * drops, adds or removes objects at spawn points, and adds optional freebies and debug markers.
 * Inherited fields (graph, random, settings, level) carry state between steps, and the graph must
 * be built before Execute runs.
 */
using LibDescent.Data;

namespace DescentRandomizer;

/// <summary>
/// Descent 1 rules on top of the shared Logic base; the only entry point is Execute, with TryL7Hack
/// as an optional pre-step.
/// </summary>
internal class D1Logic : Logic
{
    /// <summary>
    /// Hides the base field with a typed view; the cast needs base.level to hold a D1Level, which
    /// the constructor guarantees by passing one.
    /// </summary>
    private new D1Level level { get { return (D1Level)base.level; } set { base.level = value; } }

    public D1Logic(Settings settings, D1Level level) : base(settings, level)
    {
        // The graph is built once here with the Descent 1 flag; every later step in Execute reads
        // and mutates this same graph.
        graph = new LevelGraph(level, isD2: false).Build();
    }

    /// <summary>
    /// Runs the whole pipeline in a fixed order, because each stage relies on locks, rooms and
    /// spawns left by the one before. It throws when no start room can reach the goal.
    /// </summary>
    public override void Execute()
    {
        // Runs before any shuffling or key bookkeeping, so the exit door's adjusted lock is
        // already in place when keys and doors are examined.
        if (settings.tryLevel7Hack)
        {
            TryL7Hack();
        }

        // Shuffle containers
        graph.rooms.Shuffle(random);
        // Shuffling here makes later "first element" picks random, such as objectPositions[0] in
        // path checks and First() over connections.
        graph.robots.Shuffle(random);
        graph.bossRooms.Shuffle(random);
        foreach (Room room in graph.rooms)
        {
            room.connections.Shuffle(random);
            room.objectPositions.Shuffle(random);
        }

        // This is only a fallback goal; the boss or reactor branch below replaces it with the room
        // that holds the boss or the reactor.
        Room goalRoom = graph.FindRoom(graph.exits[0].Side.Segment); // By default, connections to the exit will use this Room as their key
        List<Room> criticalRooms = null;
        List<Connection> criticalConnections = null;

        // Clears every reactor mark so that only the segment where a reactor gets placed below is
        // marked again.
        foreach (Segment seg in level.Segments)
        {
            if (seg.Function == SegFunction.Reactor) seg.Function = SegFunction.None;
        }

        // Maps each key colour to the level objects that provide it; a colour is present only if
        // at least one such object exists.
        Dictionary<Room.LockType, List<LevelObject>> keyObjects = new();

        void AddKeyObject(Room.LockType key, LevelObject obj)
        {
            if (!keyObjects.ContainsKey(key))
            {
                keyObjects[key] = new();
            }
            keyObjects[key].Add(obj);
        }

        // A key is either a key powerup or a robot that carries at least one powerup of a key
        // type.
        foreach (LevelObject obj in level.Objects)
        {
            // -1 means "no powerup here"; the >= 0 test below then skips objects that neither are
            // nor carry a powerup.
            sbyte powerupKeyID = -1;
            if (obj.Type == ObjectType.Powerup)
            {
                powerupKeyID = (sbyte)obj.SubtypeID;
            }
            else if (obj.Type == ObjectType.Robot && obj.ContainsCount > 0 && obj.ContainsType == ObjectType.Powerup)
            {
                powerupKeyID = (sbyte)obj.ContainsId;
            }

            if (powerupKeyID >= 0)
            {
                if (powerupKeyID == (sbyte)LevelGraph.PowerupType.BlueKey)
                {
                    AddKeyObject(Room.LockType.Blue, obj);
                }
                else if (powerupKeyID == (sbyte)LevelGraph.PowerupType.RedKey)
                {
                    AddKeyObject(Room.LockType.Red, obj);
                }
                else if (powerupKeyID == (sbyte)LevelGraph.PowerupType.YellowKey)
                {
                    AddKeyObject(Room.LockType.Yellow, obj);
                }
            }
        }

        // A keyed door whose colour has no key object in the level becomes a plain locked door.
        // For example, in a level with only blue key objects, any red door turns into a locked
        // door with no key flags. Without this, a door could need a key that can never be picked
        // up.
        foreach (Connection conn in graph.connections)
        {
            if (conn.side.Wall.Keys != WallKeyFlags.None)
            {
                if (!keyObjects.ContainsKey(conn.lock_))
                {
                    conn.lock_ = Room.LockType.Locked;
                    conn.side.Wall.Keys = WallKeyFlags.None;
                    conn.side.Wall.Flags |= WallFlags.Locked;
                }
            }
        }
        // The colours actually obtainable in this level; the key search below places exactly one
        // object for each entry.
        List<Room.LockType> keys = keyObjects.Keys.ToList();

        if (settings.doorMode != Settings.DoorRandomizationMode.None)
        {
            // Get list of "traditional" door types
            var doorKeys = new List<WallKeyFlags> { WallKeyFlags.None, WallKeyFlags.None, WallKeyFlags.None, WallKeyFlags.Blue, WallKeyFlags.Gold, WallKeyFlags.Red }
                .ConvertAll(key =>
                {
                    // Colours with no key object turn into None, so the pool is weighted toward
                    // plain doors. With only blue present, the pool becomes five None and one
                    // Blue, so each draw gives Blue 1 time in 6.
                    if (keys.Contains(Utils.AsLockType(key))) return key;
                    else return WallKeyFlags.None;
                });
            if (settings.doorMode == Settings.DoorRandomizationMode.Increase)
            {
                // One extra None entry; with all three colours present, a draw is coloured 3 times
                // in 7 instead of 3 in 6.
                doorKeys.Add(WallKeyFlags.None);
            }

            // Holds both directions of each door, so a door pair is processed once even though
            // graph.connections lists each side separately.
            HashSet<Connection> visitedConnections = new();
            // Add blue/red/yellow doors
            foreach (Connection conn in graph.connections.Where(conn => conn.lock_ != Room.LockType.Wall))
            {
                if (visitedConnections.Contains(conn)) continue;
                // The connection on the other side of the same door; both must be kept in step,
                // because the key search walks connections one way.
                Connection oppConn = graph.FindConnection(conn.side.GetJoinedSide());
                visitedConnections.Add(oppConn);
                visitedConnections.Add(conn);
                Wall wall = conn.side.Wall;
                // Unlock mode strips key requirements from every door. It lifts the Locked flag
                // only when both end rooms have more than one connection or an object position, so
                // a door into an empty dead-end room stays as it was.
                if (settings.doorMode == Settings.DoorRandomizationMode.Unlock)
                {
                    wall.Keys = WallKeyFlags.None;
                    wall.OppositeWall.Keys = WallKeyFlags.None;
                    if ((conn.start.connections.Count > 1 || conn.start.objectPositions.Count > 0) && (conn.end.connections.Count > 1 || conn.end.objectPositions.Count > 0))
                    {
                        wall.Flags &= ~WallFlags.Locked;
                        wall.OppositeWall.Flags &= ~WallFlags.Locked;
                    }
                    continue;
                }
                // Takes the higher numeric lock of the two directions, so both sides agree on one
                // lock. A Locked result leaves the wall key flags unchanged.
                Room.LockType doorLock = (Room.LockType)Math.Max((byte)conn.lock_, (byte)oppConn.lock_);
                if (doorLock != Room.LockType.Locked)
                {
                    wall.Keys = doorLock.AsWallKey();
                    oppConn.side.Wall.Keys = doorLock.AsWallKey();
                    conn.lock_ = doorLock;
                    oppConn.lock_ = doorLock;
                }
                // The same dead-end test: a door into a room with one connection and no object
                // positions is not rerolled.
                if ((conn.start.connections.Count > 1 || conn.start.objectPositions.Count > 0) && (conn.end.connections.Count > 1 || conn.end.objectPositions.Count > 0))
                {
                    // A door flagged Locked is rerolled only when a coloured key is drawn; an
                    // unlocked door is rerolled on any draw.
                    var keyInGraph = doorKeys.ChooseRandom(random);
                    if ((keyInGraph != WallKeyFlags.None) || (!wall.Flags.HasFlag(WallFlags.Locked) && !wall.OppositeWall.Flags.HasFlag(WallFlags.Locked)))
                    {
                        // Taken before any change: true when either side of the door was Locked
                        // and has a key room. It is used at the end of this block to reveal the
                        // door on the automap.
                        bool shouldUnlock = (conn.key != null || oppConn.key != null) && (conn.lock_ == Room.LockType.Locked || oppConn.lock_ == Room.LockType.Locked);
                        // All mode overwrites every eligible door, even with None, which leaves it
                        // keyless and unlocked. Other modes only overwrite doors that have no key
                        // flag yet.
                        if (settings.doorMode == Settings.DoorRandomizationMode.All || wall.Keys == WallKeyFlags.None)
                        {
                            conn.lock_ = keyInGraph.AsLockType();
                            oppConn.lock_ = keyInGraph.AsLockType();
                            wall.Keys = keyInGraph;
                            wall.OppositeWall.Keys = keyInGraph;
                            wall.Flags &= ~WallFlags.Locked;
                            wall.OppositeWall.Flags &= ~WallFlags.Locked;
                        }
                        // Half the time, try turning this door into a locked wall. Both
                        // connections are set Locked at once, so the path searches below treat the
                        // door as closed.
                        if (settings.lockDoors && conn.lock_ != Room.LockType.Locked && oppConn.lock_ != Room.LockType.Locked && random.NextDouble() < 0.5)
                        {
                            bool shouldLock;
                            Room.LockType oldLock1 = conn.lock_;
                            Room.LockType oldLock2 = oppConn.lock_;
                            conn.lock_ = Room.LockType.Locked;
                            oppConn.lock_ = Room.LockType.Locked;
                            // Each count is 0 or 1: 1 when the room has a door onto an exit, which
                            // then requires one more separate path before locking.
                            int startExitCount = 0;
                            int endExitCount = 0;
                            HashSet<Connection> visitedPathConnections = new();
                            try
                            {
                                foreach (var conn2 in conn.start.connections)
                                {
                                    if (graph.exits.Contains(conn2.side.Wall)) 
                                    { 
                                        startExitCount = 1;
                                        break;
                                    }
                                }
                                if (conn.start.objectPositions.Count > 0)
                                {
                                    // Lists paths from the start room's first position (random
                                    // after the shuffle) toward the exit points; each item carries
                                    // a distance and a (rooms, connections) path.
                                    var pathsToExit = GetDistancesToExitPoints(conn.start.objectPositions[0]);
                                    // Drops a path if any of its connections equals the first
                                    // connection of an earlier path. Each path, kept or dropped,
                                    // records its own first connection. Paths that reuse an
                                    // earlier route's first door therefore don't count as separate
                                    // ways out.
                                    foreach (var path in pathsToExit.ToList())
                                    {
                                        foreach (var conn2 in path.Item2.Item2)
                                        {
                                            if (visitedPathConnections.Contains(conn2))
                                            {
                                                pathsToExit.Remove(path);
                                                break;
                                            }
                                        }
                                        // First() throws on an empty connection list; the catch
                                        // below turns that into "don't lock".
                                        visitedPathConnections.Add(path.Item2.Item2.First());
                                    }

                                    // Example: a start room beside an exit has startExitCount 1,
                                    // so locking needs at least two surviving paths.
                                    shouldLock = pathsToExit.Count > startExitCount;
                                }
                                else
                                {
                                    // A room with no object position can't be path-checked, so the
                                    // door is left open.
                                    shouldLock = false;
                                }
                                if (shouldLock)
                                {
                                    foreach (var conn2 in conn.end.connections)
                                    {
                                        if (graph.exits.Contains(conn2.side.Wall)) 
                                        { 
                                            endExitCount = 1;
                                            break;
                                        }
                                    }
                                    if (conn.end.objectPositions.Count > 0)
                                    {
                                        // Cleared so that the end room's routes are judged on
                                        // their own, not against the start room's first
                                        // connections.
                                        visitedPathConnections.Clear();
                                        var pathsToExit = GetDistancesToExitPoints(conn.end.objectPositions[0]);
                                        foreach (var path in pathsToExit.ToList())
                                        {
                                            foreach (var conn2 in path.Item2.Item2)
                                            {
                                                if (visitedPathConnections.Contains(conn2))
                                                {
                                                    pathsToExit.Remove(path);
                                                    break;
                                                }
                                            }
                                            visitedPathConnections.Add(path.Item2.Item2.First());
                                        }

                                        // Both rooms must keep more routes to an exit than their
                                        // exit count, or the lock is refused.
                                        shouldLock &= pathsToExit.Count > endExitCount;
                                    }
                                    else
                                    {
                                        shouldLock = false;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Any failure during the path search cancels the lock instead of
                                // aborting the level.
                                shouldLock = false;
                            }
                            // Commits the lock to both walls; key flags are cleared, since a
                            // locked wall needs no key.
                            if (shouldLock)
                            {
                                conn.lock_ = Room.LockType.Locked;
                                oppConn.lock_ = Room.LockType.Locked;
                                wall.Flags |= WallFlags.Locked;
                                wall.Keys = WallKeyFlags.None;
                                wall.OppositeWall.Flags |= WallFlags.Locked;
                                wall.OppositeWall.Keys = WallKeyFlags.None;
                            }
                            else
                            {
                                // Only the connections were changed tentatively, so restoring the
                                // two old locks undoes the trial completely.
                                conn.lock_ = oldLock1;
                                oppConn.lock_ = oldLock2;
                            }
                        }
                        // A door that was Locked with a key room and now carries a colour lock on
                        // both sides (neither Locked nor None) is made visible on the automap.
                        if (shouldUnlock && conn.lock_ != Room.LockType.Locked && oppConn.lock_ != Room.LockType.Locked && conn.lock_ != Room.LockType.None && oppConn.lock_ != Room.LockType.None)
                        {
                            wall.Flags &= ~WallFlags.HiddenAutomap;
                            wall.OppositeWall.Flags &= ~WallFlags.HiddenAutomap;
                        }
                    }
                }
            }
        }

        if (graph.bosses.Count > 0)
        {
            // Boss branch: boss position, goal room and critical path come from here, and the
            // reactor branch is skipped.
            Randomizer.Log(level.LevelName + ": Detected boss level");
            List<Room> bossRooms;
            // Boss rooms are used only when one of them has a spot to put a boss at.
            if (graph.bossRooms.Any(room => room.objectPositions.Count > 0))
            {
                bossRooms = graph.bossRooms;
            }
            else
            {
                // Fallback when no boss room has a free position: every room becomes a candidate.
                bossRooms = graph.rooms.ToList();
            }
            List<(Room, (List<Room>, List<Connection>))> candidateDoorPairs = new();
            // Iterates a copy because rooms are removed inside the loop. When bossRooms is
            // graph.bossRooms, those removals shrink the graph's own list.
            foreach (Room room in bossRooms.ToList())
            {
                var finalCandidatePairs = new List<(Room, (List<Room>, List<Connection>))>();
                foreach (var doorConn in room.connections)
                {
                    (FixVector, short) doorPosition = (doorConn.side.Center, (short)level.Segments.IndexOf(doorConn.side.Segment));
                    // Paths start from the door's centre, paired with its segment index, so each
                    // candidate pair is a (room, path to exit) reachable through that door.
                    var candidatePairs = GetDistancesToExitPoints(doorPosition);
                    // MAX_EXIT_DISTANCE is the path length limit for a usable boss approach; a room
                    // with no door inside that limit is dropped from the boss room list.
                    foreach (var pair in candidatePairs.Where(path => path.Item1 < MAX_EXIT_DISTANCE).ToList())
                    {
                        finalCandidatePairs.Add((room, pair.Item2));
                    }
                }
                if (finalCandidatePairs.Count == 0)
                {
                    bossRooms.Remove(room);
                }
                foreach (var candidatePair in finalCandidatePairs)
                {
                    candidateDoorPairs.Add(candidatePair);
                }
            }
            // Random order means that, when rooms run short, no boss is favoured by its fixed
            // position in the list.
            graph.bosses.Shuffle(random);
            // Place bosses in the level
            foreach (LevelObject boss in graph.bosses)
            {
                // Up to ATTEMPTS random tries find a boss room with a free position; if none turns
                // up, that boss stays where it was.
                for (int x = 0; x < ATTEMPTS; x++)
                {
                    // Picking at random and retrying lets rooms without a free position be skipped
                    // without scanning the list.
                    Room room = bossRooms.ChooseRandom(random);
                    if (room.objectPositions.Count > 0)
                    {
                        var pos = room.objectPositions.ChooseRandom(random);
                        PlaceObject(boss, ref pos);
                        break;
                    }
                }
            }

            // Takes the boss with the highest index in level.Objects. Because the maximum starts
            // at 0, index 0 is chosen when no boss has a higher index.
            int maxBossIndex = 0;
            foreach (var boss in graph.bosses)
            {
                maxBossIndex = Math.Max(maxBossIndex, level.Objects.IndexOf(boss));
            }

            // Choose a room + access point that's the correct distance from the deepest boss
            var deepestBoss = level.Objects[maxBossIndex];
            short bossSegNum = deepestBoss.Segnum;
            // The goal becomes the deepest boss's room, and the critical path is picked at random
            // from the candidate door paths of that room.
            goalRoom = graph.FindRoom(bossSegNum);
            (criticalRooms, criticalConnections) = candidateDoorPairs.Where(poss => poss.Item1 == goalRoom).ToList().ChooseRandom(random).Item2;
            // Empties the boss list once the bosses are placed, so later steps no longer see them
            // in it.
            graph.bosses.Clear();
        }
        else
        {
            Randomizer.Log(level.LevelName + ": Detected reactor level");
            // Reactor branch: each reactor tries rooms in random order, and every successful
            // placement overwrites goalRoom and the critical path, so the last reactor placed
            // decides the goal.
            var remainingReactors = graph.reactors.ToList();
            var remainingRooms = graph.rooms.ToList();
            bool success = false;
            foreach (var reactor in remainingReactors)
            {
                success = false;
                remainingRooms.Shuffle(random);
                foreach (var room in remainingRooms)
                {
                    if (room.objectPositions.Count == 0)
                    {
                        continue;
                    }
                    // Positions of existing reactor-trigger objects inside this room. The query is
                    // deferred, so it is rerun on each Contains call.
                    var vanilla = from obj in level.Objects
                                  where obj.Type == ObjectType.ReactorTrigger
                                  where room.FindPositionPair(obj.Position) != null
                                  select (obj.Position, obj.Segnum);
                    // New positions come first in random order and the existing trigger positions
                    // are appended last, so they are tried only as a fallback.
                    var posOptions = room.objectPositions.Where(pos => !vanilla.Contains(pos)).ToList();
                    posOptions.Shuffle(random);
                    foreach (var pos in vanilla)
                    {
                        posOptions.Add(pos);
                    }
                    (FixVector, short) posPair = default;
                    (List<Room>, List<Connection>) reactorPath = default;
                    foreach (var pos in posOptions)
                    {
                        // Existing trigger positions skip CheckReactorPos; any other position must
                        // pass it.
                        if (vanilla.Contains(pos) || CheckReactorPos(room, pos))
                        {
                            // This limit is inclusive here, unlike the strict limit used for boss
                            // doors.
                            var paths = GetDistancesToExitPoints(pos).Where(pair => pair.Item1 <= MAX_EXIT_DISTANCE);
                            if (paths.Count() != 0)
                            {
                                success = true;
                                posPair = pos;
                                reactorPath = paths.ToList().ChooseRandom(random).Item2;
                                break;
                            }
                        }
                    }
                    if (success)
                    {
                        PlaceObject(reactor, ref posPair);
                        // Removed from graph.reactors so the reactor is not placed again later;
                        // the loop iterates a copy, so removing here is allowed.
                        graph.reactors.Remove(reactor);
                        level.Segments[posPair.Item2].Function = SegFunction.Reactor; // Necessary for reactor triggers to function properly
                        goalRoom = room;
                        (criticalRooms, criticalConnections) = reactorPath;
                        // Logs the chosen path's size; criticalRooms is only set here or in the
                        // boss branch and may stay null if nothing was placed.
                        Randomizer.Log($"{level.LevelName}: Chosen path has {criticalRooms.Count} rooms and {criticalConnections.Count} connections");
                        break;
                    }
                }
                if (!success)
                {
                    Randomizer.Log(level.LevelName + ": Failed to place a reactor!");
                }
            }
            
        }

        // A new shuffle means the start-room candidates below come in random order.
        graph.rooms.Shuffle(random);
        // A usable door is one that is not a solid wall and is still in the graph.
        Func<Connection, bool> connPredicate = conn => conn.lock_ != Room.LockType.Wall && graph.connections.Contains(conn);
        // Candidates have at least two positions, are not the goal, have a usable door, and have a
        // path from that door to the goal's first usable door. If the goal room has no usable
        // door, First() throws here.
        List<Room> candidateRooms = graph.rooms.Where(room => room.objectPositions.Count >= 2 && room != goalRoom).Where(room => room.connections.FindAll(conn => connPredicate(conn)).Count > 0
            && graph.PathBetweenConnections(room.connections.First(connPredicate), goalRoom.connections.First(connPredicate)).Item2.Count > 0).ToList();
        Room playerRoom = null;
        // A single-room level starts in that room and leaves its spawn where it was.
        if (graph.rooms.Count == 1)
        {
            playerRoom = graph.rooms[0];
        }
        else
        {
            foreach (Room room in candidateRooms)
            {
                // Stricter than before: a Locked door also counts when it has a key room.
                connPredicate = conn => conn.lock_ != Room.LockType.Wall && (conn.lock_ != Room.LockType.Locked || conn.key != null) && graph.connections.Contains(conn);
                Connection goalConn = goalRoom.connections.FirstOrDefault(connPredicate, null);
                // Fallback: a goal door whose opposite-side connection passes the test, for a goal
                // reachable only from the far side.
                if (goalConn == null) goalConn = goalRoom.connections.FirstOrDefault(conn => connPredicate(graph.FindConnection(conn.side.GetJoinedSide())), null);
                Connection startConn = room.connections.FirstOrDefault(connPredicate, null);
                // If no goal door works, no candidate can succeed, so the search stops and the
                // throw below follows.
                if (goalConn == null)
                {
                    break; // Whatever happened, nowhere is safe!
                }
                if (startConn != null && graph.PathBetweenConnections(startConn, goalConn).Item2.Count != 0)
                {
                    var pos = room.objectPositions.ChooseRandom(random);
                    // Moves the first entry of graph.spawns into the chosen room and drops it from
                    // the list, so later spawn handling doesn't move it again.
                    PlaceObject(graph.spawns[0], ref pos);
                    graph.spawns.RemoveAt(0);
                    playerRoom = room;
                    break;
                }
            }
        }
        if (playerRoom == null)
        {
            // Aborts randomizing this level; nothing later can run without a start room.
            throw new Exception("No player room found");
        }
        // Perform a search to put the keys in the game
        List<Room> safeRooms = new();
        List<Room> keyRooms = new();
        List<(Room, Connection)> connPairs = new();
        List<Connection> unlockedConnections = new();
        HashSet<Room.LockType> collectedKeys = new();
        HashSet<Room> usedRooms = new();
        // Random key order decides which colour is placed first, nearest the start.
        keys.Shuffle(random);
        Room currentRoom = playerRoom;
        Randomizer.Log($"{level.LevelName}: Found {keys.Count} keys");
        for (int i = 0; i < keys.Count; i++)
        {
            var key = keys[i];
            // Flood fill, capped at the room count. Each pass marks currentRoom safe and queues
            // the rooms beyond its openable doors.
            for (int j = 0; j < graph.rooms.Count; j++)
            {
                if (currentRoom == null)
                {
                    break;
                }
                safeRooms.Add(currentRoom);
                keyRooms.Remove(currentRoom);
                connPairs.RemoveAll(pair => pair.Item1 == currentRoom);
                foreach (var conn in currentRoom.connections)
                {
                    // Skips rooms already queued or reached, and solid walls.
                    if (!(keyRooms.Contains(conn.end) || safeRooms.Contains(conn.end) || conn.lock_ == Room.LockType.Wall))
                    {
                        // The door is open, or its colour was already placed, so the far room is
                        // reachable now.
                        if (conn.lock_ == Room.LockType.None || collectedKeys.Contains(conn.lock_))
                        {
                            keyRooms.Add(conn.end);
                        }
                        else if (conn.lock_ == Room.LockType.Locked && conn.key != null)
                        {
                            unlockedConnections.Add(conn);
                        }
                        else if (conn.lock_ != Room.LockType.Locked)
                        {
                            connPairs.Add((conn.end, conn));
                        }
                    }
                }

                // Takes the oldest queued room first, so the flood spreads breadth-first.
                if (keyRooms.Count > 0)
                {
                    currentRoom = keyRooms[0];
                    keyRooms.RemoveAt(0);
                }
                else
                {
                    break;
                }
            }
            // Unlock special doors
            while (unlockedConnections.Count > 0)
            {
                // Repeats until a pass frees nothing, because a newly safe room can be the key
                // room of another Locked door. Rooms freed here join safeRooms without being
                // expanded.
                var count = 0;
                foreach (var conn in unlockedConnections.ToList())
                {
                    if (safeRooms.Contains(conn.key))
                    {
                        count++;
                        safeRooms.Add(conn.end);
                        unlockedConnections.Remove(conn);
                    }
                }
                if (count == 0)
                {
                    break;
                }
            }
            // Move non key rooms to key rooms
            if (usedRooms.Count == 0)
            {
                // Runs until a key has actually been placed; a key that finds no room leaves
                // usedRooms empty, so this runs again for the next key.
                List<Room.LockType> matchedKeys = new();
                foreach (var room in safeRooms)
                {
                    foreach (var conn in room.connections)
                    {
                        // Gathers the colours of doors leading out of the reached area, which are
                        // the only doors a key placed now can help open.
                        if (conn.lock_ == Room.LockType.Blue || conn.lock_ == Room.LockType.Yellow || conn.lock_ == Room.LockType.Red)
                        {
                            if (!matchedKeys.Contains(conn.lock_))
                            {
                                matchedKeys.Add(conn.lock_);
                            }
                        }
                    }
                }
                // If the reached area borders some coloured doors but none of this key's colour,
                // swap the order. For example, with only red doors bordering and blue due now, red
                // is placed now and blue takes red's later slot in keys.
                if (matchedKeys.Count < 3 && matchedKeys.Count > 0 && !matchedKeys.Contains(key))
                {
                    var swappedKey = matchedKeys.ChooseRandom(random);
                    keys[keys.IndexOf(swappedKey)] = key;
                    key = swappedKey;
                }
                // Co-op spawn points move into reached rooms with at least two positions, so that
                // every start lies inside the area reachable without keys.
                foreach (var spawnPoint in graph.spawns.Where(obj => obj.Type == ObjectType.CoopSpawnPoint).ToList())
                {
                    var rooms = safeRooms.Where(room => room.objectPositions.Count >= 2).ToList();
                    if (rooms.Count == 0)
                    {
                        break;
                    }
                    var pos = rooms.ChooseRandom(random).objectPositions.ChooseRandom(random);
                    PlaceObject(spawnPoint, ref pos);
                    graph.spawns.Remove(spawnPoint);
                }
            }
            // Place the key in the game
            Room spawnRoom = null;
            // Prefers a reached room with a position that is neither the start room nor a room
            // already holding a key.
            safeRooms.Shuffle(random);
            foreach (var room in safeRooms)
            {
                if (room.objectPositions.Count > 0 && room != playerRoom && !usedRooms.Contains(room))
                {
                    spawnRoom = room;
                    break;
                }
            }
            if (spawnRoom == null)
            {
                // Fallback: any reached room with a position, even the start room or one already
                // used.
                foreach (var room in safeRooms)
                {
                    if (room.objectPositions.Count > 0)
                    {
                        spawnRoom = room;
                        break;
                    }
                }
                if (spawnRoom == null)
                {
                    Randomizer.Log($"{level.LevelName}: Oh no! Could not find a place for key {key}");
                    // Marked as collected anyway, so later floods treat doors of this colour as
                    // open.
                    collectedKeys.Add(key);
                    continue;
                }
            }
            // Place the key in the level
            var keyPosition = spawnRoom.objectPositions.ChooseRandom(random);
            // One object of that colour is chosen and moved; any other objects of the same colour
            // are not moved here.
            var keyObj = keyObjects[key].ChooseRandom(random);
            collectedKeys.Add(key);
            PlaceObject(keyObj, ref keyPosition);
            // Removing it from the graph's lists keeps it out of the graph's remaining powerups or
            // robots.
            if (keyObj.Type == ObjectType.Powerup)
            {
                graph.powerups.Remove(keyObj);
            }
            else
            {
                graph.robots.Remove(keyObj);
            }
            usedRooms.Add(spawnRoom);
            connPairs.Shuffle(random);
            // The next flood starts beyond a pending door of the colour just placed, and the other
            // pending doors are dropped. If there is none, currentRoom is null, the next flood
            // stops at once, and that key goes into the rooms already reached.
            currentRoom = connPairs.FirstOrDefault(pair => pair.Item2.lock_ == key, (null, null)).Item1;
            if (currentRoom != null)
            {
                connPairs.Clear();
            }
        }

        // Sides listed as reactor trigger targets that are connections without a key room get the
        // goal room as their key room.
        foreach (var reactorSide in level.ReactorTriggerTargets)
        {
            var conn = graph.FindConnection(reactorSide);
            if (conn != null)
            {
                if (conn.key == null)
                {
                    conn.key = goalRoom;
                }
            }
        }

        // The base class places whatever objects were not placed above.
        PlaceRemainingObjects();
        // Object 0 is treated as the start object; it is read now because objects are removed and
        // added below, and the loop skips index 0.
        var startObj = level.Objects[0];
        // Powerup / robot randomization handling; the spawn modes that pick no list (None, Remove)
        // leave random drops the full lists
        List<LevelGraph.PowerupType> availablePowerups = ObjectFactory.availablePowerups;
        List<LevelGraph.RobotType> availableRobots = ObjectFactory.availableRobots;
        // Same as the defaults: the full factory lists.
        if (settings.randomizeObjects || settings.spawnMode == Settings.SpawnPointMode.AddFromAny)
        {
            availablePowerups = ObjectFactory.availablePowerups;
            availableRobots = ObjectFactory.availableRobots;
        }
        else if (settings.spawnMode == Settings.SpawnPointMode.AddBasic)
        {
            availablePowerups = ObjectFactory.basicPowerups;
            availableRobots = ObjectFactory.basicRobots;
        }
        else if (settings.spawnMode == Settings.SpawnPointMode.AddFromLevel)
        {
            // Builds lists of only the types already in the level that the factory also offers,
            // each type once. Key objects count too.
            availablePowerups = new();
            availableRobots = new();
            foreach (var obj in level.Objects.Where(obj => obj.Type == ObjectType.Powerup || obj.Type == ObjectType.Robot))
            {
                // default fills the unused type; the type checks below only read the value that
                // matches.
                var powerupType = obj.Type == ObjectType.Powerup ? (LevelGraph.PowerupType)obj.SubtypeID : default;
                var robotType = obj.Type == ObjectType.Robot ? (LevelGraph.RobotType)obj.SubtypeID : default;
                if (obj.Type == ObjectType.Powerup && !availablePowerups.Contains(powerupType) && ObjectFactory.availablePowerups.Contains(powerupType))
                {
                    availablePowerups.Add(powerupType);
                }
                else if (obj.Type == ObjectType.Robot && !availableRobots.Contains(robotType) && ObjectFactory.availableRobots.Contains(robotType))
                {
                    availableRobots.Add(robotType);
                }
            }
        }

        // Index 0, the start object, is left untouched.
        foreach (LevelObject obj in level.Objects.Slice(1, level.Objects.Count - 1))
        {
            if (obj.Type == ObjectType.Powerup || obj.Type == ObjectType.Robot)
            {
                // Key objects keep their type and contents so every key colour stays in the level.
                bool wasKey = false;
                // Key objects are checked first, so no randomization below can change them.
                foreach (var item in keyObjects)
                {
                    if (item.Value.Contains(obj))
                    {
                        wasKey = true;
                        break;
                    }
                }
                if (wasKey) continue;
                // Randomize the subtypes of powerups / robots
                if (settings.randomizeObjects)
                {
                    if (obj.Type == ObjectType.Powerup)
                    {
                        // A rerolled powerup skips the drop step, which applies only to robots.
                        obj.SubtypeID = (byte)availablePowerups.ChooseRandom(random);
                        continue;
                    }
                    else if (obj.Type == ObjectType.Robot)
                    {
                        // Bosses keep their type; they are only removed from graph.bosses.
                        if (obj.SubtypeID == (byte)LevelGraph.RobotType.Boss1 || obj.SubtypeID == (byte)LevelGraph.RobotType.Boss2)
                        {
                            graph.bosses.Remove(obj);
                        }
                        else
                        {
                            obj.SubtypeID = (byte)availableRobots.ChooseRandom(random);
                        }
                    }
                }
                // Randomize drops
                if (obj.Type == ObjectType.Robot && settings.randomDrops)
                {
                    // Each of the three choices is equally likely, so a robot gets no drop 1 time
                    // in 3, and in that case its old ContainsId and ContainsCount stay as they
                    // were.
                    obj.ContainsType = new List<ObjectType>
                    {
                        ObjectType.Robot,
                        ObjectType.Powerup,
                        ObjectType.None
                    }.ChooseRandom(random);
                    if (obj.ContainsType != ObjectType.None)
                    {
                        if (obj.ContainsType == ObjectType.Powerup)
                        {
                            obj.ContainsId = (byte)availablePowerups.ChooseRandom(random);
                        }
                        else
                        {
                            obj.ContainsId = (byte)availableRobots.ChooseRandom(random);
                        }
                        // Next's upper bound is exclusive, so a robot drops 1 to 5 objects.
                        obj.ContainsCount = (byte)random.Next(1, 6);
                    }
                }
            }
            // Remove / add spawn points
            else if (obj.Type == ObjectType.PlayerSpawnPoint || obj.Type == ObjectType.CoopSpawnPoint)
            {
                if (settings.spawnMode == Settings.SpawnPointMode.Remove)
                {
                    // Remove mode deletes the spawn point object from the level.
                    level.Objects.Remove(obj);
                }
                else if (settings.spawnMode != Settings.SpawnPointMode.None)
                {
                    LevelObject newObj = null;
                    if (settings.addMode == (Settings.SpawnPointAddMode.Powerup | Settings.SpawnPointAddMode.Robot))
                    {
                        // When 22% is chosen as the Probability of Drops, the chance for a dropped object to be upgraded to an enemy robot is about 1.6 to 1
                        // Therefore, the ratio of addded powerup and robot spawn points should be kind of similar to be close to original gameplay
                        if (random.NextDouble() < 0.66)
                        {
                            // Created at a default position, then moved onto the spawn point
                            // below.
                            newObj = ObjectFactory.MakePowerup(availablePowerups.ChooseRandom(random), default, 0);
                        }
                        else
                        {
                            newObj = ObjectFactory.MakeRobot(availableRobots.ChooseRandom(random), default, 0);
                        }
                    }
                    else if (settings.addMode == Settings.SpawnPointAddMode.Powerup)
                    {
                        newObj = ObjectFactory.MakePowerup(availablePowerups.ChooseRandom(random), default, 0);
                    }
                    else if (settings.addMode == Settings.SpawnPointAddMode.Robot)
                    {
                        newObj = ObjectFactory.MakeRobot(availableRobots.ChooseRandom(random), default, 0);
                    }
                    if (newObj != null)
                    {
                        // The new object takes the spawn point's position, segment and
                        // orientation; the spawn point itself stays in the level.
                        newObj.Position = obj.Position;
                        newObj.Segnum = obj.Segnum;
                        newObj.Orientation = obj.Orientation;
                        level.Objects.Add(newObj);
                    }
                }
            }
        }

        // Place any freebies, if enabled
        if (settings.freeInvuln)
        {
            // Placed at the start object's position and segment, so it is there right at the
            // start.
            level.Objects.Add(ObjectFactory.MakePowerup(LevelGraph.PowerupType.Invulnerability, startObj.Position, startObj.Segnum));
        }

        // Store critical connections for later debugging
        if (settings.debug)
        {
            // criticalConnections is null when no boss path or reactor placement set it, so
            // nothing is marked then.
            foreach (var conn in criticalConnections ?? [])
            {
                debugCriticalSides.Add(conn.side);
            }
            // Marks the stored critical sides in the level for inspection.
            SetDebugTextures();
        }

        Randomizer.Log($"{level.LevelName}: Randomization complete");
    }

    /// <summary>
    /// Only for the level with this exact name: a fixed segment and side is treated as the exit
    /// door. If it is a door, its Locked flag is cleared and its graph connection takes its lock
    /// from the door's key flags. A NullReferenceException, such as when the side has no wall or no
    /// matching connection, ends the hack without changes past that point.
    /// </summary>
    private void TryL7Hack()
    {
        // Attempt to fix the level 7 exit connection
        if (level.LevelName == "Mercury core")
        {
            try
            {
                Side exitSide = level.Segments[595].Sides[5];
                Wall exitWall = exitSide.Wall;
                if (exitWall.Type != WallType.Door)
                {
                    return;
                }
                exitWall.Flags &= ~WallFlags.Locked;
                graph.FindConnection(exitSide).lock_ = exitWall.Keys.AsLockType();
            }
            catch (NullReferenceException)
            {
                return;
            }
        }
    }
}
