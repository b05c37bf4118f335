/*
 * Builds a graph of rooms and doorways from a Descent level and answers shortest-path queries over
 * it. Build walks segments outward from the first object's segment. Segments reached through open
 * sides join the current room, while doors and walls start new rooms. It then links each
 * connection to its end room, weights pairs of connections inside a room by travel distance, joins
 * the two sides of a doorway at zero cost, reads exit and door triggers, and sorts level objects
 * into lists by type. Graph vertices are positions in connections, and the IGraph and
 * IGraphDistances members expose them to the Dijkstra finder behind PathBetweenConnections, so
 * Build must run before any query.
 */
using LibDescent.Data;
using MoreStructures.Graphs;
using MoreStructures.Graphs.ShortestDistance;
using MoreStructures.PriorityQueues.ArrayList;

namespace DescentRandomizer
{
    /// <summary>
    /// Each vertex is a connection. Edges run from a connection to the non-wall connections of its
    /// room and across to the connection on the joined side, and connectionDistances weights them.
    /// </summary>
    public class LevelGraph : IGraph, IGraphDistances
    {
        /// <summary>
        /// Each of a segment's width, length and height must reach this value unless that axis has
        /// both opposite sides connected. It is used only by the boss-room test in Build.
        /// </summary>
        public static readonly Fix BOSS_WIDTH = (Fix)50;

        public List<Room> rooms = [];
        public List<Connection> connections = [];
        /// <summary>
        /// Connections whose side is listed in the level's reactor trigger targets; a subset of
        /// connections.
        /// </summary>
        public List<Connection> connectionsOpenedByReactor = [];
        /// <summary>
        /// Keyed by ordered pair. Pairs in one room, including a connection paired with itself,
        /// hold path length plus side offsets. A connection paired with the one on its joined side
        /// holds 0.
        /// </summary>
        public Dictionary<(Connection conn1, Connection conn2), double> connectionDistances = [];
        public List<LevelObject> powerups = [];
        public List<LevelObject> robots = [];
        public List<LevelObject> bosses = [];
        public List<LevelObject> spawns = [];
        public List<LevelObject> hostages = [];
        public List<LevelObject> reactors = [];
        public List<LevelObject> misc = [];
        public List<Wall> exits = [];
        public List<Wall> secretExits = [];
        /// <summary>
        /// Rooms where at least two segments passed the boss-size test.
        /// </summary>
        public List<Room> bossRooms = [];
        public List<Segment> reactorSegments = [];

        public ILevel level;
        public bool isD2;
        /// <summary>
        /// One finder is reused by every PathBetweenConnections call; each search builds its own
        /// array-list priority queue from the factory.
        /// </summary>
        private DijkstraShortestDistanceFinder search = new(() => new ArrayListPriorityQueue<int>());


        public LevelGraph(ILevel level, bool isD2)
        {
            this.level = level;
            this.isD2 = isD2;
        }

