/*
 * Provides the shared machinery for randomizer strategies that rearrange a level's objects over a
 * room-and-connection graph. A subclass assigns graph and implements Execute. It can then use
 * helpers that measure routes from a point to every exit, scatter leftover objects, vet a reactor
 * spot and paint debug textures. The constructor seeds Random from settings.seed, so a given seed
 * reproduces every random pick as long as the helpers are called in the same order. graph is not
 * set here, so each helper that reads it needs the subclass to assign it first. PlaceObject
 * removes a used position from its room's objectPositions.
 */
using LibDescent.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DescentRandomizer
{
  internal abstract class Logic
  {
    /// <summary>
    /// Bounds both retry loops in PlaceRemainingObjects: the random room picks for one object, and
    /// the random category picks for one room.
    /// </summary>
    public const int ATTEMPTS = 100;
    public const int MAX_EXIT_DISTANCE = 1700;
    protected ILevel level;
    protected Random random;
    protected LevelGraph graph;
    protected Settings settings;
    /// <summary>
    /// Sides whose doors SetDebugTextures paints differently; a door matches if either it or its
    /// joined side is listed.
    /// </summary>
    protected List<Side> debugCriticalSides = [];

    public abstract void Execute();

    public Logic(Settings settings, ILevel level)
    {
      this.settings = settings;
      this.level = level;
      random = new Random(settings.seed);
    }

    /// <summary>
    /// Returns one entry per usable connection out of the start room paired with each exit or
    /// secret-exit wall, skipping pairs whose path is empty. Cost is the distance from the point to
    /// its segment centre, plus the in-room path to the connection's segment, plus that segment's
    /// centre to the side centre, plus the PathBetweenConnections distance. Example: 5 + 40 + 10 +
    /// 300 gives 355.
    /// </summary>
    protected List<(double, (List<Room>, List<Connection>))> GetDistancesToExitPoints((FixVector, short) position)
    {
      Segment start = level.Segments[position.Item2];
      Room startRoom = graph.FindRoom(start);
      IEnumerable<Wall> exitWalls = graph.exits.Concat(graph.secretExits);
      double dist = (position.Item1 - start.Center).Mag();

      Dictionary<Connection, double> partialDistance = [];
      Dictionary<(Connection, Wall), (int, IList<int>)> paths = [];
      foreach (Connection conn in startRoom.connections)
      {
        if (!graph.connections.Contains(conn))
        {
          continue;
        }
        else if (conn.lock_ == Room.LockType.Locked && conn.key == null && graph.FindConnection(conn.side.GetJoinedSide()).key == null)
        {
          // A locked connection is dropped only when neither it nor the connection on its joined
          // side carries a key.
          continue;
        }

        partialDistance[conn] = startRoom.PathDistanceBetweenSegments(start, conn.side.Segment) + (conn.side.Segment.Center - conn.side.Center).Mag() + dist;
        foreach (Wall wall in exitWalls)
        {
          // Keyed by (connection, wall), so the table holds connections × exits entries before
          // empty paths are filtered out.
          paths[(conn, wall)] = graph.PathBetweenConnections(conn, graph.FindConnection(wall.Side));
        }
      }

      List<(double, (List<Room>, List<Connection>))> ret = [];
      foreach (var ((conn, wall), (pathDistance, path)) in paths)
      {
        if (path.Count == 0)
        {
          continue;
        }
        List<Room> rooms = [];
        List<Connection> conns = [];
        // Each hop adds the room it leaves from, skipping consecutive repeats. The room a hop ends
        // in is not added by this loop.
        foreach (int connI in path)
        {
          Connection c = graph.connections[connI];
          conns.Add(c);
          if (rooms.Count == 0 || rooms.Last() != c.start)
          {
            rooms.Add(c.start);
          }
        }
        // The distance between connections from PathBetweenConnections is added to the cost of
        // leaving the start room.
        double totalDist = pathDistance + partialDistance[conn];
        ret.Add((totalDist, (rooms, conns)));
      }

      return ret;
    }

    /// <summary>
    /// Measures from the object's current position and segment.
    /// </summary>
    protected List<(double, (List<Room>, List<Connection>))> GetDistancesToExitPoints(LevelObject obj)
    {
      return GetDistancesToExitPoints((obj.Position, obj.Segnum));
    }

    /// <summary>
    /// Runs one pass per object counted up front. Each pass tries up to ATTEMPTS random rooms,
    /// skipping rooms with no free position. It then draws categories until one is non-empty and
    /// places a random object from it at a random free position. If all ATTEMPTS rooms lack
    /// positions, that pass places nothing. If no non-empty category turns up, the whole method
    /// returns.
    /// </summary>
    protected void PlaceRemainingObjects()
    {
      int objects = graph.powerups.Count + graph.robots.Count + graph.bosses.Count + graph.spawns.Count
                  + graph.reactors.Count + graph.hostages.Count + graph.misc.Count;
      for (int i = 0; i < objects; i++)
      {
        for (int j = 0; j < ATTEMPTS; j++)
        {
          Room room = Utils.ChooseRandom(graph.rooms, random);
          if (room.objectPositions.Count <= 0)
          {
            continue;
          }

          var position = Utils.ChooseRandom(room.objectPositions, random);

          List<LevelObject> possibleList = null;
          for (int k = 0; k < ATTEMPTS; k++)
          {
            // Next(7) yields 0 to 6, so the default branch is never reached.
            switch (random.Next(7))
            {
              case 0:
                possibleList = graph.powerups;
                break;
              case 1:
                possibleList = graph.robots;
                break;
              case 2:
                possibleList = graph.bosses;
                break;
              case 3:
                possibleList = graph.spawns;
                break;
              case 4:
                possibleList = graph.reactors;
                break;
              case 5:
                possibleList = graph.hostages;
                break;
              case 6:
                possibleList = graph.misc;
                break;
              default:
                possibleList = [];
                break;
            }

            if (possibleList.Count > 0)
            {
              break;
            }
          }
          if (possibleList == null || possibleList.Count <= 0)
          {
            return;
          }

          LevelObject obj = Utils.ChooseRandom(possibleList, random);
          PlaceObject(obj, ref position);
          // A reactor also marks its segment as a reactor segment.
          if (obj.Type == ObjectType.Reactor)
          {
            level.Segments[position.Item2].Function = SegFunction.Reactor;
          }
          // Removing the object keeps later passes from picking it again.
          possibleList.Remove(obj);
          break;
        }
      }
    }

    /// <summary>
    /// Decides whether a position in room can hold the reactor. It rejects rooms with no free
    /// position or no non-wall connection. It accepts a dead end with one opening, one position and
    /// no trigger on the joined side. It rejects positions in a segment that touches an opening.
    /// Otherwise it checks nearby segments and other objects in the room.
    /// </summary>
    protected bool CheckReactorPos(Room room, (FixVector, short) position)
    {
      if (room.objectPositions.Count <= 0)
      {
        return false;
      }

      IEnumerable<Connection> nonWallConnections = room.connections.Where(conn => conn.lock_ != Room.LockType.Wall);
      if (nonWallConnections.Count() == 0)
      {
        return false;
      }

      // Every branch breaks or returns, so only the first non-wall connection decides anything. It
      // fails only when its joined side is locked with no key.
      foreach (Connection conn in nonWallConnections)
      {
        if (conn.lock_ == Room.LockType.Locked && conn.key != null)
        {
          break;
        }

        Side inwardSide = conn.side.GetJoinedSide();
        // First throws InvalidOperationException if the far room has no connection on the joined
        // side.
        Connection inwardConnection = conn.end.connections.First(conn => conn.side == inwardSide);
        if (inwardConnection.lock_ != Room.LockType.Locked)
        {
          break;
        }
        else if (inwardConnection.key != null)
        {
          break;
        }
        else
        {
          return false;
        }
      }

      if (nonWallConnections.Count() == 1 && room.objectPositions.Count == 1 && nonWallConnections.First().side.GetJoinedSide().Wall.Trigger == null)
      {
        return true;
      }

      if (nonWallConnections.Any(conn => conn.side.Segment == level.Segments[position.Item2]))
      {
        return false;
      }

      // Collects every vertex, segment centre and side centre in the room, each tagged with the
      // segment it came from. The position's own segment starts in testReached.
      HashSet<(FixVector, Segment)> remainingPoints = [];
      HashSet<FixVector> testPoints = [];
      HashSet<Segment> testReached = [level.Segments[position.Item2]];
      HashSet<Segment> testNotReached = [];
      FixVector posVec = position.Item1;
      foreach (Segment seg in room.segments)
      {
        foreach (LevelVertex v in seg.Vertices)
        {
          FixVector vertVec = new FixVector((Fix)v.X, (Fix)v.Y, (Fix)v.Z);
          testPoints.Add(vertVec);
          remainingPoints.Add((vertVec, seg));
        }
        testPoints.Add(seg.Center);
        remainingPoints.Add((seg.Center, seg));
        foreach (Side side in seg.Sides)
        {
          testPoints.Add(side.Center);
          remainingPoints.Add((side.Center, seg));
        }
      }

      List<Segment> walledSegments = [];

      // A segment with any point that Utils.IsInsideDistance finds within 10 of the position is
      // reached; others are not reached. Any segment with a door or destroyable wall is recorded
      // in walledSegments.
      foreach (FixVector vec in testPoints)
      {
        foreach ((FixVector vec2, Segment seg) in remainingPoints.Where(pair => pair.Item1 == vec))
        {
          if (!testReached.Contains(seg))
          {
            if (Utils.IsInsideDistance(posVec, vec, 10))
            {
              testReached.Add(seg);
              testNotReached.Remove(seg);
            }
            else
            {
              testNotReached.Add(seg);
            }

            if (!walledSegments.Contains(seg))
            {
              foreach (Side side in seg.Sides)
              {
                if (side.Wall != null && (side.Wall.Type == WallType.Door || side.Wall.Type == WallType.Destroyable))
                {
                  walledSegments.Add(seg);
                  break;
                }
              }
            }

            remainingPoints.Remove((vec2, seg));
          }
        }
      }

      // Another object in a reached segment rejects the spot. An object in a not-reached segment
      // makes that segment count as walled.
      foreach (LevelObject obj in level.Objects)
      {
        if (obj.Position == posVec)
        {
          continue;
        }

        Segment objSeg = level.Segments[obj.Segnum];
        if (!room.segments.Contains(objSeg))
        {
          continue;
        }
        else if (testReached.Contains(objSeg))
        {
          return false;
        }
        else if (testNotReached.Contains(objSeg) && !walledSegments.Contains(objSeg))
        {
          walledSegments.Add(objSeg);
        }
      }

      // Nothing walled or occupied outside the reached area means the spot is accepted.
      if (walledSegments.Count == 0)
      {
        return true;
      }

      // Walks through not-reached segments from the first walled one, crossing only sides with no
      // wall or an illusion or open wall. It stops after minLeft steps or when the frontier
      // empties. Any walled segment left unvisited rejects the spot.
      Segment crawler = walledSegments[0];
      int minLeft = testNotReached.Count;
      List<Segment> frontier = [];
      for (int i = 0; i < minLeft; i++)
      {
        walledSegments.Remove(crawler);
        testNotReached.Remove(crawler);
        foreach (Side side in crawler.Sides)
        {
          if (side.ConnectedSegment != null && testNotReached.Contains(side.ConnectedSegment) && !frontier.Contains(side.ConnectedSegment))
          {
            if (side.Wall == null || side.Wall.Type == WallType.Illusion || side.Wall.Type == WallType.Open)
            {
              frontier.Add(side.ConnectedSegment);
            }
          }
        }

        if (frontier.Count == 0)
        {
          break;
        }
        else
        {
          crawler = frontier[0];
          frontier.RemoveAt(0);
        }
      }

      if (walledSegments.Count > 0)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Moves the object to the position and removes that position from the free list of the room
    /// owning the segment.
    /// </summary>
    protected void PlaceObject(LevelObject obj, ref (FixVector, short) position)
    {
      obj.Position = position.Item1;
      obj.Segnum = position.Item2;
      graph.FindRoom(obj.Segnum).objectPositions.Remove(position);
    }

    /// <summary>
    /// Gives every side of room i the base texture i + 5, so adjacent rooms differ. Boss rooms get
    /// an extra overlay. Doors are painted by whether they are in debugCriticalSides. Closed and
    /// illusion walls get their own textures.
    /// </summary>
    protected void SetDebugTextures()
    {
      for (int i = 0; i < graph.rooms.Count; i++)
      {
        Room room = graph.rooms[i];
        ushort texId = (ushort)(i + 5);
        foreach (Segment seg in room.segments)
        {
          foreach (Side side in seg.Sides)
          {
            side.BaseTextureIndex = texId;
            if (graph.bossRooms.Contains(room))
            {
              side.OverlayTextureIndex = 0xF8;
            }

            if (side.Wall != null)
            {
              if (side.Wall.Type == WallType.Door)
              {
                if (debugCriticalSides.Contains(side) || debugCriticalSides.Contains(side.GetJoinedSide()))
                {
                  side.OverlayTextureIndex = 0x1BC;
                  side.Wall.DoorClipNumber = 10;
                }
                else
                {
                  side.OverlayTextureIndex = 0x226;
                  side.Wall.DoorClipNumber = 22;
                }
              }
              else if (side.Wall.Type == WallType.Closed)
              {
                side.OverlayTextureIndex = 0xF6;
              }
              else if (side.Wall.Type == WallType.Illusion)
              {
                side.BaseTextureIndex = 0x148;
              }
            }
          }
        }
      }
    }
  }
}