        /// <summary>
        /// Fills every list and dictionary from the level and returns this, so it can be chained
        /// after the constructor.
        /// </summary>
        public LevelGraph Build()
        {
            // Segments that no chain of connected sides links to this one are never put in a room.
            // FindRoom then returns null for them, and objects inside them are skipped further
            // down.
            short start = level.Objects[0].Segnum;
            List<int> used = [];
            var allSegments = level.Segments;

            Room currentRoom = new();
            rooms.Add(currentRoom);
            int currentSeg = start;
            // Three FIFO queues. nextSegments holds sides with no blocking wall and stays in the
            // current room. nextWalls holds door and destroyable sides that open a new room.
            // nextRoomSegments holds Normal, Closed and Cloaked wall sides, used only when the
            // other two are empty.
            List<int> nextSegments = [];
            List<int> nextRoomSegments = [];
            List<int> nextWalls = [];
            HashSet<Room> roomsWithOneBossSegment = [];
            // Ends once every segment is used, or earlier through the break when all three queues
            // run dry.
            while (used.Count < allSegments.Count)
            {
                currentRoom.AddSegment(currentSeg, allSegments[currentSeg]);

                var segment = allSegments[currentSeg];
                var width = segment.Width;
                var length = segment.Length;
                var height = segment.Height;

                // For each axis, the segment counts as open when both opposite sides lead
                // somewhere. The left side must also pass IsSideOpen.
                var openLeftRight = IsSideOpen(segment.GetSide(SegSide.Left)) && segment.GetSide(SegSide.Right).ConnectedSegment != null;
                var openBackFront = (segment.GetSide(SegSide.Back).ConnectedSegment != null && segment.GetSide(SegSide.Front).ConnectedSegment != null);
                var openTopBottom = (segment.GetSide(SegSide.Top).ConnectedSegment != null && segment.GetSide(SegSide.Bottom).ConnectedSegment != null);


                // The test must pass for two segments of the same room before the room counts as a
                // boss room. The first hit is only remembered in roomsWithOneBossSegment.
                if ((!bossRooms.Contains(currentRoom)) && (width >= BOSS_WIDTH || openLeftRight) && (length >= BOSS_WIDTH || openBackFront) && (height >= BOSS_WIDTH || openTopBottom))
                {
                    if (roomsWithOneBossSegment.Contains(currentRoom))
                    {
                        bossRooms.Add(currentRoom);
                    }
                    else
                    {
                        roomsWithOneBossSegment.Add(currentRoom);
                    }
                }

                if (segment.Function == SegFunction.Reactor)
                {
                    reactorSegments.Add(segment);
                }
                // Each connected side goes into exactly one queue. The connections made here have
                // no end room yet; the loop after the traversal fills it in.
                foreach (Side side in segment.Sides)
                {
                    if (side.ConnectedSegment != null)
                    {
                        if (side.Wall != null)
                        {
                            // These walls give Wall-type connections. The distance, adjacency and
                            // edge code skips that type, so such walls split rooms without adding
                            // paths.
                            if (side.Wall.Type == WallType.Normal || side.Wall.Type == WallType.Closed || side.Wall.Type == WallType.Cloaked)
                            {
                                nextRoomSegments.Add(allSegments.IndexOf(side.ConnectedSegment));
                                var connection = new Connection(side, currentRoom, null, Room.LockType.Wall, null);
                                connections.Add(connection);
                            }
                            else if (side.Wall.Type == WallType.Door || side.Wall.Type == WallType.Destroyable)
                            {
                                // Precedence is Locked, then red, yellow, blue. A door carrying
                                // several key flags gets only the first of these that matches.
                                var lockType = Room.LockType.None;
                                if (side.Wall.Flags.HasFlag(WallFlags.Locked))
                                {
                                    lockType = Room.LockType.Locked;
                                }
                                else if (side.Wall.Keys.HasFlag(WallKeyFlags.Red))
                                {
                                    lockType = Room.LockType.Red;
                                }
                                else if (side.Wall.Keys.HasFlag(WallKeyFlags.Yellow))
                                {
                                    lockType = Room.LockType.Yellow;
                                }
                                else if (side.Wall.Keys.HasFlag(WallKeyFlags.Blue))
                                {
                                    lockType = Room.LockType.Blue;
                                }
                                var connection = new Connection(side, currentRoom, null, lockType, null);
                                connections.Add(connection);
                                nextWalls.Add(allSegments.IndexOf(side.ConnectedSegment));
                            }
                            else
                            {
                                nextSegments.Add(allSegments.IndexOf(side.ConnectedSegment));
                            }
                        }
                        else
                        {
                            nextSegments.Add(allSegments.IndexOf(side.ConnectedSegment));
                        }
                    }
                }


                // Entries already used are dropped from the front of each queue before the next
                // pick. Example: nextSegments is empty, nextWalls is [4] and nextRoomSegments is
                // [9]; segment 4 starts the next room, and 9 waits until no door side remains.
                used.Add(currentSeg);
                while (nextSegments.Count > 0 && used.Contains(nextSegments[0]))
                {
                    nextSegments.RemoveAt(0);
                }
                if (nextSegments.Count > 0)
                {
                    currentSeg = nextSegments[0];
                    nextSegments.RemoveAt(0);
                }
                else
                {
                    while (nextWalls.Count > 0 && used.Contains(nextWalls[0]))
                    {
                        nextWalls.RemoveAt(0);
                    }
                    if (nextWalls.Count > 0)
                    {
                        currentSeg = nextWalls[0];
                        nextWalls.RemoveAt(0);
                        currentRoom = new();
                        rooms.Add(currentRoom);
                        // Skips the nextRoomSegments branch, so wall sides are taken only when no
                        // door side is queued.
                        continue;
                    }

                    while (nextRoomSegments.Count > 0 && used.Contains(nextRoomSegments[0]))
                    {
                        nextRoomSegments.RemoveAt(0);
                    }
                    if (nextRoomSegments.Count <= 0)
                    {
                        break;
                    }
                    currentSeg = nextRoomSegments[0];
                    nextRoomSegments.RemoveAt(0);
                    currentRoom = new();
                    rooms.Add(currentRoom);
                }

            }

            // The end room may not exist when a connection is created, so ends are resolved only
            // after every room is built.
            foreach (var conn in connections)
            {
                var segment = conn.side.ConnectedSegment;
                conn.end = FindRoom(segment);
                conn.start.connections.Add(conn);
                if (level.ReactorTriggerTargets.Contains(conn.side))
                {
                    connectionsOpenedByReactor.Add(conn);
                }
            }

            // Weights each ordered pair of non-wall connections in a room. Example: side centers 3
            // and 4 from their segment centers, and a room path of 20 between the segments, give
            // 27.
            foreach (var room in rooms)
            {
                foreach (var conn1 in room.connections)
                {
                    if (conn1.lock_ != Room.LockType.Wall)
                    {
                        var side1 = conn1.side;
                        var seg1 = side1.Segment;

                        foreach (var conn2 in room.connections)
                        {
                            if (conn2.lock_ != Room.LockType.Wall)
                            {
                                var side2 = conn2.side;
                                var seg2 = side2.Segment;

                                double sideDistance = (side1.Center - seg1.Center).Mag() + (side2.Center - seg2.Center).Mag();
                                var pathDistance = room.PathDistanceBetweenSegments(seg1, seg2);
                                connectionDistances[(conn1, conn2)] = pathDistance + sideDistance;
                                room.connectionDistances[(conn1, conn2)] = pathDistance + sideDistance;
                            }
                        }
                    }
                }
            }

            // Crossing a doorway costs nothing. FindConnection returns null when the joined side
            // has no connection in the list.
            foreach (var conn in connections)
            {
                if (conn.lock_ != Room.LockType.Wall)
                {
                    var backconn = FindConnection(conn.side.GetJoinedSide());
                    connectionDistances[(conn, backconn)] = 0;
                }
            }

            // Exit and secret-exit walls are gathered here for D1 and D2 trigger types alike.
            foreach (ITrigger trigger in level.Triggers)
            {
                if (trigger is D1Trigger d1trigger)
                {
                    if (d1trigger.Flags.HasFlag(D1TriggerFlags.ExitTrigger))
                    {
                        foreach (var wall in trigger.ConnectedWalls)
                        {
                            exits.Add(wall);
                        }
                    }
                    if (d1trigger.Flags.HasFlag(D1TriggerFlags.SecretExitTrigger))
                    {
                        foreach (var wall in trigger.ConnectedWalls)
                        {
                            secretExits.Add(wall);
                        }
                    }
                }
                else if (trigger is D2Trigger d2trigger)
                {
                    if (d2trigger.Type.HasFlag(TriggerType.ExitTrigger))
                    {
                        foreach (var wall in trigger.ConnectedWalls)
                        {
                            exits.Add(wall);
                        }
                    }
                    if (d2trigger.Type.HasFlag(TriggerType.SecretExitTrigger))
                    {
                        foreach (var wall in trigger.ConnectedWalls)
                        {
                            secretExits.Add(wall);
                        }
                    }

                }
                // Only a door trigger gives the connections it targets a key; other triggers leave
                // their targets' keys as they are.
                var walls = trigger.ConnectedWalls;
                var targets = trigger.Targets;
                Predicate<Wall> match;
                if (!isD2)
                {
                    match = (Wall wall) => ((D1Trigger)wall.Trigger).Flags.HasFlag(D1TriggerFlags.DoorTrigger);
                }
                else
                {
                    match = (Wall wall) => ((D2Trigger)wall.Trigger).Type.HasFlag(TriggerType.DoorTrigger);
                }
                // First connected wall whose own trigger is a door trigger. The room holding it
                // becomes the key for every connection the trigger targets.
                var doorWall = walls.Find(match);
                Room doorRoom = null;
                if (doorWall != null)
                {
                    doorRoom = FindRoom(doorWall.Side.Segment);
                }
                foreach (var conn in connections)
                {
                    if (doorRoom != null && targets.Contains(conn.side))
                    {
                        // A key lets a Locked connection be crossed in GetAdjacentVerticesAndEdges
                        // and GetAllEdges.
                        conn.key = doorRoom;
                    }
                }
            }

            Randomizer.Log($"{level.LevelName}: Found {exits.Count} exits and {secretExits.Count} secret exits");

            // This runs after distances and room.connections are filled, so those removed
            // connections remain there. Vertex indices are positions in the list after removal,
            // and the adjacency code drops connections whose IndexOf is -1.
            connections.RemoveAll((conn) => conn.start == conn.end);

            Randomizer.Log($"{level.LevelName}: {used.Count} segs counted, of {level.Segments.Count} level segs", $"{level.LevelName}: Placing objects in graph");
            // Every object with a room records its position and segment in that room, whatever its
            // type.
            foreach (var obj in level.Objects)
            {
                var room = FindRoom(obj.Segnum);
                if (room == null)
                {
                    Randomizer.Log($"{level.LevelName}: Found object not in a room, marked in segment {obj.Segnum}; ignoring object");
                    continue;
                }
                room.objectPositions.Add((obj.Position, obj.Segnum));
                switch (obj.Type)
                {
                    case ObjectType.Powerup:
                        powerups.Add(obj);
                        break;
                    case ObjectType.Robot:
                        // D2 robots go into no list, so robots and bosses stay empty for D2
                        // levels.
                        if (isD2)
                        {
                            break;
                        }

                        // Boss1 and Boss2 are positions 17 and 23 of RobotType, compared with the
                        // raw subtype byte.
                        if (obj.SubtypeID == (byte)RobotType.Boss1 || obj.SubtypeID == (byte)RobotType.Boss2)
                        {
                            bosses.Add(obj);
                        }
                        else
                        {
                            robots.Add(obj);
                        }
                        break;
                    case ObjectType.Hostage:
                        hostages.Add(obj);
                        break;
                    case ObjectType.PlayerStart:
                    case ObjectType.Coop:
                        spawns.Add(obj);
                        break;
                    case ObjectType.Reactor:
                        reactors.Add(obj);
                        break;
                    case ObjectType.Weapon:
                    case ObjectType.Camera:
                    case ObjectType.Debris:
                    default:
                        misc.Add(obj);
                        break;
                }
            }
            Randomizer.Log($"{level.LevelName}: Graph complete, {used.Count} segs counted, of {level.Segments.Count} level segs");
            return this;
        }

        /// <summary>
        /// True only when the side leads to another segment and has either no wall, an illusion or
        /// open wall, an opened door, or a blasted destroyable wall.
        /// </summary>
        private bool IsSideOpen(Side side)
        {
            if (side.ConnectedSegment == null)
            {
                return false;
            }
            var wall = side.Wall;
            if (wall == null)
            {
                return true;
            }
            if (wall.Type == WallType.Illusion || wall.Type == WallType.Open)
            {
                return true;
            }
            if (wall.Type == WallType.Door && wall.Flags.HasFlag(WallFlags.DoorOpened))
            {
                return true;
            }
            if (wall.Type == WallType.Destroyable && wall.Flags.HasFlag(WallFlags.BlastOpened))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Weight of the edge between two vertex indices, with the double truncated toward zero,
        /// e.g. 27.8 becomes 27. A pair with no distance entry makes the dictionary throw
        /// KeyNotFoundException.
        /// </summary>
        public int this[(int edge1, int edge2) edge]
        {
            get => (int)connectionDistances[(connections[edge.Item1], connections[edge.Item2])];
        }

        public Room FindRoom(int segnum) => FindRoom(level.Segments[segnum]);

        /// <summary>
        /// Linear scan that returns the first room holding the segment, or null for a segment no
        /// room took.
        /// </summary>
        public Room FindRoom(Segment segment)
        {
            foreach (var room in rooms)
            {
                if (room.segments.Contains(segment))
                {
                    return room;
                }
            }

            return null;
        }

        /// <summary>
        /// Linear scan that returns the first connection on exactly this side. Connections removed
        /// for starting and ending in the same room are not found.
        /// </summary>
        public Connection FindConnection(Side side)
        {
            foreach (var connection in connections)
            {
                if (connection.side == side)
                {
                    return connection;
                }
            }
            return null;
        }

        /// <summary>
        /// Vertex count for the Dijkstra finder; vertices are connection positions.
        /// </summary>
        public int GetNumberOfVertices() => connections.Count;

        /// <summary>
        /// Wall-type connections have no neighbours. Other connections reach every non-wall
        /// connection of their own room, themselves included, plus the back connection across the
        /// doorway. Edge ids equal target vertex ids.
        /// </summary>
        public IEnumerable<IGraph.Adjacency> GetAdjacentVerticesAndEdges(int start, bool reverse)
        {
            var conn = connections[start];
            if (conn.lock_ == Room.LockType.Wall)
            {
                return [];
            }
            var adjconnections = FindRoom(conn.side.Segment)
                    .connections
                    .Where(conn2 => conn2.lock_ != Room.LockType.Wall)
                    .Select(conn2 => (conn2, ind: connections.IndexOf(conn2)))
                    .Where(conn2 => conn2.ind != -1)
                    .Select(conn2 => new IGraph.Adjacency(conn2.ind, start, conn2.ind));
            var backside = conn.side.GetJoinedSide();
            var backconn = FindConnection(backside);
            var backconnectionid = connections.IndexOf(backconn);
            List<IGraph.Adjacency> backconnect;
            // A Locked connection with no key room gets no crossing edge, so paths cannot pass
            // through it.
            if ((backconnectionid != -1) && (conn.lock_ != Room.LockType.Locked || conn.key != null))
            {
                backconnect = [new IGraph.Adjacency(backconnectionid, start, backconnectionid)];
            }
            else
            {
                backconnect = [];
            }
            // Keeping only pairs with a weight keeps the indexer from missing a key when the
            // finder reads an edge.
            return adjconnections
                .Concat(backconnect)
                .Where(conn => connectionDistances.ContainsKey((connections[conn.EdgeStart], connections[conn.EdgeEnd])));
        }

        /// <summary>
        /// Gives the same edge set as GetAdjacentVerticesAndEdges.
        /// </summary>
        public IEnumerable<(int, int)> GetAllEdges()
        {
            // Edges inside a room leave out Wall-type connections, connections whose start room is
            // also their end room, and a connection paired with itself. Back edges across doorways
            // follow the same lock-and-key rule as the adjacency method.
            return rooms.SelectMany(room => room.connections, (room, conn) => (room, conn))
                    .Where(conns => conns.conn.lock_ != Room.LockType.Wall)
                    .Where(conns => conns.conn.start != conns.conn.end)
                    .SelectMany(conns => conns.room.connections, (conns, conn2) => (conns, conn2))
                    .Where(conns => conns.conn2.lock_ != Room.LockType.Wall)
                    .Where(conns => conns.conns.conn != conns.conn2)
                    .Select(conns2 => (connections.IndexOf(conns2.conns.conn), connections.IndexOf(conns2.conn2)))
                    .Where(conns => conns.Item2 != -1)
            .Concat(connections.Select(conn =>
                (conn, backside: conn.side.GetJoinedSide()))
            .Select(conns => (conns.conn, backconn: FindConnection(conns.backside)))
            .Where(conns => conns.conn.lock_ != Room.LockType.Locked || conns.conn.key != null)
            .Select(conns => (conns, backid: connections.IndexOf(conns.backconn)))
            .Where(conns => conns.backid != -1)
            .Select(conns2 => (connections.IndexOf(conns2.conns.conn), conns2.backid)))
            .Where(conn => connectionDistances.ContainsKey((connections[conn.Item1], connections[conn.Item2])));
        }

        /// <summary>
        /// Passes this as both graph and distance source and returns the distance and the list of
        /// connection indices that the finder yields.
        /// </summary>
        public (int, IList<int>) PathBetweenConnections(Connection start, Connection end)
        {
            return search.Find(this, this, connections.IndexOf(start), connections.IndexOf(end));
        }

        public IGraph Reverse()
        {
            throw new NotSupportedException();
        }

        internal enum PowerupType : byte
        {
            ExtraLife, Energy, Shield, Laser, BlueKey, RedKey, YellowKey, UnusedRadar1, UnusedRadar2, UnusedFullMap, Concussion, Concussion4, QuadLaser, Vulcan, Spreadfire, Plasma, Fusion, Proxbomb, Homing, Homing4, SmartMissile, Mega, VulcanAmmo, Cloak, UnusedTurbo, Invulnerability, UnusedHeadlight, UnusedMegawow, Quad, IncreaseCapacity, FullMap, ConvertAmmo, AmmoRack, Converter, HeadlightBoost, Headlight, Gauss, Helix, Phoenix, Omega, Flag, PaintingO, Vulcan4, PaintingD, PaintingE
        }

        /// <summary>
        /// Members take byte values from 0 in declaration order, and Build compares those values
        /// with robot subtype IDs.
        /// </summary>
        internal enum RobotType : byte
        {
            MedHulk, MedLifter, Spider, Drone1, Drone2, DrillerCloak, HulkCloak, Supervisor, SecondaryLifter, HeavyDriller, Gopher, Platform1, Platform2, Triangle, SmSpider, FusionHulk, SuperHulk, Boss1, LifterCloak, Driller, SmHulk, AdvLifter, Defense, Boss2, Centurion, Giant, Baboon
        }
    }
}
